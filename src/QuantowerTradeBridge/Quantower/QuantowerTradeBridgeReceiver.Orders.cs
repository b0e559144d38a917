/*
 * Copies one leader trade message onto the follower accounts and places the resulting orders on
 * the platform. SubmitForAllFollowersParallel filters profiles and builds, scales and risk-caps
 * legs one after another into a plan list, then runs each plan on its own task through
 * PlacePreparedFollowerLeg. BuildOrderRequest and ResolveOrderTypeId turn a message into platform
 * request parameters, and can reprice, convert or reject a limit order when the market has moved
 * past it. Brackets can be sent as one native OCO call through reflection, or as single requests
 * with bounded retries in PlaceBracketFallbackOrder, while a background poll links stop and target
 * ids once OrderIdMap holds both. Latency records pull quantity and price from whichever source
 * has a positive value, and localSubmitMsByOrderId carries submit timings from placement to later
 * latency logging.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower
{
    public sealed partial class QuantowerTradeBridgeReceiver
    {
        /// <summary>
        /// Planning runs on the calling thread so that pendingOpenContractsForAccount grows leg by
        /// leg and each risk check sees the legs already planned for that account. Only the sends
        /// run in parallel, and the method returns once WaitAll finishes or parallelSubmitTimeoutMs
        /// runs out.
        /// </summary>
        private void SubmitForAllFollowersParallel(TradeMessage message)
        {
            // Times the whole call, planning and waiting included, for the final PERF or TIMEOUT
            // audit.
            var submitWatch = Stopwatch.StartNew();
            var followerCount = 0;
            var plans = new List<QuantowerSubmitPlan>();

            foreach (var profile in GetProfilesSnapshot())
            {
                // Counted before any skip, so followers in the audits includes skipped, disabled
                // and unresolved profiles.
                followerCount++;
                var followerWatch = Stopwatch.StartNew();
                var plannedLegCount = 0;

                // The account the leader trades on is never copied onto, even when its profile is
                // enabled.
                if (IsQuantowerLeaderProfile(profile))
                {
                    Audit("SKIP quantower_leader_account account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                    continue;
                }

                if (!profile.Enabled)
                {
                    Audit("SKIP account_copy_disabled account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                    continue;
                }

                var account = ResolveAccount(profile.AccountID);
                if (account == null)
                {
                    Log("Account not found: " + profile.AccountID, StrategyLoggingLevel.Error);
                    continue;
                }

                // A locked account that still holds an open position is not skipped here, and its
                // legs still go through CanSubmitByRisk.
                if (IsAccountLocked(profile) && !HasOpenPosition(account))
                {
                    Audit("SKIP locked account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                    RaiseAlert(
                        BridgeAlertSeverity.Warning,
                        "RISK_SUBMIT_BLOCKED",
                        profile.AccountID,
                        message.Instrument,
                        "Account is risk locked: " + GetRiskReason(profile.AccountID),
                        disableCopy: false);
                    continue;
                }

                // One message can yield several legs per follower, and each leg is resolved,
                // risk-checked and planned on its own.
                var legs = BuildScaledLegs(message, profile);
                // Running total, in the units returned by ToMiniContracts, of legs already planned
                // for this account in this message; it is passed into CanSubmitByRisk for the next
                // leg.
                var pendingOpenContractsForAccount = 0.0;

                foreach (var leg in legs)
                {
                    // An unresolved symbol drops only this leg. The alert asks for copying to be
                    // disabled, but the other legs of the account are still planned.
                    var symbol = ResolveSymbol(leg.Message.Instrument, account);
                    if (symbol == null)
                    {
                        Log("Symbol not found: " + leg.Message.Instrument + " for account " + profile.AccountID, StrategyLoggingLevel.Error);
                        Audit("REJECT symbol_not_found account=" + profile.AccountID + " symbol=" + leg.Message.Instrument);
                        RaiseAlert(
                            BridgeAlertSeverity.Critical,
                            "SYMBOL_NOT_FOUND",
                            profile.AccountID,
                            leg.Message.Instrument,
                            "Cannot resolve symbol for copied order " + message.LeaderOrderID + ".",
                            disableCopy: true);
                        continue;
                    }

                    double capQuantity;
                    // CanSubmitByRisk can veto the leg (false) or return a reduced allowed
                    // quantity in capQuantity.
                    if (!CanSubmitByRisk(
                            profile,
                            account,
                            symbol,
                            leg.Message.Side,
                            leg.Message.Quantity,
                            leg.Message.Instrument,
                            message.LeaderOrderID,
                            out capQuantity,
                            pendingOpenContractsForAccount))
                    {
                        continue;
                    }

                    // The 1e-7 tolerance ignores floating-point noise. For example, a leg of 3
                    // capped to 2 is audited and the shared leg message is changed in place to 2,
                    // so later steps use the capped size.
                    if (Math.Abs(capQuantity - leg.Message.Quantity) > 0.0000001)
                    {
                        Audit(
                            "RISK_QTY_CAP account=" + profile.AccountID +
                            " leaderOrder=" + message.LeaderOrderID +
                            " originalQty=" + leg.Message.Quantity.ToString("0.########") +
                            " adjustedQty=" + capQuantity.ToString("0.########") +
                            " symbol=" + symbol.Name);
                        leg.Message.Quantity = capQuantity;
                    }

                    // A cap can shrink a leg to zero. Such a leg is neither planned nor counted,
                    // and it adds nothing to the pending total.
                    if (leg.Message.Quantity <= 0.0000001)
                    {
                        continue;
                    }

                    pendingOpenContractsForAccount += ToMiniContracts(symbol.Name, leg.Message.Quantity);
                    plans.Add(new QuantowerSubmitPlan(leg, profile, account, symbol));
                    plannedLegCount++;
                }

                followerWatch.Stop();
                // Only followers whose planning took 25 ms or more are audited, which keeps the
                // log quiet in the usual case.
                if (followerWatch.ElapsedMilliseconds >= 25)
                {
                    Audit(
                        "PERF_QT_SUBMIT_PLAN account=" + profile.AccountID +
                        " leaderOrder=" + message.LeaderOrderID +
                        " plannedLegs=" + plannedLegCount +
                        " elapsedMs=" + followerWatch.ElapsedMilliseconds);
                }
            }

            // With nothing planned no tasks are started, and the summary is audited only if the
            // call took 25 ms or more.
            if (plans.Count == 0)
            {
                submitWatch.Stop();
                if (submitWatch.ElapsedMilliseconds >= 25)
                {
                    Audit(
                        "PERF_QT_SUBMIT_PARALLEL leaderOrder=" + message.LeaderOrderID +
                        " followers=" + followerCount +
                        " plannedLegs=0 submittedLegs=0 elapsedMs=" + submitWatch.ElapsedMilliseconds);
                }
                return;
            }

            var submittedLegs = 0;
            var dispatchWatch = Stopwatch.StartNew();
            // Each plan runs on a thread-pool task. submittedLegs is increased with Interlocked
            // because the tasks run at the same time, and dispatchWatch is shared so each leg can
            // record how long it waited before sending.
            var tasks = plans
                .Select(plan => Task.Run(() =>
                {
                    if (PlacePreparedFollowerLeg(plan, dispatchWatch))
                    {
                        Interlocked.Increment(ref submittedLegs);
                    }
                }))
                .ToArray();

            // Measures only the time taken to create the tasks, not to finish them.
            Audit(
                "PERF_QT_SUBMIT_DISPATCH leaderOrder=" + message.LeaderOrderID +
                " plannedLegs=" + plans.Count +
                " elapsedMs=" + dispatchWatch.ElapsedMilliseconds);

            // On timeout WaitAll returns false while unfinished tasks keep running. submittedLegs
            // is then the count so far, and it can still grow after this audit.
            var completed = Task.WaitAll(tasks, parallelSubmitTimeoutMs);
            submitWatch.Stop();
            Audit(
                (completed ? "PERF_QT_SUBMIT_PARALLEL" : "QT_PARALLEL_SUBMIT_TIMEOUT") +
                " leaderOrder=" + message.LeaderOrderID +
                " followers=" + followerCount +
                " plannedLegs=" + plans.Count +
                " submittedLegs=" + submittedLegs +
                " elapsedMs=" + submitWatch.ElapsedMilliseconds);
        }

        /// <summary>
        /// Returns true once a leg is handed to the bracket path or placed, and false for a
        /// duplicate or a thrown exception. Exceptions are caught here, so no task ends faulted and
        /// WaitAll does not throw for a failed leg.
        /// </summary>
        private bool PlacePreparedFollowerLeg(QuantowerSubmitPlan plan, Stopwatch dispatchWatch)
        {
            try
            {
                // Milliseconds between the start of dispatch and this task running, which is the
                // queueing delay for this leg.
                var sendMs = dispatchWatch == null ? 0.0 : dispatchWatch.Elapsed.TotalMilliseconds;
                Audit(
                    "QT_SUBMIT_SEND account=" + plan.Profile.AccountID +
                    " leaderOrder=" + plan.Leg.Message.LeaderOrderID +
                    " symbol=" + plan.Symbol.Name +
                    " qty=" + plan.Leg.Message.Quantity +
                    " type=" + plan.Leg.Message.OrderType +
                    " sendMs=" + sendMs.ToString("0.###", CultureInfo.InvariantCulture));

                // Guards against placing the same leg twice when its MapKey is already recorded as
                // placed.
                if (IsLegAlreadyPlaced(plan.Leg))
                {
                    Audit(
                        "SUBMIT_DUPLICATE_SKIPPED account=" + plan.Profile.AccountID +
                        " leaderOrder=" + plan.Leg.Message.LeaderOrderID +
                        " key=" + plan.Leg.MapKey);
                    return false;
                }

                // Bracket legs go to StageOrPlaceBracket instead of a single order. True here
                // means the leg was handed over, not that the broker accepted it.
                if (IsBracketLeg(plan.Leg.Message))
                {
                    StageOrPlaceBracket(plan.Leg, plan.Profile, plan.Account, plan.Symbol);
                    Audit(
                        "QT_PARALLEL_STAGE_BRACKET account=" + plan.Profile.AccountID +
                        " leaderOrder=" + plan.Leg.Message.LeaderOrderID +
                        " symbol=" + plan.Symbol.Name +
                        " qty=" + plan.Leg.Message.Quantity +
                        " type=" + plan.Leg.Message.OrderType);
                    return true;
                }

                PlaceSingleOrder(plan.Leg, plan.Profile, plan.Account, plan.Symbol, sendMs);
                Audit(
                    "QT_PARALLEL_PLACE account=" + plan.Profile.AccountID +
                    " leaderOrder=" + plan.Leg.Message.LeaderOrderID +
                    " symbol=" + plan.Symbol.Name +
                    " qty=" + plan.Leg.Message.Quantity +
                    " type=" + plan.Leg.Message.OrderType);
                return true;
            }
            catch (Exception exception)
            {
                // The catch checks plan, Profile and Leg for null so that logging a failure cannot
                // throw again.
                Audit(
                    "QT_PARALLEL_SUBMIT_ERROR account=" + (plan == null || plan.Profile == null ? string.Empty : plan.Profile.AccountID) +
                    " leaderOrder=" + (plan == null || plan.Leg == null ? string.Empty : plan.Leg.Message.LeaderOrderID) +
                    " error=" + exception.Message);
                Log("Parallel Quantower submit failed: " + exception.Message, StrategyLoggingLevel.Error);
                return false;
            }
        }

        /// <summary>
        /// Starts a background poll and returns at once. Every 100 ms it checks whether OrderIdMap
        /// holds non-blank ids for both the stop and the take key, and registers them as a native
        /// OCO pair. It stops early when ownership of the price order has been released, and gives
        /// up after about 4000 ms.
        /// </summary>
        private void ScheduleNativeOcoMapResolution(
            PendingBracket pending,
            FollowerAccountProfile profile,
            Account account,
            Symbol symbol,
            string groupId)
        {
            if (pending == null || string.IsNullOrWhiteSpace(groupId))
            {
                return;
            }

            // Account and symbol names are captured before Task.Run so the poll does not touch the
            // possibly-null profile or symbol.
            var accountId = profile?.AccountID ?? string.Empty;
            var symbolName = symbol?.Name ?? pending.LegSymbol;

            Task.Run(async () =>
            {
                const int maxWaitMs = 4000;
                var elapsed = 0;
                // The bound is inclusive, so elapsed takes the values 0, 100, … 4000, which gives
                // 41 checks before giving up.
                while (elapsed <= maxWaitMs)
                {
                    if (IsNativeOcoOwnershipReleased(pending.Leg.MapKey))
                    {
                        Audit("OCO_NATIVE_MAP_CANCELLED leaderOrder=" + pending.Leg.Message.LeaderOrderID + " priceOrder=" + pending.Leg.MapKey + " reason=ownership_released");
                        return;
                    }

                    string stopId;
                    string takeId;
                    if (OrderIdMap.TryGetValue(pending.StopMapKey, out stopId) && !string.IsNullOrWhiteSpace(stopId) &&
                        OrderIdMap.TryGetValue(pending.TakeMapKey, out takeId) && !string.IsNullOrWhiteSpace(takeId))
                    {
                        RegisterNativeOcoMap(pending, accountId, symbolName, groupId, stopId, takeId);
                        return;
                    }

                    // Each round first tries to resolve both ids through the OCO group id, then
                    // waits, so a hit is found on the next check.
                    ResolveAndStoreFollowerOrderId(pending.StopMapKey, groupId);
                    ResolveAndStoreFollowerOrderId(pending.TakeMapKey, groupId);
                    await Task.Delay(100).ConfigureAwait(false);
                    elapsed += 100;
                }

                // Reached only after the whole wait runs out without both ids.
                Audit("OCO_NATIVE_MAP_UNRESOLVED leaderOrder=" + pending.Leg.Message.LeaderOrderID + " account=" + accountId + " symbol=" + symbolName + " groupId=" + groupId + " waitedMs=" + maxWaitMs);
            });
        }

        /// <summary>
        /// Returns null when ResolveOrderTypeId rejects the order or the normalized quantity is
        /// zero or less, so callers must handle null.
        /// </summary>
        private PlaceOrderRequestParameters BuildOrderRequest(
            TradeMessage message,
            Account account,
            Symbol symbol,
            string mapKey,
            string forcedGroupId)
        {
            var side = ParseSide(message.Side);
            var orderTypeId = ResolveOrderTypeId(message, symbol, side, out var price, out var triggerPrice);
            if (orderTypeId == null)
            {
                return null;
            }

            // Quantity is normalized against the symbol before the sign check, so a small positive
            // value that normalizes to 0 is rejected here.
            var quantity = NormalizeQuantity(message.Quantity, symbol);
            if (quantity <= 0)
            {
                Log("Skipping non-positive quantity for " + message.LeaderOrderID + ".", StrategyLoggingLevel.Error);
                return null;
            }

            // Comment is MapSource and mapKey joined by "|", and FindLiveOrderIdForRequest matches
            // it exactly to find an order that was already placed. Without a forced group id each
            // request gets its own group id made unique by a new Guid. Slippage is clamped so that
            // a negative setting sends 0.
            return new PlaceOrderRequestParameters
            {
                Account = account,
                Symbol = symbol,
                Side = side,
                Quantity = quantity,
                TimeInForce = TimeInForce.Day,
                OrderTypeId = orderTypeId,
                Price = price,
                TriggerPrice = triggerPrice,
                Slippage = Math.Max(0, MaxSlippageTicks),
                Comment = MapSource + "|" + mapKey,
                GroupId = forcedGroupId ?? ("QTB-" + mapKey + "-" + Guid.NewGuid().ToString("N")),
            };
        }

        /// <summary>
        /// price and triggerPrice start at -1 and stay -1 for fields the chosen order type does not
        /// use, for example both fields for a market order.
        /// </summary>
        private string ResolveOrderTypeId(
            TradeMessage message,
            Symbol symbol,
            Side side,
            out double price,
            out double triggerPrice)
        {
            price = -1;
            triggerPrice = -1;

            if (message.OrderType == TargetOrderType.MARKET)
            {
                return OrderType.Market;
            }

            if (message.OrderType == TargetOrderType.STOP)
            {
                // Stop orders carry only a tick-rounded trigger price.
                triggerPrice = symbol.RoundPriceToTickSize(message.StopPrice, double.NaN);
                return OrderType.Stop;
            }

            if (message.OrderType == TargetOrderType.LIMIT)
            {
                var limit = symbol.RoundPriceToTickSize(message.LimitPrice, double.NaN);
                // With protection off, the leader's tick-rounded limit is sent unchanged.
                if (!EnableLimitChaseProtection)
                {
                    price = limit;
                    return OrderType.Limit;
                }

                // Buys are compared with the ask and sells with the bid, the price at which each
                // side would fill now.
                var market = side == Side.Buy ? symbol.Ask : symbol.Bid;
                // The symbol's fixed tick size is used when positive, otherwise the tick size that
                // applies at the limit price.
                var tick = symbol.TickSize > 0 ? symbol.TickSize : symbol.GetTickSize(limit);
                // Without a usable quote or a valid tick the check cannot run, so the plain limit
                // is sent and the skip is audited.
                if (!IsUsableMarketPrice(market) || tick <= 0 || double.IsNaN(tick) || double.IsInfinity(tick))
                {
                    price = limit;
                    Audit(
                        "LIMIT_PROTECTION_SKIPPED leaderOrder=" + message.LeaderOrderID +
                        " symbol=" + symbol.Name +
                        " side=" + side +
                        " marketPrice=" + market.ToString(CultureInfo.InvariantCulture) +
                        " tickSize=" + tick.ToString(CultureInfo.InvariantCulture));
                    return OrderType.Limit;
                }

                // The market is past the limit when a buy's ask is above it or a sell's bid is
                // below it, so the limit would not fill at once.
                var chasePast = side == Side.Buy ? market > limit : market < limit;
                if (chasePast && tick > 0)
                {
                    // Example: buy limit 100.00, ask 100.75, tick 0.25 gives 3 ticks past. With
                    // MaxSlippageTicks 2 the order is rejected (null). With 4 it becomes a market
                    // order, or a limit at 100.75.
                    var ticksPast = Math.Abs(market - limit) / tick;
                    if (ticksPast > MaxSlippageTicks)
                    {
                        Log("Limit protection rejected " + message.LeaderOrderID + ": market moved " + ticksPast.ToString("0.##") + " ticks past limit.", StrategyLoggingLevel.Error);
                        Audit(
                            "LIMIT_PROTECTION_REJECT leaderOrder=" + message.LeaderOrderID +
                            " symbol=" + symbol.Name +
                            " side=" + side +
                            " limit=" + limit.ToString(CultureInfo.InvariantCulture) +
                            " market=" + market.ToString(CultureInfo.InvariantCulture) +
                            " ticksPast=" + ticksPast.ToString("0.##", CultureInfo.InvariantCulture) +
                            " maxTicks=" + MaxSlippageTicks);
                        return null;
                    }

                    // When CrossedLimitToMarket is set, a crossed limit that is within tolerance
                    // is sent as a market order.
                    if (CrossedLimitToMarket)
                    {
                        return OrderType.Market;
                    }

                    // Otherwise the limit is repriced to the current tick-rounded market so it can
                    // fill.
                    price = symbol.RoundPriceToTickSize(market, double.NaN);
                    return OrderType.Limit;
                }

                // When the market has not crossed, the leader's limit is kept.
                price = limit;
                return OrderType.Limit;
            }

            // An order type that matches none of the cases above is sent as a market order.
            return OrderType.Market;
        }

        /// <summary>
        /// Sends a set of requests as one linked order group through a Core.PlaceOrders overload
        /// found by reflection. It returns true on reported success or when the call gives nothing
        /// back, and false when disabled, on failure, or on any exception.
        /// </summary>
        private bool PlaceOrdersAsNativeOco(
            ICollection<PlaceOrderRequestParameters> requests)
        {
            if (!nativeOcoEnabled)
            {
                Audit("OCO_NATIVE_DISABLED");
                return false;
            }

            try
            {
                // Picks the first public Core method named PlaceOrders with two parameters, where
                // the first accepts an ICollection of PlaceOrderRequestParameters and the second
                // is an enum.
                var method = typeof(Core)
                    .GetMethods()
                    .FirstOrDefault(m =>
                    {
                        if (m.Name != "PlaceOrders")
                        {
                            return false;
                        }

                        var parameters = m.GetParameters();
                        return parameters.Length == 2 &&
                               typeof(ICollection<PlaceOrderRequestParameters>)
                                   .IsAssignableFrom(parameters[0].ParameterType) &&
                               parameters[1].ParameterType.IsEnum;
                    });

                if (method == null)
                {
                    throw new MissingMethodException("Core.PlaceOrders(ICollection<PlaceOrderRequestParameters>, enum) was not found.");
                }

                // The enum argument is chosen by ResolveOcoEnumValue from whatever enum type the
                // found overload declares.
                var enumValue = ResolveOcoEnumValue(method.GetParameters()[1].ParameterType);
                var result = method.Invoke(Core.Instance, new object[] { requests, enumValue });
                // An async overload is waited on synchronously, and its Result is read by
                // reflection because the task's generic type is not known here.
                var task = result as Task;
                if (task != null)
                {
                    task.GetAwaiter().GetResult();
                    result = ReadProperty<object>(task, "Result");
                }

                // A void method or a null result carries no per-leg outcome, so it is treated as
                // queued and counted as success.
                if (method.ReturnType == typeof(void) || result == null)
                {
                    Audit("OCO_INVOKE result=queued returnType=" + method.ReturnType.FullName);
                    return true;
                }

                return InterpretPlaceOrdersResult(result);
            }
            catch (Exception exception)
            {
                Log("Native OCO invocation failed: " + exception.Message, StrategyLoggingLevel.Error);
                Audit("OCO_INVOKE_ERROR " + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// True when the return type is a single result, an array of results, or an enumerable of
        /// results. Void and null give false.
        /// </summary>
        private static bool HasSupportedPlaceOrdersResult(Type returnType)
        {
            if (returnType == null || returnType == typeof(void))
            {
                return false;
            }

            if (typeof(TradingOperationResult).IsAssignableFrom(returnType))
            {
                return true;
            }

            if (returnType.IsArray &&
                typeof(TradingOperationResult).IsAssignableFrom(returnType.GetElementType()))
            {
                return true;
            }

            return typeof(IEnumerable<TradingOperationResult>)
                .IsAssignableFrom(returnType);
        }

        /// <summary>
        /// Tries a single result first, then a typed sequence, then any IEnumerable, keeping only
        /// the TradingOperationResult items. An untyped collection with no such items falls through
        /// to the unsupported audit and returns false.
        /// </summary>
        private bool InterpretPlaceOrdersResult(object result)
        {
            var single = result as TradingOperationResult;
            if (single != null)
            {
                Audit("OCO_INVOKE result=" + ResultText(single));
                return IsSuccess(single);
            }

            var typed = result as IEnumerable<TradingOperationResult>;
            if (typed != null)
            {
                return InterpretPlaceOrdersResults(typed);
            }

            var untyped = result as System.Collections.IEnumerable;
            if (untyped != null)
            {
                var collected = new List<TradingOperationResult>();
                foreach (var item in untyped)
                {
                    var r = item as TradingOperationResult;
                    if (r != null)
                    {
                        collected.Add(r);
                    }
                }

                if (collected.Count > 0)
                {
                    return InterpretPlaceOrdersResults(collected);
                }
            }

            Audit("OCO_INVOKE_UNSUPPORTED_RESULT type=" + (result == null ? "null" : result.GetType().FullName));
            return false;
        }

        /// <summary>
        /// Logs every leg result with its index. Success needs at least one leg and every leg to
        /// succeed, so an empty sequence returns false.
        /// </summary>
        private bool InterpretPlaceOrdersResults(
            IEnumerable<TradingOperationResult> results)
        {
            bool anyLeg = false, allSuccess = true;
            int index = 0;
            foreach (var inner in results)
            {
                anyLeg = true;
                Audit("OCO_INVOKE_LEG index=" + index.ToString(CultureInfo.InvariantCulture) + " result=" + ResultText(inner));
                if (!IsSuccess(inner))
                {
                    allSuccess = false;
                }
                index++;
            }

            if (!anyLeg)
            {
                Audit("OCO_INVOKE_EMPTY_RESULT");
            }

            return anyLeg && allSuccess;
        }

        /// <summary>
        /// Finds a working order on the same account whose Comment equals the request's exactly,
        /// and returns the id of the first match. It returns null on no match, a blank id, missing
        /// input, or any exception.
        /// </summary>
        private static string FindLiveOrderIdForRequest(PlaceOrderRequestParameters request)
        {
            try
            {
                if (request == null || request.Account == null || string.IsNullOrWhiteSpace(request.Comment))
                {
                    return null;
                }

                foreach (var existingOrder in Core.Instance.Orders.ToArray())
                {
                    if (!SameAccount(GetAccount(existingOrder), request.Account))
                    {
                        continue;
                    }

                    if (!IsWorkingOrder(existingOrder))
                    {
                        continue;
                    }

                    // Comment is read as a string first, then as any object through ToString, and
                    // empty when neither is present.
                    var orderComment = ReadProperty<string>(existingOrder, "Comment") ??
                        ReadProperty<object>(existingOrder, "Comment")?.ToString() ??
                        string.Empty;
                    if (!string.Equals(orderComment, request.Comment, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var existingOrderId = GetId(existingOrder);
                    return string.IsNullOrWhiteSpace(existingOrderId) ? null : existingOrderId;
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Places one bracket request and retries at most twice when PlaceRetryPolicy allows it. It
        /// stops silently if an emergency flatten or reconciliation suppression starts, and it
        /// adopts an already-live order with the same comment instead of placing a duplicate.
        /// </summary>
        private void PlaceBracketFallbackOrder(
            ScaledTradeLeg leg,
            FollowerAccountProfile profile,
            PlaceOrderRequestParameters request)
        {
            if (request.Account != null && request.Symbol != null)
            {
                EnsureSymbolSubscribed(request.Symbol);
                var followerPositionKey = FollowerPositionJournalKey(request.Account, request.Symbol);
                // Records this leg as the latest signal for the follower's account and symbol
                // before the order is sent.
                lastFollowerSignalId[followerPositionKey] = leg.MapKey;
            }

            var submittedTicks = DateTime.UtcNow.Ticks;
            var submitWatch = Stopwatch.StartNew();
            var result = Core.Instance.PlaceOrder(request);
            // submitWatch covers only the first PlaceOrder call, so retry time is not part of the
            // dispatch milliseconds logged later.
            submitWatch.Stop();

            var resultText = ResultText(result);

            const int maxRetries = 2;
            var attempt = 0;
            string existingOrderId = null;
            var isMarketOrder = string.Equals(request.OrderTypeId, OrderType.Market, StringComparison.OrdinalIgnoreCase);
            while (!IsSuccess(result) && attempt < maxRetries)
            {
                var decision = PlaceRetryPolicy.Decide(resultText, isMarketOrder);
                if (decision == PlaceRetryPolicy.Decision.DoNotRetry)
                {
                    break;
                }

                // Leaves with no audit or alert when a flatten or suppression is active, because a
                // retry would race with it.
                if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
                {
                    return;
                }

                attempt++;
                Audit(
                    "OCO_FALLBACK_RETRY_WAIT account=" + profile.AccountID +
                    " leaderOrder=" + leg.Message.LeaderOrderID +
                    " attempt=" + attempt +
                    " prevResult=" + resultText);

                // Linear backoff: 30 ms before the first retry and 60 ms before the second.
                Thread.Sleep(30 * attempt);

                // Checked again after sleeping, since a flatten or suppression may have started
                // during the wait.
                if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
                {
                    return;
                }

                // When the first attempt failed in a way that may still have created the order, a
                // live order with the same comment is adopted and no retry is sent.
                if (decision == PlaceRetryPolicy.Decision.CheckExistingThenRetry)
                {
                    existingOrderId = FindLiveOrderIdForRequest(request);
                    if (existingOrderId != null)
                    {
                        Audit(
                            "OCO_FALLBACK_RETRY_FOUND_EXISTING account=" + profile.AccountID +
                            " leaderOrder=" + leg.Message.LeaderOrderID +
                            " order=" + existingOrderId +
                            " prevResult=" + resultText);
                        break;
                    }
                }

                result = Core.Instance.PlaceOrder(request);
                resultText = ResultText(result);
                if (IsSuccess(result))
                {
                    Audit(
                        "OCO_FALLBACK_RETRY_SUCCESS account=" + profile.AccountID +
                        " leaderOrder=" + leg.Message.LeaderOrderID +
                        " attempts=" + (attempt + 1));
                    break;
                }
            }

            Audit(
                "OCO_FALLBACK_PLACE account=" + profile.AccountID +
                " leaderOrder=" + leg.Message.LeaderOrderID +
                " side=" + leg.Message.Side +
                " qty=" + leg.Message.Quantity +
                " type=" + leg.Message.OrderType +
                " result=" + resultText);

            // A failure is reported only when no existing order was adopted. The alert disables
            // copying because the position may be left unprotected.
            if (!IsSuccess(result) && existingOrderId == null)
            {
                Log(
                    "Fallback bracket PlaceOrder failed for " + leg.Message.LeaderOrderID + " / " + profile.AccountID + ": " + resultText,
                    StrategyLoggingLevel.Error);
                RaiseAlert(
                    BridgeAlertSeverity.Critical,
                    "OCO_FALLBACK_PLACE_FAILED",
                    profile.AccountID,
                    leg.Message.Instrument,
                    "Bracket order failed for leader order " + leg.Message.LeaderOrderID + ": " + resultText +
                    ". The follower position may have NO stop/target - check it.",
                    disableCopy: true);
                return;
            }

            // The adopted id takes precedence, otherwise the id comes from the result's OrderId
            // property.
            var followerOrderId = existingOrderId ?? ReadProperty<string>(result, "OrderId");
            RememberLocalSubmitMs(followerOrderId, submitWatch.Elapsed.TotalMilliseconds);
            StoreFollowerOrderId(leg.MapKey, followerOrderId, "fallback.result.OrderId");
            // When storing the id did not put this MapKey into OrderIdMap, the id is looked up
            // through the request's group id.
            if (!OrderIdMap.ContainsKey(leg.MapKey))
            {
                ResolveAndStoreFollowerOrderId(leg.MapKey, request.GroupId);
            }
            StoreExpectedOrderState(leg.MapKey, profile.AccountID, request.Symbol?.Name ?? leg.Message.Instrument, request);
            // Two records are written, Submitted stamped before the first send and Accepted
            // stamped now. Both use the request's limit price, or its trigger price when no limit
            // is set.
            if (!string.IsNullOrEmpty(followerOrderId))
            {
                var multiplier = profile.Multiplier;
                ExecutionLogger.LogLatency(new OrderLatencyRecord
                {
                    OrderId = followerOrderId,
                    ParentLeaderOrderId = leg.Message.LeaderOrderID,
                    AccountID = profile.AccountID,
                    Instrument = request.Symbol?.Name ?? leg.Message.Instrument,
                    Platform = "Quantower",
                    State = "Submitted",
                    TimestampUtcTicks = submittedTicks,
                    Quantity = request.Quantity,
                    Price = request.Price > 0 ? request.Price : request.TriggerPrice,
                    Multiplier = multiplier,
                    LocalDispatchMs = submitWatch.Elapsed.TotalMilliseconds,
                });
                ExecutionLogger.LogLatency(new OrderLatencyRecord
                {
                    OrderId = followerOrderId,
                    ParentLeaderOrderId = leg.Message.LeaderOrderID,
                    AccountID = profile.AccountID,
                    Instrument = request.Symbol?.Name ?? leg.Message.Instrument,
                    Platform = "Quantower",
                    State = "Accepted",
                    TimestampUtcTicks = DateTime.UtcNow.Ticks,
                    Quantity = request.Quantity,
                    Price = request.Price > 0 ? request.Price : request.TriggerPrice,
                    Multiplier = multiplier,
                    LocalDispatchMs = submitWatch.Elapsed.TotalMilliseconds,
                });
            }
        }

        /// <summary>
        /// Blank ids and negative durations are ignored, and a repeated id overwrites the earlier
        /// value.
        /// </summary>
        private void RememberLocalSubmitMs(string orderId, double elapsedMs)
        {
            if (string.IsNullOrWhiteSpace(orderId) || elapsedMs < 0)
            {
                return;
            }

            localSubmitMsByOrderId[orderId] = elapsedMs;
        }

        /// <summary>
        /// Returns 0 for a blank or unknown id, so callers cannot tell 0 ms apart from not
        /// recorded.
        /// </summary>
        private double GetLocalSubmitMs(string orderId)
        {
            if (string.IsNullOrWhiteSpace(orderId))
            {
                return 0;
            }

            double elapsed;
            return localSubmitMsByOrderId.TryGetValue(orderId, out elapsed) ? elapsed : 0;
        }

        /// <summary>
        /// Fills a latency record from a live order. Quantity is taken from TotalQuantity, then
        /// Quantity, then the absolute message quantity times the multiplier. Price is taken from
        /// Price, then TriggerPrice, then AveragePrice, then the message's limit or stop. For
        /// example, an order with no quantity, message quantity 2 and multiplier 1.5 logs 3.
        /// </summary>
        private void LogQuantowerOrderLatency(
            Order order,
            string leaderOrderId,
            FollowerAccountProfile profile,
            TradeMessage message,
            string state,
            long timestampUtcTicks,
            double localDispatchMs = 0)
        {
            if (order == null || string.IsNullOrWhiteSpace(leaderOrderId) || profile == null)
            {
                return;
            }

            var orderId = GetId(order);
            // When the order's symbol has no name, the message's instrument is used, and an empty
            // string when there is no message.
            var instrumentName = SafeSymbolName(GetSymbol(order));
            if (string.IsNullOrWhiteSpace(instrumentName))
            {
                instrumentName = message?.Instrument ?? string.Empty;
            }

            // SafeNumber is applied to each reflected value before the zero-or-less test that
            // moves to the next source.
            var quantity = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
            if (quantity <= 0)
            {
                quantity = SafeNumber(ReadProperty<double>(order, "Quantity"));
            }
            if (quantity <= 0 && message != null)
            {
                quantity = Math.Abs(message.Quantity * profile.Multiplier);
            }

            var price = SafeNumber(ReadProperty<double>(order, "Price"));
            if (price <= 0)
            {
                price = SafeNumber(ReadProperty<double>(order, "TriggerPrice"));
            }
            if (price <= 0)
            {
                price = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
            }
            if (price <= 0 && message != null)
            {
                price = message.LimitPrice > 0 ? message.LimitPrice : message.StopPrice;
            }

            // An explicit positive localDispatchMs wins, otherwise the timing stored at submit
            // time for this order id is used.
            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = orderId,
                ParentLeaderOrderId = leaderOrderId,
                AccountID = profile.AccountID,
                Instrument = instrumentName,
                Platform = "Quantower",
                State = state,
                TimestampUtcTicks = timestampUtcTicks,
                Quantity = quantity,
                Price = price,
                Multiplier = profile.Multiplier,
                LocalDispatchMs = localDispatchMs > 0 ? localDispatchMs : GetLocalSubmitMs(orderId),
            });
        }

        /// <summary>
        /// Like LogQuantowerOrderLatency, but the expected order state is tried before the live
        /// order for the instrument, quantity and price, and the order may be null. Any exception
        /// is only audited, so a logging failure does not reach the caller.
        /// </summary>
        private void LogQuantowerOrderLatencySnapshot(
            string orderId,
            string leaderOrderId,
            FollowerAccountProfile profile,
            TradeMessage message,
            ExpectedOrderState expected,
            Order order,
            string state,
            long timestampUtcTicks,
            double localDispatchMs = 0)
        {
            if (string.IsNullOrWhiteSpace(orderId) || string.IsNullOrWhiteSpace(leaderOrderId) || profile == null)
            {
                return;
            }

            try
            {
                var instrumentName = expected == null ? string.Empty : expected.Instrument;
                if (string.IsNullOrWhiteSpace(instrumentName) && order != null)
                {
                    instrumentName = SafeSymbolName(GetSymbol(order));
                }
                if (string.IsNullOrWhiteSpace(instrumentName))
                {
                    instrumentName = message?.Instrument ?? string.Empty;
                }

                var quantity = expected == null ? 0 : expected.Quantity;
                if (quantity <= 0 && order != null)
                {
                    quantity = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
                    if (quantity <= 0)
                    {
                        quantity = SafeNumber(ReadProperty<double>(order, "Quantity"));
                    }
                }
                if (quantity <= 0 && message != null)
                {
                    quantity = Math.Abs(message.Quantity * profile.Multiplier);
                }

                // The expected limit price is used when positive, otherwise its trigger price. A
                // non-positive result moves on to the live order and then the message.
                var price = expected == null ? 0 : (expected.Price > 0 ? expected.Price : expected.TriggerPrice);
                if (price <= 0 && order != null)
                {
                    price = SafeNumber(ReadProperty<double>(order, "Price"));
                    if (price <= 0)
                    {
                        price = SafeNumber(ReadProperty<double>(order, "TriggerPrice"));
                    }
                    if (price <= 0)
                    {
                        price = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
                    }
                }
                if (price <= 0 && message != null)
                {
                    price = message.LimitPrice > 0 ? message.LimitPrice : message.StopPrice;
                }

                ExecutionLogger.LogLatency(new OrderLatencyRecord
                {
                    OrderId = orderId,
                    ParentLeaderOrderId = leaderOrderId,
                    AccountID = profile.AccountID,
                    Instrument = instrumentName,
                    Platform = "Quantower",
                    State = state,
                    TimestampUtcTicks = timestampUtcTicks,
                    Quantity = quantity,
                    Price = price,
                    Multiplier = profile.Multiplier,
                    LocalDispatchMs = localDispatchMs > 0 ? localDispatchMs : GetLocalSubmitMs(orderId),
                });
            }
            catch (Exception exception)
            {
                Audit(
                    "ORDER_LATENCY_SNAPSHOT_ERROR account=" + profile.AccountID +
                    " leaderOrder=" + leaderOrderId +
                    " order=" + orderId +
                    " state=" + state +
                    " error=" + exception.Message);
            }
        }
    }
}
