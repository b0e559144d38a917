using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Map keys are MapKey(leader order, account) plus "|" and the leg symbol, so the keys of one
    /// leader order on one account are the exact key and those that extend it with "|".
    /// </summary>
    private List<string> ResolveMappedOrderKeys(string leaderOrderId, string accountId)
    {
        string prefix = MapKey(leaderOrderId, accountId);
        return OrderIdMap.Keys
            .Where(key => key.Equals(prefix, StringComparison.Ordinal) || key.StartsWith(prefix + "|", StringComparison.Ordinal))
            .ToList();
    }

    private IEnumerable<Order> ResolveMappedOrders(string leaderOrderId, string accountId)
    {
        return ResolveMappedOrderKeys(leaderOrderId, accountId)
            .Select(ResolveMappedOrder)
            .Where(order => order != null)
            .ToList();
    }

    /// <summary>The platform order whose id is stored under the map key, or null once it has left the order list.</summary>
    private Order? ResolveMappedOrder(string mapKey)
    {
        return OrderIdMap.TryGetValue(mapKey, out string orderId) ? FindOrderById(orderId) : null;
    }

    /// <summary>
    /// Brings each follower's copies of a leader order to the leader's new quantity and prices. A
    /// copy still staged in a bracket is changed where it waits; a leg set that no longer matches
    /// the mapped orders (another mini/micro mix, another position to protect) is rebuilt; else
    /// each mapped order is modified in place. Only copies the submit path placed are touched: with
    /// none working there is nothing to change, so a MODIFY never opens an order that SUBMIT's
    /// licence and risk checks did not pass.
    /// </summary>
    private void ModifyForAllFollowers(TradeMessage message)
    {
        foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
        {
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

            Account? account = ResolveAccount(profile.AccountID);
            if (account == null)
            {
                Log("Account not found: " + profile.AccountID, StrategyLoggingLevel.Error);
                continue;
            }

            IReadOnlyList<ScaledTradeLeg> uncappedLegs = BuildScaledLegs(message, profile);
            if (IsLegStagedPending(profile.AccountID, MapKey(message.LeaderOrderID, profile.AccountID)))
            {
                // Nothing is on the platform yet: the staged leg is placed later with the new values.
                UpdateStagedLegsForModify(profile, message, uncappedLegs);
                continue;
            }

            // A copy that has filled or been cancelled has nothing left to change, and must not
            // count as part of the order set either.
            foreach (string key in ResolveMappedOrderKeys(message.LeaderOrderID, profile.AccountID))
            {
                if (!IsWorkingOrder(ResolveMappedOrder(key)))
                {
                    ForgetMappedOrder(key, "order_not_working");
                }
            }

            if (ResolveMappedOrderKeys(message.LeaderOrderID, profile.AccountID).Count == 0)
            {
                Audit("MODIFY_SKIPPED_NOT_MAPPED account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                continue;
            }

            IReadOnlyList<ScaledTradeLeg> desiredLegs = CapProtectiveModifyLegsToFollowerPositions(message, profile, account, uncappedLegs);
            if (RequiresOrderSetRebuild(message.LeaderOrderID, profile.AccountID, desiredLegs))
            {
                // The old legs' expected states go with them; each rebuilt leg stores its own.
                RemoveExpectedOrderKeys(message.LeaderOrderID, profile.AccountID);
                RebuildFollowerOrderSet(message.LeaderOrderID, profile, account, desiredLegs, "leg_set_changed");
                continue;
            }

            foreach (ScaledTradeLeg leg in desiredLegs)
            {
                ModifyFollowerOrder(leg, profile, account);
            }
        }
    }

    /// <summary>
    /// Moves one mapped follower order to the leg's quantity and prices, computed as for a new
    /// order of the leg. A transient refusal is tried twice more; an order the platform no longer
    /// knows is forgotten, as it has filled or been cancelled meanwhile.
    /// </summary>
    private void ModifyFollowerOrder(ScaledTradeLeg leg, FollowerAccountProfile profile, Account account)
    {
        TradeMessage message = leg.Message;
        Order? order = ResolveMappedOrder(leg.MapKey);
        if (order == null)
        {
            return;
        }

        Symbol? symbol = ResolveSymbol(message.Instrument, account);
        PlaceOrderRequestParameters? request = symbol == null ? null : BuildOrderRequest(message, account, symbol, leg.MapKey, null);
        if (request == null)
        {
            Audit("MODIFY_BUILD_REJECT account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " key=" + leg.MapKey);
            RaiseAlert(BridgeAlertSeverity.Critical, "MODIFY_BUILD_REJECT", profile.AccountID, message.Instrument, "Cannot build the change of leader order " + message.LeaderOrderID + "; the follower order keeps its old values.", false);
            return;
        }

        // ResolveOrderTypeId marks a price the order type does not use with -1; NaN leaves it as is.
        double price = request.Price > 0 ? request.Price : double.NaN;
        double triggerPrice = request.TriggerPrice > 0 ? request.TriggerPrice : double.NaN;
        string orderId = GetId(order);
        Stopwatch dispatch = Stopwatch.StartNew();
        TradingOperationResult result = Core.Instance.ModifyOrder(order, request.Quantity, price, triggerPrice);
        string resultText = ResultText(result);
        for (int attempt = 1; !IsSuccess(result) && IsTransientModifyError(resultText) && attempt <= 2; attempt++)
        {
            Audit("MODIFY_RETRY_WAIT account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " order=" + orderId + " attempt=" + attempt + " prevResult=" + resultText);
            Thread.Sleep(30 * attempt);
            result = Core.Instance.ModifyOrder(order, request.Quantity, price, triggerPrice);
            resultText = ResultText(result);
        }
        dispatch.Stop();

        Audit("MODIFY account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " order=" + orderId + " symbol=" + symbol.Name + " qty=" + request.Quantity + " price=" + request.Price + " trigger=" + request.TriggerPrice + " result=" + resultText);
        if (IsSuccess(result))
        {
            StoreExpectedOrderState(leg.MapKey, profile.AccountID, symbol.Name, request);
            ExpectedOrderStates.TryGetValue(leg.MapKey, out ExpectedOrderState? expected);
            // The platform may show the change a moment later, so the record takes the values sent.
            LogQuantowerOrderLatencySnapshot(orderId, message.LeaderOrderID, profile, message, expected, order, "Modified", DateTime.UtcNow.Ticks, dispatch.Elapsed.TotalMilliseconds);
            return;
        }

        if (IsOrderMissingResult(resultText))
        {
            ForgetMappedOrder(leg.MapKey, "order_missing");
            return;
        }

        LogQuantowerOrderLatency(order, message.LeaderOrderID, profile, message, "ModifyRejected", DateTime.UtcNow.Ticks, dispatch.Elapsed.TotalMilliseconds);
        RaiseAlert(BridgeAlertSeverity.Critical, "MODIFY_FAILED", profile.AccountID, symbol.Name, "Could not change follower order " + orderId + " for leader order " + message.LeaderOrderID + ": " + resultText + ". It keeps its old quantity and prices; check it.", false);
    }

    private void ForgetMappedOrder(string mapKey, string reason)
    {
        OrderIdMap.TryRemove(mapKey, out _);
        ExpectedOrderStates.TryRemove(mapKey, out _);
        Audit("MAP_FORGET key=" + mapKey + " reason=" + reason);
    }

    /// <summary>
    /// Cancels each follower's copies of a leader order and drops its legs still staged in a
    /// bracket. Profiles with copying switched off are included: a copy placed before that must not
    /// keep working once the leader has cancelled it.
    /// </summary>
    private void CancelForAllFollowers(TradeMessage message)
    {
        foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
        {
            if (IsQuantowerLeaderProfile(profile))
            {
                Audit("SKIP quantower_leader_account account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                continue;
            }

            if (IsLegStagedPending(profile.AccountID, MapKey(message.LeaderOrderID, profile.AccountID)))
            {
                // With no replacement legs every staged leg of the order is cleared; a queued pair
                // left with no leg is then dropped by CheckPendingBracketExecutions.
                UpdateStagedLegsForModify(profile, message, Array.Empty<ScaledTradeLeg>());
            }

            foreach (Order order in ResolveMappedOrders(message.LeaderOrderID, profile.AccountID))
            {
                if (!IsWorkingOrder(order))
                {
                    continue;
                }

                string failure;
                try
                {
                    TradingOperationResult result = Core.Instance.CancelOrder(order);
                    Audit("CANCEL account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " order=" + GetId(order) + " result=" + ResultText(result));
                    failure = IsSuccess(result) || IsOrderMissingResult(ResultText(result)) ? string.Empty : ResultText(result);
                }
                catch (Exception ex)
                {
                    Audit("CANCEL_ERROR account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " order=" + GetId(order) + " error=" + ex.Message);
                    failure = ex.Message;
                }

                if (failure.Length > 0)
                {
                    RaiseAlert(BridgeAlertSeverity.Critical, "CANCEL_FAILED", profile.AccountID, SafeSymbolName(GetSymbol(order)), "Could not cancel follower order " + GetId(order) + " for leader order " + message.LeaderOrderID + ": " + failure + ". Cancel it manually.", false);
                }
            }

            RemoveMappedOrderKeys(message.LeaderOrderID, profile.AccountID);
            RemoveExpectedOrderKeys(message.LeaderOrderID, profile.AccountID);
        }
    }

    /// <summary>
    /// Records a native OCO pair once both legs have follower ids. The platform links the pair
    /// itself, so nothing is watched locally.
    /// </summary>
    private void RegisterNativeOcoMap(PendingBracket pending, string accountId, string symbol, string groupId, string stopId, string takeId)
    {
        Audit("OCO_NATIVE_MAP account=" + accountId + " parent=" + pending.ParentLeaderOrderId + " symbol=" + symbol + " groupId=" + groupId + " stopOrder=" + stopId + " takeOrder=" + takeId);
    }

    /// <summary>A leg leaves the native OCO wait once the local fallback OCO watchdog has taken it over.</summary>
    private bool IsNativeOcoOwnershipReleased(string mapKey)
    {
        return FallbackOcoGroups.Values.Any(group => group.StopMapKey == mapKey || group.TargetMapKey == mapKey);
    }

    /// <summary>
    /// While an emergency flatten runs, and for a quiet period after it, reconciliation and
    /// placement retries stand aside so they cannot re-open what the flatten closes.
    /// </summary>
    private bool IsReconciliationSuppressed()
    {
        return DateTime.UtcNow.Ticks < Interlocked.Read(ref suppressReconciliationUntilTicks);
    }

    private void SuppressReconciliation()
    {
        Interlocked.Exchange(ref suppressReconciliationUntilTicks, DateTime.UtcNow.AddMilliseconds(ReconcileGraceMs + ReconcileQuietMs).Ticks);
    }

    /// <summary>
    /// Cancels every follower's working orders and closes every follower position. Only one flatten
    /// runs at a time; a second request while one is in flight is audited and dropped.
    /// </summary>
    private void EmergencyFlatten(string reason)
    {
        if (Interlocked.CompareExchange(ref emergencyFlattenInFlight, 1, 0) != 0)
        {
            Audit("EMERGENCY_FLATTEN_SKIPPED reason=" + reason + " already_in_flight");
            return;
        }

        try
        {
            SuppressReconciliation();
            Audit("EMERGENCY_FLATTEN_START reason=" + reason);
            DetachQuantowerLeaderInstruments(reason);
            // Staged and queued brackets go first, so none of them is placed onto a position that
            // is being closed.
            RemovePendingBracketsForAccount(null, "emergency_flatten");
            CancelAllFollowerOrders(reason);
            foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
            {
                Account? account = IsQuantowerLeaderProfile(profile) ? null : ResolveAccount(profile.AccountID);
                if (account != null)
                {
                    CloseAccountPositions(account, profile.AccountID, reason);
                    VerifyAccountFlat(account, profile.AccountID, reason);
                }
            }
            // The quiet period restarts once the closing orders are out.
            SuppressReconciliation();
            Audit("EMERGENCY_FLATTEN_DONE reason=" + reason);
            RaiseAlert(BridgeAlertSeverity.Critical, "EMERGENCY_FLATTEN", string.Empty, string.Empty, "All follower accounts were flattened: " + reason, false);
        }
        finally
        {
            Interlocked.Exchange(ref emergencyFlattenInFlight, 0);
        }
    }

    /// <summary>Cancels the working orders of every follower account; one pass at a time.</summary>
    private void CancelAllFollowerOrders(string reason)
    {
        if (Interlocked.CompareExchange(ref cancelAllInFlight, 1, 0) != 0)
        {
            Audit("CANCEL_ALL_SKIPPED reason=" + reason + " already_in_flight");
            return;
        }

        try
        {
            foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
            {
                Account? account = IsQuantowerLeaderProfile(profile) ? null : ResolveAccount(profile.AccountID);
                if (account != null)
                {
                    CancelAccountOrders(account, profile.AccountID, reason);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref cancelAllInFlight, 0);
        }
    }

    /// <summary>Cancels each working order of the account; each cancel gets its own try.</summary>
    private int CancelAccountOrders(Account account, string accountId, string reason)
    {
        int cancelled = 0;
        foreach (Order order in Core.Instance.Orders.ToArray())
        {
            if (!SameAccount(GetAccount(order), account) || !IsWorkingOrder(order))
            {
                continue;
            }

            try
            {
                TradingOperationResult result = Core.Instance.CancelOrder(order);
                Audit("CANCEL_ORDER account=" + accountId + " order=" + GetId(order) + " reason=" + reason + " result=" + ResultText(result));
                if (IsSuccess(result))
                {
                    cancelled++;
                }
            }
            catch (Exception ex)
            {
                Audit("CANCEL_ORDER_ERROR account=" + accountId + " order=" + GetId(order) + " error=" + ex.Message);
            }
        }

        return cancelled;
    }

    /// <summary>Closes each open position of the account at market; a failed close is alerted.</summary>
    private void CloseAccountPositions(Account account, string accountId, string reason)
    {
        foreach (Position position in GetOpenPositions(account))
        {
            string symbolName = SafeSymbolName(GetSymbol(position));
            // Read before closing: the platform zeroes the position once it is closed.
            double quantity = SignedPositionSize(position);
            try
            {
                TradingOperationResult result = Core.Instance.ClosePosition(position);
                Audit("CLOSE_POSITION account=" + accountId + " symbol=" + symbolName + " qty=" + quantity + " reason=" + reason + " result=" + ResultText(result));
                if (!IsSuccess(result))
                {
                    RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_CLOSE_FAILED", accountId, symbolName, "Could not close the position: " + ResultText(result) + ". Close it manually.", false);
                }
            }
            catch (Exception ex)
            {
                Audit("CLOSE_POSITION_ERROR account=" + accountId + " symbol=" + symbolName + " error=" + ex.Message);
                RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_CLOSE_FAILED", accountId, symbolName, "Could not close the position: " + ex.Message + ". Close it manually.", false);
            }
        }
    }

    /// <summary>
    /// Flattens one follower account: its staged brackets dropped, working orders cancelled and
    /// positions closed, then checked.
    /// </summary>
    private void FlattenFollowerAccount(Account account, string accountId, string reason)
    {
        RemovePendingBracketsForAccount(accountId, reason);
        CancelAccountOrders(account, accountId, reason);
        CloseAccountPositions(account, accountId, reason);
        VerifyAccountFlat(account, accountId, reason);
    }

    /// <summary>
    /// A second later the account must hold no position and no working order; what is left is
    /// alerted. One check per account runs at a time.
    /// </summary>
    private void VerifyAccountFlat(Account account, string accountId, string reason)
    {
        if (!ActiveFlattenVerifications.TryAdd(accountId, 0))
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1000).ConfigureAwait(false);
                int positions = GetOpenPositions(account).Count();
                int orders = Core.Instance.Orders.Count(o => SameAccount(GetAccount(o), account) && IsWorkingOrder(o));
                if (positions == 0 && orders == 0)
                {
                    Audit("FLATTEN_VERIFIED account=" + accountId + " reason=" + reason);
                    return;
                }

                Audit("FLATTEN_INCOMPLETE account=" + accountId + " positions=" + positions + " orders=" + orders + " reason=" + reason);
                RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_INCOMPLETE", accountId, string.Empty, "After the flatten the account still has " + positions + " position(s) and " + orders + " working order(s). Check it.", false);
            }
            catch (Exception ex)
            {
                Audit("FLATTEN_VERIFY_ERROR account=" + accountId + " error=" + ex.Message);
            }
            finally
            {
                ActiveFlattenVerifications.TryRemove(accountId, out _);
            }
        });
    }

    /// <summary>Keeps the last dotted part of a platform order type and drops an "OrderType" suffix: "X.LimitOrderType" gives "Limit".</summary>
    private static string GetCleanOrderTypeName(object orderType)
    {
        string text = orderType?.ToString() ?? string.Empty;
        if (text.Contains('.'))
        {
            text = text.Split('.').Last();
        }
        return text.EndsWith("OrderType", StringComparison.OrdinalIgnoreCase) ? text.Substring(0, text.Length - "OrderType".Length) : text;
    }
}
