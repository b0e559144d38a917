/*
 * Puts an automatic protective stop on follower account positions that no leader position, working
 * stop or pending bridge protection covers, and turns the Quantower leader account's order and
 * position events into outgoing trade messages. CheckAndPlaceEmergencySl runs a chain of gates,
 * then a first-seen delay and an in-flight marker, before PlaceEmergencyStopLoss sends a stop
 * order. CancelEmergencyStopLoss stamps lastEmergencyCancelTicks, which lets a placement that
 * finishes after a cancel withdraw its own stop. Emergency stops are recognised by a group id
 * prefix, a comment marker or ids kept in activeEmergencyStopOrders. Leader order handlers use
 * quantowerLeaderSnapshots and submittedQuantowerLeaderOrders to emit SUBMIT, MODIFY and CANCEL
 * messages. Position handlers emit STATE_SYNC and, under quantowerLeaderPositionCopyLock, a
 * synthetic market SUBMIT for net changes that leader orders do not already cover.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Decides for one follower position whether an emergency stop is placed, kept or removed. A
    /// missing account, an in-flight flatten or suppressed reconciliation returns with nothing
    /// changed. After that, every exit that finds the position flat, disabled, tracked or already
    /// protected calls CancelEmergencyStopLoss. That call also clears the in-flight and first-seen
    /// entries, so an untracked spell that starts later waits the full delay again.
    /// </summary>
    private void CheckAndPlaceEmergencySl(Position position)
    {
        Account? account = GetAccount(position);
        if (account is null) return;

        // Skip while a flatten is in flight or reconciliation is suppressed
        if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
        {
            return;
        }

        // The profile is matched on either the account id or the account name against AccountID,
        // ignoring case, and the first match wins. With no profile, or a disabled one, the
        // position is left alone, and any emergency stop already there is not cancelled.
        FollowerAccountProfile? profile = GetProfilesSnapshot().FirstOrDefault(p =>
            account.Id.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase) ||
            account.Name.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase));

        if (profile is null || !profile.Enabled) return;

        Symbol? symbol = GetSymbol(position);
        if (symbol is null) return;

        // Quantities under 1e-7 count as flat, so floating-point residue from partial fills is not
        // mistaken for an open position.
        double netQuantity = GetNetPosition(account, symbol);
        if (Math.Abs(netQuantity) < 1e-7)
        {
            CancelEmergencyStopLoss(account, symbol);
            EmergencySlInFlight.TryRemove(EmergencySlKey(account, symbol), out _);
            EmergencySlFirstSeen.TryRemove(EmergencySlKey(account, symbol), out _);
            return;
        }

        // With emergency stops turned off for this profile, any stop that is already working is
        // withdrawn instead of left behind.
        if (!profile.EmergencySlEnabled)
        {
            CancelEmergencyStopLoss(account, symbol);
            return;
        }

        // A leader position on the same side counts as protection, because the copy logic will
        // follow the leader's exits.
        if (!IsPositionUntrackedByLeader(symbol, netQuantity))
        {
            // Position is tracked by the leader
            CancelEmergencyStopLoss(account, symbol);
            // Ensure it gets cleared from EmergencySlFirstSeen so it doesn't trigger right away if untracked later
            EmergencySlFirstSeen.TryRemove(EmergencySlKey(account, symbol), out _);
            return;
        }

        // If there is a working stop loss order, no need for emergency SL
        if (HasWorkingStopLossOrder(account, symbol))
        {
            CancelEmergencyStopLoss(account, symbol);
            EmergencySlFirstSeen.TryRemove(EmergencySlKey(account, symbol), out _);
            return;
        }

        // Pending protection is looked up by the profile's AccountID rather than the account
        // object, so bracket records must carry the configured id to match.
        if (HasPendingBridgeProtection(profile.AccountID, symbol))
        {
            CancelEmergencyStopLoss(account, symbol);
            EmergencySlFirstSeen.TryRemove(EmergencySlKey(account, symbol), out _);
            return;
        }

        // The stop trades against the position: a long (positive net) gets a sell stop below the
        // average price, and a short gets a buy stop above it.
        Side side = netQuantity > 0 ? Side.Sell : Side.Buy;
        double avgPrice = ReadPositionAveragePrice(position);

        string key = EmergencySlKey(account, symbol);
        long nowTicks = DateTime.UtcNow.Ticks;

        // Debounce 5s
        long firstSeen = EmergencySlFirstSeen.GetOrAdd(key, nowTicks);
        if ((DateTime.UtcNow - new DateTime(firstSeen, DateTimeKind.Utc)).TotalMilliseconds < EmergencySlPlacementDelayMs)
        {
            return; // Debounce not finished
        }

        // A working emergency stop already protects the position. The in-flight marker lapses
        // after 5 s, so without this check every later look would place another stop.
        if (Core.Instance.Orders.Any(o => SameAccount(GetAccount(o), account) && SameSymbol(GetSymbol(o), symbol) && IsWorkingOrder(o) && IsEmergencyStopLossOrder(o, account, symbol)))
        {
            return;
        }

        // Check inflight
        if (EmergencySlInFlight.TryGetValue(key, out long inflightTicks))
        {
            if ((DateTime.UtcNow - new DateTime(inflightTicks, DateTimeKind.Utc)).TotalSeconds > 5.0)
            {
                EmergencySlInFlight.TryRemove(key, out _); // Timeout, allow retry
            }
        }

        // TryAdd is the atomic claim, so only one concurrent caller per account and symbol goes on
        // to place an order.
        if (!EmergencySlInFlight.TryAdd(key, DateTime.UtcNow.Ticks))
        {
            return; // Already inflight
        }

        // Place Stop order
        if (!PlaceEmergencyStopLoss(account, symbol, Math.Abs(netQuantity), avgPrice, side, profile))
        {
            EmergencySlInFlight.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Returns true if the given Quantower position has no corresponding active
    /// leader position. Three scenarios:
    ///
    /// 1. leaderNetPositionsByInstrument is empty → all positions are untracked.
    /// 2. No leader position covers this symbol → untracked.
    /// 3. The leader's net for this symbol has opposite sign to the actual
    ///    position → the leader flipped side; the follower's old-side position is
    ///    untracked and must be protected immediately while the new direction
    ///    syncs independently.
    /// </summary>
    private bool IsPositionUntrackedByLeader(Symbol symbol, double actualQty)
    {
        if (leaderNetPositionsByInstrument.IsEmpty)
            return true;

        // The entries are copied to an array before iterating, so the loop works on a fixed set of
        // pairs even while other code updates the map.
        foreach (var kvp in leaderNetPositionsByInstrument.ToArray())
        {
            string leaderSymbolName = kvp.Key;
            double leaderQty = kvp.Value;

            if (string.IsNullOrWhiteSpace(leaderSymbolName)) continue;

            string actualRoot = ExtractRootSymbol(symbol.Name);
            string leaderRoot = ExtractRootSymbol(leaderSymbolName);

            // A leader entry matches on the exact symbol name or, when both roots are non-blank,
            // on an equal root symbol, ignoring case in both cases.
            bool symbolMatch = symbol.Name.Equals(leaderSymbolName, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrWhiteSpace(actualRoot) && !string.IsNullOrWhiteSpace(leaderRoot)
                    && actualRoot.Equals(leaderRoot, StringComparison.OrdinalIgnoreCase));

            // With mini/micro optimisation on, the leader's root is swapped for its family's mini
            // and micro roots. The follower may then hold a smaller contract of the same family
            // and still count as matched.
            if (!symbolMatch && optimizeMiniMicroContracts && TryGetContractFamily(leaderRoot, out ContractFamily family, out _))
            {
                string miniSym = ReplaceRootSymbol(leaderSymbolName, leaderRoot, family.MiniSymbol);
                string microSym = ReplaceRootSymbol(leaderSymbolName, leaderRoot, family.MicroSymbol);
                string miniRoot = ExtractRootSymbol(miniSym);
                string microRoot = ExtractRootSymbol(microSym);
                symbolMatch = symbol.Name.Equals(miniSym, StringComparison.OrdinalIgnoreCase)
                    || symbol.Name.Equals(microSym, StringComparison.OrdinalIgnoreCase)
                    || actualRoot.Equals(miniRoot, StringComparison.OrdinalIgnoreCase)
                    || actualRoot.Equals(microRoot, StringComparison.OrdinalIgnoreCase);
            }

            // The first matching leader entry decides the result, and any later entries are not
            // consulted.
            if (symbolMatch)
            {
                // Leader has nothing on this instrument → position is untracked.
                if (Math.Abs(leaderQty) < 1e-7) return true;

                // Leader side opposite to actual position → leader flipped.
                if (leaderQty * actualQty < 0) return true;

                // Same direction → tracked.
                return false;
            }
        }
        // No leader entry covered this symbol, so the position is treated as untracked.
        return true;
    }

    /// <summary>
    /// Three tests are tried in order: a group id starting with the emergency prefix, a comment
    /// containing the EMERGENCY_SL marker (case-sensitive), then the order id or group id recorded
    /// for this account and symbol when the stop was placed. The last test only runs when both
    /// account and symbol are given.
    /// </summary>
    private bool IsEmergencyStopLossOrder(Order order, Account? account, Symbol? symbol)
    {
        if (order == null) return false;

        string groupId = ReadProperty<string?>(order, "GroupId") ?? string.Empty;
        if (!string.IsNullOrEmpty(groupId) && groupId.StartsWith("QTB-EMERGENCY-SL", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Comment is read first as a string and then as any object turned to text, so a non-string
        // Comment property is still checked.
        string comment = ReadProperty<string?>(order, "Comment") ?? ReadProperty<object?>(order, "Comment")?.ToString() ?? string.Empty;
        if (comment.Contains("EMERGENCY_SL"))
        {
            return true;
        }

        // Fallback: check if it matches our tracked orderId or groupId
        if (account != null && symbol != null)
        {
            string key = EmergencySlKey(account, symbol);
            if (activeEmergencyStopOrders.TryGetValue(key, out var activeIds))
            {
                string orderId = GetId(order);
                if (!string.IsNullOrEmpty(orderId) && activeIds.ContainsKey(orderId)) return true;
                if (!string.IsNullOrEmpty(groupId) && activeIds.ContainsKey(groupId)) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns true when some other working stop, not one of the bridge's own emergency stops,
    /// exists for the account and symbol.
    /// </summary>
    private bool HasWorkingStopLossOrder(Account account, Symbol symbol)
    {
        foreach (Order order in Core.Instance.Orders)
        {
            if (SameAccount(GetAccount(order), account) && SameSymbol(GetSymbol(order), symbol) && IsWorkingOrder(order))
            {
                // Is this an Emergency SL order placed by us? If so, ignore it (we are checking if there are OTHER stop orders)
                if (IsEmergencyStopLossOrder(order, account, symbol))
                {
                    continue;
                }

                // An order counts as a stop when its type id is OrderType.Stop or it has a positive
                // trigger price, so stop-limit style orders also count.
                string? orderTypeId = ReadProperty<string?>(order, "OrderTypeId");
                if (orderTypeId != null && orderTypeId.Equals(OrderType.Stop, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }

                double triggerPrice = SafeNumber(ReadProperty<double>(order, "TriggerPrice"));
                if (triggerPrice > 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Scans four stores of bridge-managed protection: pending brackets, bracket executions in
    /// progress, expected order states and fallback OCO groups. Any entry for this account whose
    /// stop leg, trigger price or stop order id matches the symbol counts as protection that is
    /// about to exist.
    /// </summary>
    private bool HasPendingBridgeProtection(string accountId, Symbol symbol)
    {
        string symbolName = symbol?.Name ?? string.Empty;
        foreach (PendingBracket pending in PendingBrackets.Values)
        {
            if (pending.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase) &&
                pending.StopLeg != null &&
                SymbolNamesMatch(pending.StopLeg.LegSymbol, symbolName))
            {
                return true;
            }
        }

        foreach (PendingBracketExecution execution in pendingBracketExecutions.Values)
        {
            PendingBracket pending = execution.Pending;
            if (pending.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase) &&
                pending.StopLeg != null &&
                SymbolNamesMatch(pending.StopLeg.LegSymbol, symbolName))
            {
                return true;
            }
        }

        // Any expected order state with a positive trigger price counts, whatever its side or
        // quantity.
        foreach (ExpectedOrderState expected in ExpectedOrderStates.Values)
        {
            if (expected.AccountID.Equals(accountId, StringComparison.OrdinalIgnoreCase) &&
                expected.TriggerPrice > 0 &&
                SymbolNamesMatch(expected.Instrument, symbolName))
            {
                return true;
            }
        }

        foreach (FallbackOcoGroup group in FallbackOcoGroups.Values)
        {
            if (group.AccountID.Equals(accountId, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrWhiteSpace(group.StopOrderId) &&
                SymbolNamesMatch(group.Instrument, symbolName))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Every status other than the four terminal ones counts as working. This includes an empty
    /// status when Status cannot be read, so unknown orders are treated as live.
    /// </summary>
    private static bool IsWorkingOrder(Order order)
    {
        if (order is null) return false;
        string statusText = OrderStatusText(order);
        return !statusText.Equals("Filled", StringComparison.OrdinalIgnoreCase)
            && !statusText.Equals("Cancelled", StringComparison.OrdinalIgnoreCase)
            && !statusText.Equals("Rejected", StringComparison.OrdinalIgnoreCase)
            && !statusText.Equals("Expired", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A "Filled" status is enough. Otherwise an order still working counts as filled when it
    /// reports a positive average price or a filled quantity that reaches its total.
    /// </summary>
    private static bool IsFilledOrder(Order order)
    {
        if (OrderStatusText(order).Equals("Filled", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // A cancelled, rejected or expired order is not filled, even with a partial fill behind it:
        // its remainder is gone, so the followers' copies must go as well.
        if (!IsWorkingOrder(order))
        {
            return false;
        }

        // A positive average price counts as filled even when only part of the quantity has
        // traded.
        if (SafeNumber(ReadProperty<double>(order, "AveragePrice")) > 0)
        {
            return true;
        }

        // Three property names are tried in turn, so whichever filled-quantity property the order
        // exposes is used.
        double filledQty = SafeNumber(ReadProperty<double>(order, "FilledQuantity"));
        if (filledQty <= 0) filledQty = SafeNumber(ReadProperty<double>(order, "FilledQty"));
        if (filledQty <= 0) filledQty = SafeNumber(ReadProperty<double>(order, "TotalFilledQuantity"));
        double totalQty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
        // Example: filled 2 of 5 gives false, and filled 5 of 5 gives true. Filled 1 with an
        // unreadable total (zero or less) also gives true.
        return filledQty > 0 && (totalQty <= 0 || filledQty >= totalQty);
    }

    private static string OrderStatusText(Order order)
    {
        return ReadProperty<object?>(order, "Status")?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Matches lower-cased result text against phrases meaning the order no longer exists. Null or
    /// blank text returns false.
    /// </summary>
    private static bool IsOrderMissingResult(string? resultText)
    {
        if (string.IsNullOrWhiteSpace(resultText)) return false;
        string normalized = resultText.ToLowerInvariant();
        return normalized.Contains("not found")
            || normalized.Contains("order not found")
            || normalized.Contains("can't find existing order")
            || normalized.Contains("cannot find existing order")
            || normalized.Contains("can not find existing order")
            || normalized.Contains("not exist");
    }

    /// <summary>
    /// Matches lower-cased result text against phrases for conditions that may clear on a later
    /// attempt: market closed, busy or in-transition orders, rate limits and timeouts. Null or
    /// blank text returns false.
    /// </summary>
    private static bool IsTransientModifyError(string resultText)
    {
        if (string.IsNullOrWhiteSpace(resultText)) return false;
        string normalized = resultText.ToLowerInvariant();
        return normalized.Contains("market is currently closed")
            || normalized.Contains("market is closed")
            || normalized.Contains("order is busy")
            || normalized.Contains("transition state")
            || normalized.Contains("in progress")
            || normalized.Contains("rate limit")
            || normalized.Contains("temporary")
            || normalized.Contains("timeout")
            || normalized.Contains("locked");
    }

    /// <summary>
    /// Prefers the symbol's TickValue. Otherwise it uses PointValue times the tick size, with 0.25
    /// as the tick size when none is set. For example, PointValue 50 and tick 0.25 give 12.5. Zero
    /// means the value is unknown.
    /// </summary>
    private double GetSymbolTickValue(Symbol symbol)
    {
        if (symbol is null) return 0;
        double tickVal = SafeNumber(ReadProperty<double>(symbol, "TickValue"));
        if (tickVal > 0) return tickVal;

        double pointVal = SafeNumber(ReadProperty<double>(symbol, "PointValue"));
        double tickSz = symbol.TickSize > 0 ? symbol.TickSize : 0.25;
        if (pointVal > 0) return pointVal * tickSz;

        return 0;
    }

    private bool PlaceEmergencyStopLoss(Account account, Symbol symbol, double quantity, double averagePrice, Side side, FollowerAccountProfile profile)
    {
        // The tick size falls back to the symbol's price-based tick size and then to 0.25, so the
        // stop distance is never zero or NaN.
        double tickSize = symbol.TickSize > 0 ? symbol.TickSize : symbol.GetTickSize(averagePrice);
        if (tickSize <= 0 || double.IsNaN(tickSize) || double.IsInfinity(tickSize)) tickSize = 0.25;

        int slTicks = profile.EmergencySlTicks;
        // A positive risk value overrides the fixed tick count: ticks = round(risk / (quantity ×
        // tick value)). For example, risk 500, quantity 2 and tick value 12.5 give 500 / 25 = 20
        // ticks. Math.Round rounds halves to even, and a result of 0 (risk 5 gives 0.2) keeps
        // EmergencySlTicks.
        if (profile.EmergencyRiskValue > 0)
        {
            double tickValue = GetSymbolTickValue(symbol);
            if (tickValue > 0)
            {
                int calculated = (int)Math.Round(profile.EmergencyRiskValue / (quantity * tickValue));
                if (calculated > 0) slTicks = calculated;
            }
        }
        // With no positive tick count from either source, the stop is placed 20 ticks away.
        if (slTicks <= 0) slTicks = 20;

        // Example: average 100.00, 20 ticks of 0.25, long position gives a sell stop at 95.00, and
        // a short gives a buy stop at 105.00.
        double stopPrice = side == Side.Sell
            ? averagePrice - (slTicks * tickSize)
            : averagePrice + (slTicks * tickSize);

        stopPrice = symbol.RoundPriceToTickSize(stopPrice);

        // The comment marker and the group id prefix are what IsEmergencyStopLossOrder and
        // CancelEmergencyStopLoss look for. A fresh GUID makes each placement's group id unique.
        string signal = "QTB|EMERGENCY_SL";
        string groupId = "QTB-EMERGENCY-SL-" + Guid.NewGuid().ToString("N");

        PlaceOrderRequestParameters request = new()
        {
            Account = account,
            Symbol = symbol,
            Side = side,
            Quantity = NormalizeQuantity(quantity, symbol),
            OrderTypeId = OrderType.Stop,
            TriggerPrice = stopPrice,
            TimeInForce = TimeInForce.Day,
            Comment = signal,
            GroupId = groupId
        };

        // The placement time is taken before PlaceOrder, so a cancel stamped while the call is
        // running compares as equal or later.
        long placeTicks = DateTime.UtcNow.Ticks;

        string key = EmergencySlKey(account, symbol);

        TradingOperationResult result = Core.Instance.PlaceOrder(request);
        Audit("EMERGENCY_SL_PLACE account=" + profile.AccountID + " symbol=" + symbol.Name + " side=" + side.ToString() + " qty=" + quantity.ToString() + " price=" + stopPrice.ToString() + " ticks=" + slTicks.ToString() + " result=" + ResultText(result));
        if (!IsSuccess(result))
        {
            Log("Emergency Stop Loss failed for " + profile.AccountID + ": " + ResultText(result), StrategyLoggingLevel.Error);
            RaiseAlert(BridgeAlertSeverity.Critical, "EMERGENCY_SL_FAILED", profile.AccountID, symbol.Name, "Emergency Stop Loss PlaceOrder failed: " + ResultText(result), true);
            return false;
        }

        // Track the placed IDs
        string? orderId = ReadProperty<string?>(result, "OrderId");
        // The group id is always recorded, and the order id only when the result exposes one.
        // Either lets the stop be recognised later if its comment or group id is not visible on
        // the order.
        var ids = activeEmergencyStopOrders.GetOrAdd(key, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
        ids.TryAdd(groupId, 0);
        if (!string.IsNullOrEmpty(orderId))
        {
            ids.TryAdd(orderId, 0);
        }

        // Immediate cancel if racing
        if (lastEmergencyCancelTicks.TryGetValue(key, out long cancelTicks))
        {
            if (cancelTicks >= placeTicks)
            {
                Audit("EMERGENCY_SL_RACE_CANCEL account=" + profile.AccountID + " symbol=" + symbol.Name + " groupId=" + groupId);
                CancelEmergencyStopLoss(account, symbol);
            }
        }

        return true;
    }

    /// <summary>
    /// The cancel time is stamped first so that a concurrent PlaceEmergencyStopLoss sees it. Then
    /// every working order for the account and symbol that is identified as an emergency stop gets
    /// cancelled.
    /// </summary>
    private void CancelEmergencyStopLoss(Account? account, Symbol? symbol)
    {
        if (account is null || symbol is null) return;

        string key = EmergencySlKey(account, symbol);
        lastEmergencyCancelTicks[key] = DateTime.UtcNow.Ticks;

        activeEmergencyStopOrders.TryGetValue(key, out var activeIds);

        // Iterates a copy of the order list, because cancelling can change the live collection.
        foreach (Order order in Core.Instance.Orders.ToArray())
        {
            if (SameAccount(GetAccount(order), account) && SameSymbol(GetSymbol(order), symbol) && IsWorkingOrder(order))
            {
                string orderId = GetId(order);
                string groupId = ReadProperty<string?>(order, "GroupId") ?? string.Empty;
                string comment = ReadProperty<string?>(order, "Comment") ?? ReadProperty<object?>(order, "Comment")?.ToString() ?? string.Empty;
                bool isEmergency = false;

                if (!string.IsNullOrEmpty(groupId) && groupId.StartsWith("QTB-EMERGENCY-SL", StringComparison.OrdinalIgnoreCase))
                {
                    isEmergency = true;
                }
                else
                {
                    if (activeIds != null)
                    {
                        if ((!string.IsNullOrEmpty(orderId) && activeIds.ContainsKey(orderId)) ||
                            (!string.IsNullOrEmpty(groupId) && activeIds.ContainsKey(groupId)))
                        {
                            isEmergency = true;
                        }
                    }
                    if (!isEmergency && comment.Contains("EMERGENCY_SL"))
                    {
                        isEmergency = true;
                    }
                }

                if (isEmergency)
                {
                    // Each cancel is wrapped on its own, so an exception on one order is audited
                    // and the loop still reaches the rest.
                    try
                    {
                        TradingOperationResult result = Core.Instance.CancelOrder(order);
                        Audit("EMERGENCY_SL_CANCEL account=" + account.Id + " symbol=" + symbol.Name + " orderId=" + orderId + " groupId=" + groupId + " result=" + ResultText(result));
                    }
                    catch (Exception ex)
                    {
                        Audit("EMERGENCY_SL_CANCEL_ERROR account=" + account.Id + " symbol=" + symbol.Name + " orderId=" + orderId + " error=" + ex.Message);
                    }
                }
            }
        }

        // Clear orders tracking
        if (activeIds != null)
        {
            // The recorded ids are cleared, but the dictionary entry stays under the key for the
            // next placement to reuse.
            activeIds.Clear();
        }

        // Reset in-flight and debounce state
        EmergencySlInFlight.TryRemove(key, out _);
        EmergencySlFirstSeen.TryRemove(key, out _);
    }

    /// <summary>
    /// Builds the key shared by all emergency-stop state: account id, account name and symbol name
    /// joined by '|'. For example, id "A1", name "Sim" and symbol "ES" give "A1|Sim|ES".
    /// </summary>
    private static string EmergencySlKey(Account account, Symbol symbol)
    {
        return (account == null ? string.Empty : account.Id + "|" + account.Name) + "|" + (symbol == null ? string.Empty : symbol.Name);
    }

    /// <summary>
    /// Handles a new leader order. Removing the handler before adding it keeps repeated add events
    /// from subscribing twice.
    /// </summary>
    private void OnQuantowerOrderAdded(Order order)
    {
        if (!IsQuantowerLeaderOrder(order)) return;

        try
        {
            order.Updated -= OnQuantowerOrderUpdated;
            order.Updated += OnQuantowerOrderUpdated;

            QuantowerLeaderOrderSnapshot snapshot = QuantowerLeaderOrderSnapshot.FromOrder(order);
            QuantowerLeaderOrderSnapshot previous;
            // The previous snapshot is taken before it is overwritten, so a repeated add can be
            // compared against what was last seen.
            quantowerLeaderSnapshots.TryGetValue(snapshot.OrderID, out previous);
            quantowerLeaderSnapshots[snapshot.OrderID] = snapshot;

            // TryAdd succeeds only on the first add for an order id, and that first add is the
            // only one published as SUBMIT.
            if (!submittedQuantowerLeaderOrders.TryAdd(snapshot.OrderID, 0))
            {
                // A repeated add with changed properties is treated as a
                // modification so followers stay in sync.
                if (previous != null && !previous.IsEquivalentTo(snapshot))
                {
                    Audit("Q_LEADER_DUPLICATE_ADD_AS_MODIFY leaderOrder=" + snapshot.OrderID);
                    PublishQuantowerLeaderMessage(BuildQuantowerLeaderMessage(OrderAction.MODIFY, order, snapshot));
                }
                else
                {
                    Audit("Q_LEADER_DUPLICATE_ADD_IGNORED leaderOrder=" + snapshot.OrderID);
                }
                return;
            }

            PublishQuantowerLeaderMessage(BuildQuantowerLeaderMessage(OrderAction.SUBMIT, order, snapshot));
        }
        catch (Exception ex)
        {
            Audit("Q_LEADER_ORDER_ADDED_ERROR order=" + GetId(order) + " error=" + ex.Message);
            RaiseAlert(BridgeAlertSeverity.Critical, "Q_LEADER_ORDER_ADDED_ERROR", quantowerLeaderAccount, SafeSymbolName(GetSymbol(order)), ex.Message, false);
        }
    }

    /// <summary>
    /// Logs a latency record on every update of a leader order, but publishes MODIFY only for
    /// orders already submitted whose snapshot actually changed.
    /// </summary>
    private void OnQuantowerOrderUpdated(IOrder order)
    {
        if (!IsQuantowerLeaderOrder(order)) return;

        try
        {
            QuantowerLeaderOrderSnapshot current = QuantowerLeaderOrderSnapshot.FromOrder(order);
            double currentQty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
            // The quantity is taken from TotalQuantity, then Quantity, then the snapshot, using
            // the first value above zero.
            if (currentQty <= 0) currentQty = SafeNumber(ReadProperty<double>(order, "Quantity"));
            if (currentQty <= 0) currentQty = current.Quantity;
            double currentPrice = ReadQuantowerLeaderDisplayPrice(order, current);
            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = GetId(order),
                ParentLeaderOrderId = GetId(order),
                AccountID = GetAccount(order)?.Name ?? string.Empty,
                Instrument = SafeSymbolName(GetSymbol(order)),
                Platform = "Quantower",
                State = ReadProperty<object?>(order, "Status")?.ToString() ?? string.Empty,
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Quantity = currentQty,
                Price = currentPrice,
                Multiplier = 1.0
            });

            QuantowerLeaderOrderSnapshot previous;
            quantowerLeaderSnapshots.TryGetValue(current.OrderID, out previous);
            quantowerLeaderSnapshots[current.OrderID] = current;

            if (!submittedQuantowerLeaderOrders.ContainsKey(current.OrderID)) return;
            // With no earlier snapshot the update only records the current state, since there is
            // nothing to compare against.
            if (previous == null || previous.IsEquivalentTo(current)) return;

            PublishQuantowerLeaderMessage(BuildQuantowerLeaderMessage(OrderAction.MODIFY, order, current));
        }
        catch (Exception ex)
        {
            Audit("Q_LEADER_ORDER_UPDATED_ERROR order=" + GetId(order) + " error=" + ex.Message);
            RaiseAlert(BridgeAlertSeverity.Warning, "Q_LEADER_ORDER_UPDATED_ERROR", quantowerLeaderAccount, SafeSymbolName(GetSymbol(order)), ex.Message, false);
        }
    }

    /// <summary>
    /// Drops the order's tracking state and publishes CANCEL unless the removal was a fill.
    /// </summary>
    private void OnQuantowerOrderRemoved(Order order)
    {
        if (!IsQuantowerLeaderOrder(order)) return;

        try
        {
            order.Updated -= OnQuantowerOrderUpdated;
            string orderId = GetId(order);
            QuantowerLeaderOrderSnapshot previous;
            quantowerLeaderSnapshots.TryRemove(orderId, out previous);
            submittedQuantowerLeaderOrders.TryRemove(orderId, out _);
            // When no snapshot was stored, one is built from the order as it is now so the CANCEL
            // message still has details.
            QuantowerLeaderOrderSnapshot snapshot = previous ?? QuantowerLeaderOrderSnapshot.FromOrder(order);

            // OrderRemoved fires for fills as well as cancels. A filled order
            // must not fan out as a cancel to the followers.
            if (IsFilledOrder(order))
            {
                Audit("Q_LEADER_CANCEL_SUPPRESS_FILLED leaderOrder=" + orderId
                    + " symbol=" + SafeSymbolName(GetSymbol(order))
                    + " status=" + OrderStatusText(order));
                return;
            }

            double qty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
            if (qty <= 0) qty = SafeNumber(ReadProperty<double>(order, "Quantity"));
            if (qty <= 0) qty = snapshot.Quantity;
            double price = ReadQuantowerLeaderDisplayPrice(order, snapshot);
            // Every removal that is not a fill is logged with state "Cancelled", including
            // rejected and expired orders.
            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = orderId,
                ParentLeaderOrderId = orderId,
                AccountID = GetAccount(order)?.Name ?? string.Empty,
                Instrument = SafeSymbolName(GetSymbol(order)),
                Platform = "Quantower",
                State = "Cancelled",
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Quantity = qty,
                Price = price,
                Multiplier = 1.0
            });

            PublishQuantowerLeaderMessage(BuildQuantowerLeaderMessage(OrderAction.CANCEL, order, snapshot));
        }
        catch (Exception ex)
        {
            Audit("Q_LEADER_ORDER_REMOVED_ERROR order=" + GetId(order) + " error=" + ex.Message);
            RaiseAlert(BridgeAlertSeverity.Warning, "Q_LEADER_ORDER_REMOVED_ERROR", quantowerLeaderAccount, SafeSymbolName(GetSymbol(order)), ex.Message, false);
        }
    }

    /// <summary>
    /// Subscribes to updates on the leader position and publishes its current state. An exception
    /// is audited and the event is dropped.
    /// </summary>
    private void OnQuantowerPositionAdded(Position position)
    {
        if (!IsQuantowerLeaderPosition(position)) return;
        try
        {
            position.Updated -= OnQuantowerPositionUpdated;
            position.Updated += OnQuantowerPositionUpdated;
            PublishQuantowerLeaderStateSync(position);
        }
        catch (Exception ex)
        {
            Audit("Q_LEADER_POSITION_ADDED_ERROR position=" + GetId(position) + " error=" + ex.Message);
        }
    }

    private void OnQuantowerPositionUpdated(Position position)
    {
        if (!IsQuantowerLeaderPosition(position)) return;
        PublishQuantowerLeaderStateSync(position);
    }

    private void OnQuantowerPositionRemoved(Position position)
    {
        if (!IsQuantowerLeaderPosition(position)) return;
        try
        {
            position.Updated -= OnQuantowerPositionUpdated;
            PublishQuantowerLeaderStateSync(position);
        }
        catch (Exception ex)
        {
            Audit("Q_LEADER_POSITION_REMOVED_ERROR position=" + GetId(position) + " error=" + ex.Message);
        }
    }

    /// <summary>
    /// The delta check runs first, so any synthetic market entry is published before the STATE_SYNC
    /// that carries the same net. A flat net yields side BUY with quantity 0.
    /// </summary>
    private void PublishQuantowerLeaderStateSync(Position position)
    {
        Symbol? symbol = GetSymbol(position);
        double net = symbol == null ? 0 : GetQuantowerLeaderNetPosition(symbol);
        PublishQuantowerLeaderPositionDeltaIfNeeded(position, symbol, net);
        TradeMessage message = new TradeMessage
        {
            MessageID = Guid.NewGuid().ToString("N"),
            Action = OrderAction.STATE_SYNC,
            LeaderOrderID = "QPOS-" + GetId(position),
            Instrument = SafeSymbolName(symbol),
            Side = net >= 0 ? "BUY" : "SELL",
            Quantity = Math.Abs(net),
            OrderType = TargetOrderType.MARKET,
            PositionSizeSync = net,
            TimestampTicks = DateTime.UtcNow.Ticks
        };
        PublishQuantowerLeaderMessage(message);
    }

    /// <summary>
    /// Turns a change in the leader's net position into a synthetic market order for followers,
    /// minus the part already covered by copied leader entry orders.
    /// </summary>
    private void PublishQuantowerLeaderPositionDeltaIfNeeded(Position position, Symbol? symbol, double net)
    {
        if (symbol == null) return;
        string instrumentKey = SafeSymbolName(symbol);
        if (string.IsNullOrWhiteSpace(instrumentKey)) return;

        TradeMessage? synthetic = null;
        // The lock keeps the read, compare and write of the copied net atomic across concurrent
        // position events.
        lock (quantowerLeaderPositionCopyLock)
        {
            // Detached instruments only record the current net; they emit no
            // delta messages to the followers.
            if (IsQuantowerLeaderInstrumentDetached(instrumentKey))
            {
                quantowerLeaderCopiedNetByInstrument[instrumentKey] = net;
                return;
            }

            double copied;
            quantowerLeaderCopiedNetByInstrument.TryGetValue(instrumentKey, out copied);
            // Example: copied 1 and net 3 give delta 2. If entry coverage accounts for 1, a
            // synthetic BUY 1 follows; if it accounts for 2, nothing is sent.
            double delta = net - copied;
            // Use 1e-7 tolerance to suppress IEEE 754 sub-tick float artifacts
            // (e.g. 0.30000000000000004 instead of exactly 0.3).
            if (Math.Abs(delta) < 1e-7) return;

            // A return to flat resets the copied net and the coverage without a market message.
            // The STATE_SYNC published afterwards carries the zero net.
            if (Math.Abs(net) < 1e-7)
            {
                quantowerLeaderCopiedNetByInstrument[instrumentKey] = 0;
                ClearQuantowerLeaderEntryCoverage(instrumentKey);
                return;
            }

            double covered = ConsumeQuantowerLeaderEntryCoverage(instrumentKey, delta);
            double syntheticDelta = delta - covered;
            // The copied net is updated before publishing, so the same change is not sent twice by
            // a later event.
            quantowerLeaderCopiedNetByInstrument[instrumentKey] = net;
            if (Math.Abs(covered) > 1e-7)
            {
                Audit("Q_LEADER_POSITION_DELTA_COVERED instrument=" + instrumentKey
                    + " delta=" + delta.ToString("0.########", CultureInfo.InvariantCulture)
                    + " covered=" + covered.ToString("0.########", CultureInfo.InvariantCulture)
                    + " net=" + net.ToString("0.########", CultureInfo.InvariantCulture));
            }
            if (Math.Abs(syntheticDelta) < 1e-7) return;

            synthetic = new TradeMessage
            {
                MessageID = Guid.NewGuid().ToString("N"),
                Action = OrderAction.SUBMIT,
                LeaderOrderID = "QPOSMKT-" + GetId(position) + "-" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture),
                Instrument = instrumentKey,
                Side = syntheticDelta > 0 ? "BUY" : "SELL",
                Quantity = Math.Abs(syntheticDelta),
                OrderType = TargetOrderType.MARKET,
                LimitPrice = 0,
                StopPrice = 0,
                ParentLeaderOrderID = string.Empty,
                PositionSizeSync = net,
                TimestampTicks = DateTime.UtcNow.Ticks
            };
        }
        // Reaching this point means the message was built inside the lock. Audit and publish
        // happen after the lock is released.
        Audit("Q_LEADER_SYNTH_MARKET_ENTRY leaderOrder=" + synthetic.LeaderOrderID
            + " instrument=" + synthetic.Instrument
            + " side=" + synthetic.Side
            + " qty=" + synthetic.Quantity.ToString("0.########", CultureInfo.InvariantCulture)
            + " net=" + synthetic.PositionSizeSync.ToString("0.########", CultureInfo.InvariantCulture));
        PublishQuantowerLeaderMessage(synthetic);
    }
}
