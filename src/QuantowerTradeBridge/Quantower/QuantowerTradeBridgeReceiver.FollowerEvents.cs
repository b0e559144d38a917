/*
 * Handles trades and order events for follower accounts. Historical trades become execution
 * records tagged with a signal id, and per account-and-symbol entry state is kept in journal
 * dictionaries. Follower position changes are timestamped so other code can ask whether a position
 * moved recently. Daily trades are counted against risk profiles. Order added, removed and updated
 * events keep emergency stop-loss slots current, record the last known signal id and emit latency
 * records. OrderIdMap is the shared link between them: its keys are used as signal ids, its values
 * are matched against follower order ids, and a key's first '|' field is read as the leader order
 * id.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Returns true only when the trade is newly written to the execution log. It returns false for
    /// a null trade or symbol, a non-follower account, a blank trade id, or an execution id already
    /// seen. The signal id is resolved through four fallbacks in order, and the first non-empty
    /// result wins.
    /// </summary>
    private bool ProcessHistoricalTrade(Trade trade, Account? account, Symbol? symbol)
    {
        if (trade == null || symbol == null) return false;

        var tradeAccount = GetAccount(trade);
        if (tradeAccount == null || !IsFollowerAccount(tradeAccount)) return false;

        var tradeId = GetId(trade);
        if (string.IsNullOrWhiteSpace(tradeId)) return false;

        // The prefixed trade id is both the logged ExecutionId and the dedupe key, so replaying
        // the same history logs each trade once.
        var executionId = "QTB_QT_" + tradeId;

        // Check and add happen under one lock so that two concurrent calls for the same trade
        // cannot both pass the Contains test.
        lock (loggedTradeIdsLock)
        {
            if (loggedTradeIds.Contains(executionId)) return false;
            loggedTradeIds.Add(executionId);
        }

        var accountId = tradeAccount.Name ?? "Unknown";
        var instrument = symbol.Name ?? "Unknown";
        var signalId = string.Empty;

        // 1. Exact OrderId Match
        var tradeOrderId = ReadProperty<string>(trade, "OrderId");
        if (!string.IsNullOrWhiteSpace(tradeOrderId))
        {
            // Reverse lookup that scans every map entry comparing values to the trade's order id.
            // When nothing matches, the default pair has a null Key, so signalId stays empty.
            var exactMatch = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, tradeOrderId, StringComparison.OrdinalIgnoreCase));
            if (exactMatch.Key != null) signalId = exactMatch.Key;

            // 2. Fallback to Order Comment lookup
            if (string.IsNullOrEmpty(signalId))
            {
                // Searches the live order list for an order with the same account, symbol and id,
                // to read the bridge tag from its comment.
                var order = Core.Instance.Orders.FirstOrDefault(o =>
                    SameAccount(GetAccount(o), tradeAccount) &&
                    SameSymbol(GetSymbol(o), symbol) &&
                    string.Equals(GetId(o), tradeOrderId, StringComparison.OrdinalIgnoreCase));

                if (order != null)
                {
                    var comment = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
                    // Only comments starting with MapSource plus '|' carry a signal id. Everything
                    // after that separator is taken whole, including any further '|' fields.
                    if (comment.StartsWith(MapSource + "|", StringComparison.OrdinalIgnoreCase))
                    {
                        signalId = comment.Substring(MapSource.Length + 1);
                    }
                }
            }
        }

        // 3. Fallback to substring matching in OrderIdMap
        if (string.IsNullOrEmpty(signalId))
        {
            // Weaker match: the first key that ends with '|' plus the symbol name and contains the
            // account Id anywhere. With several keys for the same account and symbol, the one
            // picked depends on the map's enumeration order.
            var matchedKvp = OrderIdMap.FirstOrDefault(kvp => kvp.Key.EndsWith("|" + symbol.Name, StringComparison.OrdinalIgnoreCase) && kvp.Key.Contains(tradeAccount.Id));
            if (matchedKvp.Key != null) signalId = matchedKvp.Key;
        }

        // 4. Fallback to account-symbol journal state
        if (string.IsNullOrEmpty(signalId))
        {
            var journalKey = FollowerPositionJournalKey(tradeAccount, symbol);
            // On a miss, TryGetValue sets signalId to null. The later IsNullOrEmpty checks treat
            // null the same as empty.
            positionEntrySignalIds.TryGetValue(journalKey, out signalId);
        }

        var quantity = SafeNumber(ReadProperty<double>(trade, "Quantity"));
        var price = SafeNumber(ReadProperty<double>(trade, "Price"));
        var feeObj = ReadProperty<object>(trade, "Fee");
        // Fee and GrossPnl are read as objects and their value is pulled by ReadPnlItemValue. A
        // missing property yields 0.
        var commission = feeObj != null ? ReadPnlItemValue(feeObj) : 0;
        var grossPnlObj = ReadProperty<object>(trade, "GrossPnl");
        var realizedPnl = grossPnlObj != null ? ReadPnlItemValue(grossPnlObj) : 0;
        var tradeTime = ReadProperty<DateTime>(trade, "DateTime");
        // A default DateTime is treated as missing, and the current UTC time is used instead.
        // Ticks are always stored as UTC.
        var timestampTicks = tradeTime != default ? tradeTime.ToUniversalTime().Ticks : DateTime.UtcNow.Ticks;

        var side = ReadProperty<object>(trade, "Side")?.ToString() ?? string.Empty;
        // Side derivation: a Closing impact reverses the saved entry side (entry Sell gives Buy),
        // any other impact repeats it, and with no saved side the fill is called Buy.
        if (string.IsNullOrWhiteSpace(side))
        {
            // Derive the side from the saved entry side and the position impact type
            var impactType = ReadProperty<object>(trade, "PositionImpactType")?.ToString() ?? string.Empty;
            var journalKey = FollowerPositionJournalKey(tradeAccount, symbol);
            if (positionEntrySides.TryGetValue(journalKey, out var entrySide) && !string.IsNullOrWhiteSpace(entrySide))
            {
                if (impactType.IndexOf("Closing", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    side = entrySide.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? "Sell" : "Buy";
                }
                else
                {
                    side = entrySide;
                }
            }
            else
            {
                side = "Buy"; // Final fallback
            }
        }

        var entryKey = FollowerPositionJournalKey(tradeAccount, symbol);
        // entryTicks stays 0 when no opening fill has been journaled for this account and symbol.
        positionEntryTimes.TryGetValue(entryKey, out var entryTicks);

        var impactTypeTrade = ReadProperty<object>(trade, "PositionImpactType")?.ToString() ?? string.Empty;
        // Opening is detected by a case-insensitive substring match on the impact type's text, not
        // by enum comparison.
        bool isOpeningFill = impactTypeTrade.IndexOf("Opening", StringComparison.OrdinalIgnoreCase) >= 0;

        // Fallback: a zero-PnL fill with a known signal counts as an opening fill
        // when it matches the saved entry side or no entry side is saved.
        if (!isOpeningFill && !string.IsNullOrEmpty(signalId) && Math.Abs(realizedPnl) < 0.0000001)
        {
            // The 1e-7 tolerance treats near-zero PnL as zero. A fill on the opposite side of the
            // saved entry side stays non-opening.
            if (positionEntrySides.TryGetValue(entryKey, out var savedEntrySide) && !string.IsNullOrWhiteSpace(savedEntrySide))
            {
                if (side.Equals(savedEntrySide, StringComparison.OrdinalIgnoreCase))
                {
                    isOpeningFill = true;
                }
            }
            else
            {
                isOpeningFill = true;
            }
        }

        // Entry state is only written for opening fills.
        if (isOpeningFill)
        {
            // Every opening fill overwrites the journal, so the latest opening fill's time, side
            // and price win. A scale-in replaces the entry price rather than averaging it.
            positionEntryTimes[entryKey] = timestampTicks;
            positionEntrySides[entryKey] = side;
            if (price > 0)
            {
                // A non-positive price leaves the previous entry price in place, so manual PnL
                // below still has a reference.
                positionEntryPrices[entryKey] = price;
            }
            if (!string.IsNullOrEmpty(signalId))
            {
                positionEntrySignalIds[entryKey] = signalId;
            }
        }

        var connectionId = ReadProperty<string>(tradeAccount, "ConnectionId") ?? string.Empty;
        // For connection ids containing either name, a zero reported PnL is kept as is and not
        // recomputed below.
        bool isRithmicOrDxFeed = connectionId.IndexOf("Rithmic", StringComparison.OrdinalIgnoreCase) >= 0 || connectionId.IndexOf("dxFeed", StringComparison.OrdinalIgnoreCase) >= 0;

        // Manual PnL is computed only for closing fills whose reported PnL is exactly zero, that
        // have a price, and only when an entry price was journaled.
        if (realizedPnl == 0 && !isOpeningFill && price > 0 && !isRithmicOrDxFeed)
        {
            if (positionEntryPrices.TryGetValue(entryKey, out var fallbackEntryPrice) && fallbackEntryPrice > 0)
            {
                // Point value falls back in order: PointValue, then TickValue divided by TickSize
                // (0.25 when the symbol reports none), then KnownFuturesPointValue by name. For
                // example, tick value 12.5 and tick size 0.25 give 50.
                var fallbackPV = SafeNumber(ReadProperty<double>(symbol, "PointValue"));
                if (fallbackPV <= 0)
                {
                    var tickVal = SafeNumber(ReadProperty<double>(symbol, "TickValue"));
                    var tickSz = symbol.TickSize > 0 ? symbol.TickSize : 0.25;
                    if (tickVal > 0 && tickSz > 0)
                    {
                        fallbackPV = tickVal / tickSz;
                    }
                }
                if (fallbackPV <= 0)
                {
                    fallbackPV = KnownFuturesPointValue(SafeSymbolName(symbol));
                }

                if (fallbackPV > 0 && !double.IsNaN(fallbackPV) && !double.IsInfinity(fallbackPV))
                {
                    positionEntrySides.TryGetValue(entryKey, out var savedEntrySide);

                    // Any saved side other than Buy is treated as short. Example:
                    // entry 100, exit 102, qty 2, pv 50 gives +200 if long, -200 if short.
                    double directionMultiplier = savedEntrySide.Equals("Buy", StringComparison.OrdinalIgnoreCase) ? 1.0 : -1.0;
                    // Quantity is taken as absolute, so the sign comes only from the saved entry
                    // side. The fill's own side plays no part here.
                    realizedPnl = (price - fallbackEntryPrice) * directionMultiplier * Math.Abs(quantity) * fallbackPV;

                    // Numbers use invariant culture with up to eight decimals and no trailing
                    // zeros, so audit lines parse the same on any locale.
                    Audit($"TRADE_HISTORY_PNL_MANUAL account={accountId} symbol={instrument} entryPrice={fallbackEntryPrice.ToString("0.########", CultureInfo.InvariantCulture)} exitPrice={price.ToString("0.########", CultureInfo.InvariantCulture)} qty={quantity.ToString("0.########", CultureInfo.InvariantCulture)} pv={fallbackPV.ToString("0.########", CultureInfo.InvariantCulture)} pnl={realizedPnl.ToString("0.########", CultureInfo.InvariantCulture)}");
                }
            }
        }

        var orderTypeId = ReadProperty<string>(trade, "OrderTypeId") ?? string.Empty;
        // Keeps the last dotted segment and strips a trailing OrderType. For example,
        // "A.LimitOrderType" becomes "LimitOrderType" and then "Limit".
        var orderType = string.IsNullOrWhiteSpace(orderTypeId) ? string.Empty : orderTypeId.Contains('.') ? orderTypeId.Split('.').Last() : orderTypeId;
        if (orderType.EndsWith("OrderType", StringComparison.OrdinalIgnoreCase)) orderType = orderType.Substring(0, orderType.Length - "OrderType".Length);
        // An opening fill with no order type is labelled Entry. A closing fill with none stays
        // empty.
        if (string.IsNullOrWhiteSpace(orderType) && isOpeningFill) orderType = "Entry";

        // EntryTimestampUtcTicks carries the journaled entry time, or 0 if none. SignalId may be
        // empty or null when no fallback matched.
        ExecutionLogger.LogExecution(new TradeExecution
        {
            ExecutionId = executionId,
            SignalId = signalId,
            Platform = "Quantower",
            AccountID = accountId,
            Instrument = instrument,
            OrderType = orderType,
            Side = side,
            Quantity = quantity,
            Price = price,
            Commission = commission,
            RealizedPnl = realizedPnl,
            TimestampUtcTicks = timestampTicks,
            EntryTimestampUtcTicks = entryTicks
        });

        // Also write the logged trade to the audit trail
        Audit($"TRADE_HISTORY_LOGGED account={accountId} symbol={instrument} side={side} qty={quantity.ToString("0.########", CultureInfo.InvariantCulture)} price={price.ToString("0.########", CultureInfo.InvariantCulture)} commission={commission.ToString("0.########", CultureInfo.InvariantCulture)} pnl={realizedPnl.ToString("0.########", CultureInfo.InvariantCulture)} execId={executionId} signal={signalId}");
        return true;
    }

    /// <summary>
    /// Shorthand for a change that is not a removal. The net position is re-read to decide whether
    /// to stamp.
    /// </summary>
    private void MarkFollowerPositionChanged(Account account, Symbol symbol)
    {
        MarkFollowerPositionChanged(account, symbol, false);
    }

    /// <summary>
    /// The key here is account Name and symbol Name, unlike the journal key, which also includes
    /// the account Id. A removal forces the remembered quantity to 0 and stamps unconditionally.
    /// Otherwise a stamp is made only when the quantity changed, could not be read (NaN), or
    /// reading threw.
    /// </summary>
    private void MarkFollowerPositionChanged(Account account, Symbol symbol, bool positionRemoved)
    {
        if (account == null || symbol == null) return;
        if (positionRemoved)
        {
            var removedKey = account.Name + "|" + symbol.Name;
            lastMarkedFollowerPositionQty[removedKey] = 0.0;
            recentFollowerPositionTicks[removedKey] = DateTime.UtcNow.Ticks;
            return;
        }

        var key = account.Name + "|" + symbol.Name;
        try
        {
            var qty = GetNetPosition(account, symbol);
            if (!double.IsNaN(qty))
            {
                // An unchanged quantity (within 1e-7) returns without restamping. Repeated events
                // for the same position therefore do not extend the recent window.
                if (lastMarkedFollowerPositionQty.TryGetValue(key, out var lastQty) && Math.Abs(lastQty - qty) < 0.0000001)
                {
                    return;
                }
                lastMarkedFollowerPositionQty[key] = qty;
            }
        }
        catch
        {
        }
        // Also reached after a swallowed GetNetPosition exception or a NaN quantity. In that case
        // the time is stamped but no quantity is remembered.
        recentFollowerPositionTicks[key] = DateTime.UtcNow.Ticks;
    }

    /// <summary>
    /// A position counts as recently changed for the larger of RecentFollowerPositionGraceMs and
    /// ReconcileGraceMs plus ReconcileQuietMs. For example, 500 against 1000+2000 gives a 3000 ms
    /// window. Expired entries are removed lazily on read.
    /// </summary>
    private bool IsFollowerPositionRecentlyChanged(string accountName, string symbolName)
    {
        if (string.IsNullOrWhiteSpace(accountName) || string.IsNullOrWhiteSpace(symbolName)) return false;
        var key = accountName + "|" + symbolName;
        if (!recentFollowerPositionTicks.TryGetValue(key, out var ticks)) return false;
        var ageMs = (DateTime.UtcNow.Ticks - ticks) / (double)TimeSpan.TicksPerMillisecond;
        if (ageMs <= Math.Max(RecentFollowerPositionGraceMs, ReconcileGraceMs + ReconcileQuietMs)) return true;
        recentFollowerPositionTicks.TryRemove(key, out _);
        return false;
    }

    /// <summary>
    /// The profile matches on either the account Id or the account Name. ResetRiskStateIfNeeded
    /// runs before the lock, so any reset it performs happens before the increment. The increment
    /// and the audit share the lock, so the logged count is the value just produced.
    /// </summary>
    private void CountDailyTrade(Account? account, Symbol? symbol)
    {
        if (account == null) return;
        var profile = GetProfilesSnapshot().FirstOrDefault(p => account.Id.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase) || account.Name.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase));
        if (profile == null) return;
        var state = GetRiskState(profile, account);
        ResetRiskStateIfNeeded(state, account, profile);
        lock (state.Sync)
        {
            state.DailyTradesCount++;
            Audit("RISK_TRADE_COUNTED account=" + profile.AccountID + " symbol=" + (symbol == null ? string.Empty : symbol.Name) + " count=" + state.DailyTradesCount);
        }
    }

    /// <summary>
    /// Produces "Id|Name|Symbol". A null account or symbol contributes an empty part; for example,
    /// a null symbol gives "Id|Name|".
    /// </summary>
    private static string FollowerPositionJournalKey(Account? account, Symbol? symbol)
    {
        return (account == null ? string.Empty : account.Id + "|" + account.Name) + "|" + (symbol == null ? string.Empty : symbol.Name);
    }

    /// <summary>
    /// Attaches the update handler to follower orders. It registers emergency stop-loss orders in
    /// their slot set and records the order's signal id for the account-and-symbol journal key. All
    /// exceptions after subscription are swallowed.
    /// </summary>
    private void OnFollowerOrderAdded(Order order)
    {
        if (order == null)
        {
            return;
        }

        var account = GetAccount(order);
        if (!IsFollowerAccount(account))
        {
            return;
        }

        // Removing before adding keeps exactly one subscription if the same order is reported as
        // added more than once.
        order.Updated -= OnFollowerOrderUpdated;
        order.Updated += OnFollowerOrderUpdated;

        try
        {
            var symbol = GetSymbol(order);
            if (symbol != null)
            {
                if (IsEmergencyStopLossOrder(order, account, symbol))
                {
                    var key = EmergencySlKey(account, symbol);
                    var orderId = GetId(order);
                    var groupId = ReadProperty<string>(order, "GroupId") ?? string.Empty;
                    // Both the order id and the group id go into one case-insensitive slot set, so
                    // a later removal by either value finds it.
                    var slots = activeEmergencyStopOrders.GetOrAdd(key, _ => new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase));
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        slots.TryAdd(orderId, 0);
                    }
                    if (!string.IsNullOrEmpty(groupId))
                    {
                        slots.TryAdd(groupId, 0);
                    }

                    // Close-the-race: if the position is already flat, tracked by the leader, or otherwise
                    // protected by the time Quantower calls us back, cancel immediately instead of waiting
                    // for the next poller tick or timeout.
                    var currentQty = GetNetPosition(account, symbol);
                    // Cancels when the net position is flat, when the leader is tracking the
                    // position, when a working stop loss already exists, or when bridge protection
                    // is pending under either the account name or the account Id.
                    if (Math.Abs(currentQty) < 0.0000001 || !IsPositionUntrackedByLeader(symbol, currentQty) || HasWorkingStopLossOrder(account, symbol) || HasPendingBridgeProtection(account.Name, symbol) || HasPendingBridgeProtection(account.Id, symbol))
                    {
                        Audit($"EMERGENCY_SL_CANCEL_ON_ADD account={account.Id} symbol={symbol.Name} orderId={orderId} groupId={groupId}");
                        CancelEmergencyStopLoss(account, symbol);
                    }
                }

                var journalKey = FollowerPositionJournalKey(account, symbol);
                var comment = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
                string signalId = string.Empty;
                // This StartsWith uses the default culture-sensitive, case-sensitive comparison,
                // unlike the ordinal ignore-case test in ProcessHistoricalTrade.
                if (comment.StartsWith(MapSource + "|"))
                {
                    signalId = comment.Substring(MapSource.Length + 1);
                }
                else
                {
                    var orderId = GetId(order);
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                        if (matchedKvp.Key != null)
                        {
                            signalId = matchedKvp.Key;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(signalId))
                {
                    // Only a non-empty id is stored, so an untagged order leaves the previous
                    // signal id for this position in place.
                    lastFollowerSignalId[journalKey] = signalId;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Unsubscribes the update handler, releases emergency stop-loss slots, and for bridge-linked
    /// orders records the final status and a latency record.
    /// </summary>
    private void OnFollowerOrderRemoved(Order order)
    {
        if (order == null)
        {
            return;
        }

        var account = GetAccount(order);
        if (!IsFollowerAccount(account))
        {
            return;
        }

        order.Updated -= OnFollowerOrderUpdated;

        try
        {
            var symbol = GetSymbol(order);
            if (symbol != null && IsEmergencyStopLossOrder(order, account, symbol))
            {
                var key = EmergencySlKey(account, symbol);
                // Both the order id and the group id are removed. The per-key slot set itself
                // remains, possibly empty.
                if (activeEmergencyStopOrders.TryGetValue(key, out var slots))
                {
                    var orderId = GetId(order);
                    var groupId = ReadProperty<string>(order, "GroupId") ?? string.Empty;
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        slots.TryRemove(orderId, out _);
                    }
                    if (!string.IsNullOrEmpty(groupId))
                    {
                        slots.TryRemove(groupId, out _);
                    }
                }
            }

            var comment = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
            string leaderOrderId = string.Empty;

            if (comment.StartsWith(MapSource + "|"))
            {
                // From a tagged comment, the leader order id is the second '|' field. From a map
                // key (below), it is the first field.
                var commentParts = comment.Split('|');
                if (commentParts.Length > 1)
                {
                    leaderOrderId = commentParts[1];
                }
            }
            else
            {
                var orderId = GetId(order);
                if (!string.IsNullOrEmpty(orderId))
                {
                    var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                    if (matchedKvp.Key != null)
                    {
                        var parts = matchedKvp.Key.Split('|');
                        if (parts.Length > 0) leaderOrderId = parts[0];
                    }
                }
            }

            if (!string.IsNullOrEmpty(leaderOrderId))
            {
                var status = ReadProperty<object>(order, "Status")?.ToString() ?? string.Empty;

                // TotalQuantity is preferred. Quantity is used when that is zero or negative, and
                // the same applies to Price with AveragePrice.
                var qty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
                if (qty <= 0)
                {
                    qty = SafeNumber(ReadProperty<double>(order, "Quantity"));
                }

                var price = SafeNumber(ReadProperty<double>(order, "Price"));
                if (price <= 0)
                {
                    price = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
                }

                var mult = 1.0;
                // Here the profile matches only on account Name. The multiplier defaults to 1.0
                // when no profile matches.
                var profile = GetProfilesSnapshot().FirstOrDefault(p => p.AccountID.Equals(account.Name, StringComparison.OrdinalIgnoreCase));
                if (profile != null)
                {
                    mult = profile.Multiplier;
                }

                // A blank status, or any status other than Filled, Cancelled or Rejected, is
                // recorded as Cancelled for a removed order.
                if (string.IsNullOrWhiteSpace(status) ||
                    (!status.Equals("Filled", StringComparison.OrdinalIgnoreCase) &&
                     !status.Equals("Cancelled", StringComparison.OrdinalIgnoreCase) &&
                     !status.Equals("Rejected", StringComparison.OrdinalIgnoreCase)))
                {
                    status = "Cancelled";
                }

                var orderIdKey = GetId(order);
                if (!string.IsNullOrEmpty(orderIdKey))
                {
                    // A rejected order also loses its map link and expected state, so later
                    // lookups by this order id no longer resolve a signal.
                    RemovedOrderStatuses[orderIdKey] = status;
                    if (status.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
                    {
                        var match = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderIdKey, StringComparison.OrdinalIgnoreCase));
                        if (!string.IsNullOrEmpty(match.Key))
                        {
                            OrderIdMap.TryRemove(match.Key, out _);
                            ExpectedOrderStates.TryRemove(match.Key, out _);
                        }
                    }
                }

                // LocalDispatchMs comes from GetLocalSubmitMs for this order id.
                ExecutionLogger.LogLatency(new OrderLatencyRecord
                {
                    OrderId = GetId(order),
                    ParentLeaderOrderId = leaderOrderId,
                    AccountID = account.Name,
                    Instrument = SafeSymbolName(GetSymbol(order)),
                    Platform = "Quantower",
                    State = status,
                    TimestampUtcTicks = DateTime.UtcNow.Ticks,
                    Quantity = qty,
                    Price = price,
                    Multiplier = mult,
                    LocalDispatchMs = GetLocalSubmitMs(GetId(order))
                });
            }
        }
        catch (Exception orderError)
        {
            // Errors are audited rather than rethrown, so a bad order does not break the removal
            // event.
            Audit("FOLLOWER_ORDER_REMOVED_ERROR error=" + orderError.Message);
        }
    }

    /// <summary>
    /// Refreshes the signal id for the position, logs a latency record for bridge-linked orders,
    /// clears map links on rejection and captures exit fills. There is no exception handling
    /// outside the signal-id block.
    /// </summary>
    private void OnFollowerOrderUpdated(IOrder? order)
    {
        if (order == null)
        {
            return;
        }

        var account = GetAccount(order);
        if (!IsFollowerAccount(account))
        {
            return;
        }

        var symbol = GetSymbol(order);
        if (symbol != null)
        {
            try
            {
                // Same correlation as on add: a tagged comment is used first, then a reverse
                // lookup of the order id in OrderIdMap.
                var journalKey = FollowerPositionJournalKey(account, symbol);
                var comment = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
                string signalId = string.Empty;
                if (comment.StartsWith(MapSource + "|"))
                {
                    signalId = comment.Substring(MapSource.Length + 1);
                }
                else
                {
                    var orderId = GetId(order);
                    if (!string.IsNullOrEmpty(orderId))
                    {
                        var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                        if (matchedKvp.Key != null)
                        {
                            signalId = matchedKvp.Key;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(signalId))
                {
                    lastFollowerSignalId[journalKey] = signalId;
                }
            }
            catch
            {
            }
        }

        // The leader order id is derived separately from the signal id: the second comment field,
        // or the first field of the matched map key.
        var commentString = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
        string leaderOrderId = string.Empty;

        if (commentString.StartsWith(MapSource + "|"))
        {
            var parts = commentString.Split('|');
            if (parts.Length > 1)
            {
                leaderOrderId = parts[1];
            }
        }
        else
        {
            var orderId = GetId(order);
            if (!string.IsNullOrEmpty(orderId))
            {
                var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                if (matchedKvp.Key != null)
                {
                    var parts = matchedKvp.Key.Split('|');
                    if (parts.Length > 0) leaderOrderId = parts[0];
                }
            }
        }

        var state = ReadProperty<object>(order, "Status")?.ToString() ?? string.Empty;

        // The latency record carries the raw status string, which is not normalized as it is on
        // removal.
        if (!string.IsNullOrEmpty(leaderOrderId))
        {
            var qty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
            if (qty <= 0)
            {
                qty = SafeNumber(ReadProperty<double>(order, "Quantity"));
            }

            var price = SafeNumber(ReadProperty<double>(order, "Price"));
            if (price <= 0)
            {
                price = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
            }

            var mult = 1.0;
            var profile = GetProfilesSnapshot().FirstOrDefault(p => p.AccountID.Equals(account.Name, StringComparison.OrdinalIgnoreCase));
            if (profile != null)
            {
                mult = profile.Multiplier;
            }

            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = GetId(order),
                ParentLeaderOrderId = leaderOrderId,
                AccountID = account.Name,
                Instrument = SafeSymbolName(GetSymbol(order)),
                Platform = "Quantower",
                State = state,
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Quantity = qty,
                Price = price,
                Multiplier = mult,
                LocalDispatchMs = GetLocalSubmitMs(GetId(order))
            });
        }

        if (state.Equals("Rejected", StringComparison.OrdinalIgnoreCase))
        {
            // The reason falls back through RejectReason, Text and Comment, then a fixed text.
            var reason = ReadProperty<string>(order, "RejectReason") ?? ReadProperty<string>(order, "Text") ?? ReadProperty<string>(order, "Comment") ?? "Broker rejected order";
            var orderId = GetId(order);
            Audit("FOLLOWER_ORDER_REJECTED account=" + (account?.Name ?? string.Empty) + " leaderOrder=" + leaderOrderId + " orderId=" + orderId + " reason=" + reason);
            
            // Clean up OrderIdMap so we don't leak memory and release the leader order ID link
            if (!string.IsNullOrEmpty(orderId))
            {
                var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                if (!string.IsNullOrEmpty(matchedKvp.Key))
                {
                    OrderIdMap.TryRemove(matchedKvp.Key, out _);
                    ExpectedOrderStates.TryRemove(matchedKvp.Key, out _);
                }
            }
        }
        
        // A fill is treated as an exit only when its side is opposite to the side in
        // followerPositionJournalStates. With no journal state, nothing beyond the signal id is
        // recorded.
        if (state.Equals("Filled", StringComparison.OrdinalIgnoreCase) && account != null && symbol != null)
        {
            string journalKey = FollowerPositionJournalKey(account, symbol);
            double filledPrice = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
            if (filledPrice <= 0)
            {
                filledPrice = SafeNumber(ReadProperty<double>(order, "Price"));
            }

            // A missing side defaults to Buy.
            string filledSide = ReadProperty<object>(order, "Side")?.ToString() ?? "Buy";

            // Correlate signal id
            var comment = ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
            string matchedSignalId = string.Empty;

            if (comment.StartsWith(MapSource + "|"))
            {
                matchedSignalId = comment.Substring(MapSource.Length + 1);
            }
            else
            {
                var orderId = GetId(order);
                if (!string.IsNullOrEmpty(orderId))
                {
                    var matchedKvp = OrderIdMap.FirstOrDefault(kvp => string.Equals(kvp.Value, orderId, StringComparison.OrdinalIgnoreCase));
                    if (matchedKvp.Key != null)
                    {
                        matchedSignalId = matchedKvp.Key;
                    }
                }
            }

            if (!string.IsNullOrEmpty(matchedSignalId))
            {
                lastFollowerSignalId[journalKey] = matchedSignalId;
            }

            // Check for follower exit fill
            if (followerPositionJournalStates.TryGetValue(journalKey, out var followerState))
            {
                bool isOppositeSide = IsOppositeSide(filledSide, followerState.Side);
                if (isOppositeSide)
                {
                    if (!string.IsNullOrEmpty(matchedSignalId))
                    {
                        // Only exit fills update lastFollowerFilledSignalId, and only when a
                        // signal id was found.
                        lastFollowerFilledSignalId[journalKey] = matchedSignalId;
                    }

                    // Quantity follows the same TotalQuantity-then-Quantity fallback used for
                    // latency records.
                    var filledQty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
                    if (filledQty <= 0)
                    {
                        filledQty = SafeNumber(ReadProperty<double>(order, "Quantity"));
                    }

                    Audit($"FOLLOWER_EXIT_FILL_CAPTURED account={account.Name} symbol={symbol.Name} side={filledSide} qty={filledQty.ToString("0.########", CultureInfo.InvariantCulture)} price={filledPrice.ToString("0.########", CultureInfo.InvariantCulture)} signal={matchedSignalId}");
                }
            }
        }
    }
}
