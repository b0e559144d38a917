/*
 * Groups a leader's stop and target legs into one pair for each follower account, parent order and
 * symbol, then places that pair on the follower account as an OCO bracket. A leg is first staged
 * in PendingBrackets. When its pair is complete, or when CheckPendingBracketExecutions promotes a
 * half that waited too long, the pair moves to pendingBracketExecutions.
 * CheckPendingBracketExecutions then claims each queued pair into activeBracketPlacements, places
 * it as a native or local OCO group, and afterwards removes it. A lone leg that was placed is kept
 * in placedSingleBracketLegs so that a late sibling can still be paired with it. The leg slots and
 * the Taken and Promoted flags of each PendingBracket are changed only under a lock on that
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TradingPlatform.BusinessLayer;
using TradeBridge.Shared;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    #region Stop/target bracket fan-out

    /// <summary>
    /// Each stop or target leg takes the first of three routes. It may join an execution that is
    /// queued but not yet taken. It may pair with a lone sibling that is already working. Otherwise
    /// it is staged, and it is queued once both halves are present.
    /// </summary>
    private void StageOrPlaceBracket(ScaledTradeLeg leg, FollowerAccountProfile profile, Account account, Symbol symbol)
    {
        TradeMessage message = leg.Message;
        // The key has the form MapKey(parent, account) + "|" + leg symbol. Stops and targets of
        // one parent on one account and symbol therefore meet under the same key.
        string bracketKey = MapKey(message.ParentLeaderOrderID, profile.AccountID) + "|" + leg.LegSymbol;
        // Only the execution queued under the exact bracketKey is checked. Executions queued under
        // a GUID-suffixed key are not joined here.
        if (pendingBracketExecutions.TryGetValue(bracketKey, out var executing) && executing?.Pending is not null)
        {
            bool addedLate = false;
            lock (executing.Pending)
            {
                // Taken is set by CheckPendingBracketExecutions under this same lock before it
                // reads the legs. A leg added while Taken is false is therefore placed with the
                // pair. A slot that is already filled is never overwritten here.
                if (!executing.Pending.Taken)
                {
                    if (message.OrderType == TargetOrderType.STOP && executing.Pending.StopLeg is null)
                    {
                        executing.Pending.StopLeg = leg;
                        addedLate = true;
                    }
                    else if (message.OrderType == TargetOrderType.LIMIT && executing.Pending.TargetLeg is null)
                    {
                        executing.Pending.TargetLeg = leg;
                        addedLate = true;
                    }
                }
            }
            // A leg that did not join, because the execution was taken or its slot was already
            // filled, falls through to the later routes instead of being lost.
            if (addedLate)
            {
                Audit("BRACKET_LEG_JOINED_WAITING account=" + profile.AccountID + " parent=" + message.ParentLeaderOrderID + " leaderOrder=" + message.LeaderOrderID + " type=" + message.OrderType);
                return;
            }
        }
        // The placed-single record is removed even when the conditions below fail. A second late
        // leg for the same key therefore cannot pair against it again.
        if (placedSingleBracketLegs.TryRemove(bracketKey, out var alreadyPlaced) && alreadyPlaced is not null)
        {
            var otherLeg = message.OrderType == TargetOrderType.STOP ? alreadyPlaced.TargetLeg : alreadyPlaced.StopLeg;
            // The pair is rebuilt only while the sibling order is still working. If the sibling is
            // filled, cancelled or unmapped, the new leg is staged as a fresh pair instead.
            if (otherLeg is not null && IsLegAlreadyPlaced(otherLeg))
            {
                if (message.OrderType == TargetOrderType.STOP || message.OrderType == TargetOrderType.LIMIT)
                {
                    var combined = new PendingBracket(message.ParentLeaderOrderID, profile.AccountID, leg.LegSymbol);
                    combined.StopLeg = message.OrderType == TargetOrderType.STOP ? leg : otherLeg;
                    combined.TargetLeg = message.OrderType == TargetOrderType.STOP ? otherLeg : leg;
                    // If a queued execution already holds bracketKey, this one is stored under
                    // bracketKey + "|" + 32 hex digits, so it does not replace that execution.
                    string siblingExecutionKey = pendingBracketExecutions.ContainsKey(bracketKey) ? bracketKey + "|" + Guid.NewGuid().ToString("N") : bracketKey;
                    pendingBracketExecutions[siblingExecutionKey] = new PendingBracketExecution(
                        combined, profile, account, symbol,
                        leg.Message.Side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "SELL" : "BUY",
                        DateTime.UtcNow.Ticks,
                        MapKey(message.ParentLeaderOrderID, profile.AccountID));
                    Audit("BRACKET_SIBLING_ALREADY_PLACED account=" + profile.AccountID + " parent=" + message.ParentLeaderOrderID + " leaderOrder=" + message.LeaderOrderID + " type=" + message.OrderType);
                    return;
                }
            }
        }
        bool completeNow = false;
        int promotedRetries = 0;
        // The loop retries when it finds a staged pair that the promoter has already marked
        // Promoted. Promotion removes that pair from PendingBrackets, so joining it would lose the
        // leg.
        while (true)
        {
            PendingBracket pending = PendingBrackets.GetOrAdd(bracketKey, _ => new PendingBracket(message.ParentLeaderOrderID, profile.AccountID, leg.LegSymbol));
            lock (pending)
            {
                // A promoted pair is removed only while the key still maps to that same instance,
                // and GetOrAdd then creates a fresh one. After five such retries the leg is
                // written into whatever pair is found, even a promoted one.
                if (pending.Promoted && promotedRetries < 5)
                {
                    PendingBrackets.TryRemove(new KeyValuePair<string, PendingBracket>(bracketKey, pending));
                    promotedRetries++;
                    continue;
                }
                if (message.OrderType == TargetOrderType.STOP)
                {
                    pending.StopLeg = leg;
                }
                else if (message.OrderType == TargetOrderType.LIMIT)
                {
                    pending.TargetLeg = leg;
                }
                // IsComplete is read under the lock right after the slot is set. Only the call
                // that fills the second slot sees true.
                completeNow = pending.IsComplete;
                break;
            }
        }

        if (!completeNow)
        {
            return;
        }
        // If another caller already removed this pair, that caller queues it, and this call stops
        // so the pair is not queued twice.
        if (!PendingBrackets.TryRemove(bracketKey, out var completed))
        {
            return;
        }
        // The stop leg's side sets the entry side: "SELL" in any letter case gives SELL, and every
        // other value gives BUY.
        var primaryLeg = completed.StopLeg!;
        string entrySide = primaryLeg.Message.Side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "SELL" : "BUY";
        string entryMapKey = MapKey(completed.ParentLeaderOrderId, profile.AccountID);
        // As on the sibling and promote paths, an execution already queued under bracketKey keeps
        // its entry: this one takes a GUID suffix, and both are placed.
        string executionKey = pendingBracketExecutions.ContainsKey(bracketKey) ? bracketKey + "|" + Guid.NewGuid().ToString("N") : bracketKey;
        pendingBracketExecutions[executionKey] = new PendingBracketExecution(
            completed,
            profile,
            account,
            symbol,
            entrySide,
            DateTime.UtcNow.Ticks,
            entryMapKey);
        Audit("BRACKET_DEFERRED account=" + profile.AccountID + " parent=" + completed.ParentLeaderOrderId + " symbol=" + leg.LegSymbol + " entrySide=" + entrySide + " entryMapKey=" + entryMapKey);
    }


    /// <summary>
    /// Returns true only when the leg's map key resolves to an order that is still working. A blank
    /// key, an unmapped order or any exception reading it counts as not placed.
    /// </summary>
    private bool IsLegAlreadyPlaced(ScaledTradeLeg leg)
    {
        if (leg is null || string.IsNullOrWhiteSpace(leg.MapKey))
        {
            return false;
        }
        try
        {
            Order? mapped = ResolveMappedOrder(leg.MapKey);
            return mapped is not null && IsWorkingOrder(mapped);
        }
        catch
        {
            return false;
        }
    }

    // A staged leg matches either the exact key or a key that extends it with "|...".
    private static bool LegMatchesMapPrefix(ScaledTradeLeg? leg, string mapKeyOrPrefix)
    {
        if (leg is null || string.IsNullOrEmpty(leg.MapKey) || string.IsNullOrEmpty(mapKeyOrPrefix))
        {
            return false;
        }
        return leg.MapKey.Equals(mapKeyOrPrefix, StringComparison.OrdinalIgnoreCase)
            || leg.MapKey.StartsWith(mapKeyOrPrefix + "|", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Looks through staged pairs, then queued executions, then pairs currently being placed. It
    /// returns true for the first pair of this account whose stop or target key matches legMapKey
    /// or extends it.
    /// </summary>
    private bool IsLegStagedPending(string accountId, string legMapKey)
    {
        if (string.IsNullOrEmpty(legMapKey))
        {
            return false;
        }
        foreach (var pending in PendingBrackets.Values)
        {
            if (pending is null || !pending.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (LegMatchesMapPrefix(pending.StopLeg, legMapKey) || LegMatchesMapPrefix(pending.TargetLeg, legMapKey))
            {
                return true;
            }
        }
        // Pairs that are being placed stay in activeBracketPlacements until their placement
        // finishes. They are included so that a leg which is mid-placement still counts as staged.
        foreach (var execution in Enumerable.Concat(pendingBracketExecutions.Values, activeBracketPlacements.Values))
        {
            if (execution?.Pending is null || !execution.Pending.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            if (LegMatchesMapPrefix(execution.Pending.StopLeg, legMapKey) || LegMatchesMapPrefix(execution.Pending.TargetLeg, legMapKey))
            {
                return true;
            }
        }
        return false;
    }

    // A leader stop/target modify that arrives while its pair is still staged updates the
    // staged leg in place, using the uncapped counterpart of the modified leg. A staged leg
    // without a counterpart is dropped.
    private bool UpdateStagedLegsForModify(FollowerAccountProfile profile, TradeMessage message, IReadOnlyList<ScaledTradeLeg>? uncappedLegs)
    {
        // Legs are matched by the follower key of the modified leader order. For example, a staged
        // key "M|2" matches the modify key "M", and so do suffixed per-leg keys.
        string modifiedOrderMapKey = MapKey(message.LeaderOrderID, profile.AccountID);
        List<PendingBracket> candidatePairs = new();
        foreach (var pending in PendingBrackets.Values)
        {
            if (pending is not null && pending.AccountId.Equals(profile.AccountID, StringComparison.OrdinalIgnoreCase))
            {
                candidatePairs.Add(pending);
            }
        }
        // The same pair object can appear in more than one store, so a pair may be visited twice.
        // The second visit copies the same values again.
        foreach (var execution in Enumerable.Concat(pendingBracketExecutions.Values, activeBracketPlacements.Values))
        {
            if (execution?.Pending is not null && execution.Pending.AccountId.Equals(profile.AccountID, StringComparison.OrdinalIgnoreCase))
            {
                candidatePairs.Add(execution.Pending);
            }
        }
        bool updated = false;
        foreach (var pending in candidatePairs)
        {
            lock (pending)
            {
                foreach (bool isStopLeg in new[] { true, false })
                {
                    var staged = isStopLeg ? pending.StopLeg : pending.TargetLeg;
                    if (!LegMatchesMapPrefix(staged, modifiedOrderMapKey))
                    {
                        continue;
                    }
                    // The uncapped leg must carry exactly the staged leg's map key. A prefix match
                    // is not enough for this step.
                    var replacement = uncappedLegs?.FirstOrDefault(l => l.MapKey.Equals(staged!.MapKey, StringComparison.OrdinalIgnoreCase));
                    if (replacement is null)
                    {
                        // Clearing a slot can leave a pair with no legs.
                        // CheckPendingBracketExecutions then cancels that pair instead of placing
                        // it. A dropped leg does not make this method return true.
                        if (isStopLeg) pending.StopLeg = null; else pending.TargetLeg = null;
                        Audit("STAGED_LEG_DROPPED_TOPOLOGY account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " key=" + staged!.MapKey);
                        continue;
                    }
                    // The staged message is changed in place, so any queued or active execution
                    // holding the same leg object sees the new size and prices.
                    staged!.Message.Quantity = replacement.Message.Quantity;
                    staged.Message.LimitPrice = replacement.Message.LimitPrice;
                    staged.Message.StopPrice = replacement.Message.StopPrice;
                    Audit("STAGED_LEG_MODIFIED account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " key=" + staged.MapKey + " qty=" + replacement.Message.Quantity.ToString("0.########", CultureInfo.InvariantCulture) + " limit=" + replacement.Message.LimitPrice.ToString("0.########", CultureInfo.InvariantCulture) + " stop=" + replacement.Message.StopPrice.ToString("0.########", CultureInfo.InvariantCulture));
                    updated = true;
                }
            }
        }
        // Returns true when at least one staged leg was updated with new values.
        return updated;
    }

    /// <summary>
    /// Returns true when the account has any staged leg, any queued or active bracket on any
    /// symbol, or a working order on this symbol that is not risk-reducing. Any exception also
    /// returns true.
    /// </summary>
    private bool HasWorkingEntryOrStagedBracket(FollowerAccountProfile profile, Account account, Symbol symbol)
    {
        try
        {
            foreach (var pending in PendingBrackets.Values)
            {
                if (pending is null || !pending.AccountId.Equals(profile.AccountID, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                if (pending.StopLeg is not null || pending.TargetLeg is not null)
                {
                    return true;
                }
            }
            // Any queued or active execution for the account counts, whether or not it still holds
            // a leg and whatever its symbol.
            foreach (var execution in Enumerable.Concat(pendingBracketExecutions.Values, activeBracketPlacements.Values))
            {
                if (execution?.Pending is null || !execution.Pending.AccountId.Equals(profile.AccountID, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                return true;
            }
            // The net position is read once and each working order is judged against it. A sell
            // order against a long position, for example, can be risk-reducing and is skipped.
            double net = GetNetPosition(account, symbol);
            foreach (Order order in Core.Instance.Orders.ToArray())
            {
                if (!SameAccount(GetAccount(order), account) || !SameSymbol(GetSymbol(order), symbol) || !IsWorkingOrder(order))
                {
                    continue;
                }
                string comment = ReadProperty<string>(order, "Comment") ?? ReadProperty<object>(order, "Comment")?.ToString() ?? string.Empty;
                // Orders whose comment ends in "|RECONCILE" are skipped before the risk check, so
                // they never count as entries.
                if (comment.EndsWith("|RECONCILE", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string side = ReadProperty<object>(order, "Side")?.ToString() ?? string.Empty;
                double qty = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
                // The first order that is not risk-reducing is treated as a working entry, and the
                // method returns true.
                if (!RiskReduction.IsRiskReducing(net, IsBuySide(side), qty))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            return true; // fail closed: don't place exits if we can't inspect
        }
    }


    /// <summary>
    /// A bracket whose stop or target never arrived must not wait forever for its sibling:
    /// after two seconds the staged half is promoted to direct placement as-is. A lone stop
    /// protects the account; leaving it staged is the unprotected state.
    /// </summary>
    private void PromoteIncompletePendingBrackets()
    {
        // The promoter iterates over a snapshot, so new pairs staged during the pass are left for
        // the next call.
        foreach (var entry in PendingBrackets.ToArray())
        {
            PendingBracket pending = entry.Value;
            if (pending is null || (DateTime.UtcNow - pending.CreatedUtc).TotalMilliseconds < IncompleteBracketMaxWaitMs)
            {
                continue;
            }
            ScaledTradeLeg? sourceLeg = pending.StopLeg ?? pending.TargetLeg;
            // The profile, account and symbol are looked up outside the lock so that a concurrent
            // StageOrPlaceBracket is not blocked. They may therefore be out of date by the time
            // the lock is taken.
            FollowerAccountProfile? profile = GetProfilesSnapshot().FirstOrDefault(p => p.AccountID.Equals(pending.AccountId, StringComparison.OrdinalIgnoreCase));
            Account? account = ResolveAccount(pending.AccountId);
            Symbol? symbol = account is not null && sourceLeg is not null ? ResolveSymbol(sourceLeg.Message.Instrument, account) : null;
            // A pair that was completed or promoted while the lookups ran is left alone. A
            // completed pair is already queued by its stager, and a promoted pair is handled by
            // whichever pass marked it.
            lock (pending)
            {
                if (pending.IsComplete || pending.Promoted)
                {
                    continue;
                }
                pending.Promoted = true; // stop further joins
            }
            // The pair stays Promoted even when dropped, so a stager that still holds it retries
            // with a new pair. The audit line is written only when a leg is actually lost.
            if (sourceLeg is null || profile is null || account is null || symbol is null)
            {
                PendingBrackets.TryRemove(new KeyValuePair<string, PendingBracket>(entry.Key, pending));
                if (sourceLeg is not null)
                {
                    // A bracket dropped here loses a live protection order, so it is logged.
                    Audit("BRACKET_INCOMPLETE_DROPPED account=" + pending.AccountId + " parent=" + pending.ParentLeaderOrderId + " symbol=" + pending.LegSymbol + " reason=account_or_symbol_not_found");
                }
                continue;
            }
            string missing = pending.StopLeg is null ? "STOP" : "TARGET";
            string entrySide = sourceLeg.Message.Side.Equals("SELL", StringComparison.OrdinalIgnoreCase) ? "SELL" : "BUY";
            string promoteMapKey = MapKey(pending.ParentLeaderOrderId, profile.AccountID);
            // A pair under an already-used key gets a GUID suffix here as well, so a queued
            // execution is never replaced.
            string promoteKey = pendingBracketExecutions.ContainsKey(entry.Key) ? entry.Key + "|" + Guid.NewGuid().ToString("N") : entry.Key;
            pendingBracketExecutions[promoteKey] = new PendingBracketExecution(pending, profile, account, symbol, entrySide, DateTime.UtcNow.Ticks, promoteMapKey);
            // The execution is queued before the staged entry is removed. The pair is always
            // present in at least one of the two stores that other methods search.
            PendingBrackets.TryRemove(new KeyValuePair<string, PendingBracket>(entry.Key, pending));
            Audit("BRACKET_INCOMPLETE_PROMOTED account=" + pending.AccountId + " parent=" + pending.ParentLeaderOrderId + " symbol=" + pending.LegSymbol + " missing=" + missing + " waitedMs=" + IncompleteBracketMaxWaitMs);
            // Only a missing stop raises an alert. A lone stop is placed with only the audit line.
            if (pending.StopLeg is null)
            {
                RaiseAlert(BridgeAlertSeverity.Warning, "BRACKET_STOP_MISSING", pending.AccountId, pending.LegSymbol, "The leader's take-profit arrived without its stop order. The take-profit is placed on its own; check that the position has a stop.");
            }
        }
    }

    /// <summary>
    /// An order counts only when it matches this account and symbol and is still working. Null
    /// arguments return false.
    /// </summary>
    private static bool HasWorkingOrderOnSymbol(Account account, Symbol symbol)
    {
        if (account is null || symbol is null)
        {
            return false;
        }
        try
        {
            foreach (Order order in Core.Instance.Orders.ToArray())
            {
                if (SameAccount(GetAccount(order), account) && SameSymbol(GetSymbol(order), symbol) && IsWorkingOrder(order))
                {
                    return true;
                }
            }
            return false;
        }
        catch
        {
            // A failed scan reports a working order, so callers wait or escalate rather than
            // assume the symbol is clear.
            return true;
        }
    }

    /// <summary>
    /// A null accountId clears every account. Pairs currently being placed are not touched, because
    /// they live in activeBracketPlacements.
    /// </summary>
    private void RemovePendingBracketsForAccount(string? accountId, string reason)
    {
        try
        {
            foreach (var entry in pendingBracketExecutions.ToArray())
            {
                if (entry.Value is null)
                {
                    continue;
                }
                if (accountId is null || entry.Value.Profile.AccountID.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                {
                    if (pendingBracketExecutions.TryRemove(entry.Key, out _))
                    {
                        Audit("BRACKET_PENDING_REMOVED account=" + entry.Value.Profile.AccountID + " parent=" + entry.Value.Pending.ParentLeaderOrderId + " symbol=" + entry.Value.LegSymbol + " reason=" + reason);
                    }
                }
            }
            foreach (var entry in PendingBrackets.ToArray())
            {
                if (entry.Value is null)
                {
                    continue;
                }
                if (accountId is null || entry.Value.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                {
                    PendingBrackets.TryRemove(entry.Key, out _);
                }
            }
            // Placed-single records with a null value are removed whatever accountId is.
            foreach (var entry in placedSingleBracketLegs.ToArray())
            {
                if (entry.Value is null || accountId is null || entry.Value.AccountId.Equals(accountId, StringComparison.OrdinalIgnoreCase))
                {
                    placedSingleBracketLegs.TryRemove(entry.Key, out _);
                }
            }
        }
        catch (Exception ex)
        {
            Audit("BRACKET_PENDING_REMOVE_ERROR reason=" + reason + " error=" + ex.Message);
        }
    }


    /// <summary>
    /// Each pass runs promotion first, so pairs promoted in this pass are already queued for the
    /// loop below. A promotion error is only logged, and the queued executions are still processed.
    /// </summary>
    private void CheckPendingBracketExecutions()
    {
        try
        {
            PromoteIncompletePendingBrackets();
        }
        catch (Exception ex)
        {
            Audit("BRACKET_INCOMPLETE_PROMOTE_ERROR " + ex.Message);
        }
        foreach (var entry in pendingBracketExecutions.ToArray())
        {
            var execution = entry.Value;
            if (execution is null)
            {
                continue;
            }
            // A pair whose legs were all dropped by a modify is removed without placing anything.
            // The audit line is written only by the caller whose TryRemove succeeded.
            if (execution.Pending.StopLeg is null && execution.Pending.TargetLeg is null)
            {
                if (pendingBracketExecutions.TryRemove(entry.Key, out _))
                {
                    Audit("BRACKET_PENDING_CANCELLED account=" + execution.Profile.AccountID + " parent=" + execution.Pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol);
                }
                continue;
            }
            // Both values are UTC ticks of 100 ns. For example, 20,000,000 ticks of difference
            // gives elapsedMs = 2000.
            double elapsedMs = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - execution.CreatedTicks).TotalMilliseconds;
            double net = GetNetPosition(execution.Account, execution.Symbol);
            // A position of 1e-7 or less in size counts as flat.
            if (Math.Abs(net) <= 0.0000001)
            {
                // When the follower entry is already mapped, the bracket is placed even though the
                // position still reads flat.
                if (!string.IsNullOrEmpty(execution.ParentFollowerOrderKey) && OrderIdMap.ContainsKey(execution.ParentFollowerOrderKey))
                {
                    Audit("BRACKET_ENTRY_MAPPED_NO_POSITION account=" + execution.Profile.AccountID + " parent=" + execution.Pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " — proceeding via entry map key");
                }
                else
                {
                    // Without a mapped entry, the pair waits up to BracketExecutionMaxWaitMs for a
                    // position to appear.
                    if (elapsedMs <= BracketExecutionMaxWaitMs)
                    {
                        continue;
                    }
                    // A working order on the symbol keeps the pair queued with no further limit.
                    // WaitExtendedLogged limits the audit line to one per execution.
                    if (HasWorkingOrderOnSymbol(execution.Account, execution.Symbol))
                    {
                        if (execution.WaitExtendedLogged)
                        {
                            continue;
                        }
                        execution.WaitExtendedLogged = true;
                        Audit("BRACKET_WAIT_EXTENDED account=" + execution.Profile.AccountID + " parent=" + execution.Pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " reason=follower_entry_still_working");
                        continue;
                    }
                    Audit("BRACKET_TIMEOUT account=" + execution.Profile.AccountID + " parent=" + execution.Pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " elapsedMs=" + elapsedMs.ToString("0", CultureInfo.InvariantCulture));
                    // Only the caller that removes the execution raises the drop alert.
                    if (!pendingBracketExecutions.TryRemove(entry.Key, out _))
                    {
                        continue;
                    }
                    // The symbol is checked again after removal. An order that became working in
                    // the meantime raises the alert's severity to Critical.
                    bool orderStillWorking = HasWorkingOrderOnSymbol(execution.Account, execution.Symbol);
                    RaiseAlert(
                        orderStillWorking ? BridgeAlertSeverity.Critical : BridgeAlertSeverity.Warning,
                        "BRACKET_DROPPED",
                        execution.Profile.AccountID,
                        execution.LegSymbol,
                        "The leader's stop/target bracket was discarded because the follower had no position within " + BracketExecutionMaxWaitMs + " ms." + (orderStillWorking ? " The follower still has a working order on this symbol: if it fills, the position will have NO copied stop/target." : string.Empty));
                    continue;
                }
            }
            // Removal claims the execution, so two concurrent passes cannot both place it.
            if (!pendingBracketExecutions.TryRemove(entry.Key, out execution))
            {
                continue;
            }
            // The execution is recorded as active under the same key during placement, so the
            // staged-leg and working-entry checks still find it.
            activeBracketPlacements[entry.Key] = execution;
            try
            {
                PendingBracket pending = execution.Pending;
                lock (pending)
                {
                    // a late LIMIT/STOP cannot join after this point
                    pending.Taken = true;
                }
                FollowerAccountProfile profile = execution.Profile;
                Account account = execution.Account;
                Symbol symbol = execution.Symbol;
                // A fresh GUID makes the OCO group name unique for each placement attempt of the
                // same parent and account.
                string ocoGroup = "QTB-FB-" + pending.ParentLeaderOrderId + "-" + profile.AccountID + "-" + Guid.NewGuid().ToString("N");
                ScaledTradeLeg? stopLeg = pending.StopLeg;
                ScaledTradeLeg? targetLeg = pending.TargetLeg;
                // Happens when a pair was promoted with one half, or when a modify dropped one
                // half.
                if (stopLeg is null || targetLeg is null)
                {
                    ScaledTradeLeg? singleLeg = stopLeg ?? targetLeg;
                    if (singleLeg is null)
                    {
                        continue;
                    }
                    // The request is built before the placed check, so a build failure raises its
                    // alert even when the leg turns out to be already working.
                    PlaceOrderRequestParameters? singleRequest = BuildOrderRequest(singleLeg.Message, account, symbol, singleLeg.MapKey, ocoGroup);
                    if (singleRequest is null)
                    {
                        Audit("BRACKET_FALLBACK_REJECT account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " single=true");
                        RaiseAlert(BridgeAlertSeverity.Critical, "BRACKET_BUILD_FAILED", profile.AccountID, execution.LegSymbol, "The remaining stop/target order for an open follower position could not be built.");
                        continue;
                    }
                    // skip if the sibling already placed this leg
                    if (IsLegAlreadyPlaced(singleLeg))
                    {
                        Audit("BRACKET_LEG_ALREADY_PLACED account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " leaderOrder=" + singleLeg.Message.LeaderOrderID + " single=true");
                        continue;
                    }
                    // when the stop half is placed, the emergency stop for this account/symbol is removed
                    if (stopLeg is not null)
                    {
                        CancelEmergencyStopLoss(account, symbol);
                    }
                    Audit("BRACKET_FALLBACK_SINGLE account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " leg=" + (stopLeg is not null ? "STOP" : "TARGET"));
                    PlaceBracketFallbackOrder(singleLeg, profile, singleRequest);
                    // The record is keyed by the base bracket key, not by entry.Key. A late
                    // sibling's StageOrPlaceBracket call uses the base key, so it finds this
                    // record and pairs with the placed leg.
                    placedSingleBracketLegs[MapKey(pending.ParentLeaderOrderId, profile.AccountID) + "|" + execution.LegSymbol] = pending;
                    continue;
                }
                // Both requests share ocoGroup. If either build fails, neither leg is placed and a
                // Critical alert is raised.
                PlaceOrderRequestParameters? stopRequest = BuildOrderRequest(stopLeg.Message, account, symbol, stopLeg.MapKey, ocoGroup);
                PlaceOrderRequestParameters? targetRequest = BuildOrderRequest(targetLeg.Message, account, symbol, targetLeg.MapKey, ocoGroup);
                if (stopRequest is null || targetRequest is null)
                {
                    Audit("BRACKET_FALLBACK_REJECT account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol);
                    RaiseAlert(BridgeAlertSeverity.Critical, "BRACKET_BUILD_FAILED", profile.AccountID, execution.LegSymbol, "The stop/target bracket for an open follower position could not be built. The position has NO copied stop/target.");
                    continue;
                }
                // With native OCO on and neither leg working yet, the platform links the pair
                // itself; the legs' ids are mapped in the background, and that wait falls back to
                // a local OCO pair if they never appear. A refused group call may still have
                // placed one leg, so the group is cleared before the direct placement below.
                bool legWorking = IsLegAlreadyPlaced(stopLeg) || IsLegAlreadyPlaced(targetLeg);
                if (nativeOcoEnabled && !legWorking)
                {
                    CancelEmergencyStopLoss(account, symbol);
                    if (PlaceOrdersAsNativeOco(new List<PlaceOrderRequestParameters> { stopRequest, targetRequest }))
                    {
                        Audit("BRACKET_NATIVE_OCO account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " group=" + ocoGroup);
                        StoreExpectedOrderState(stopLeg.MapKey, profile.AccountID, symbol.Name, stopRequest);
                        StoreExpectedOrderState(targetLeg.MapKey, profile.AccountID, symbol.Name, targetRequest);
                        PendingBracket nativeRecord = new PendingBracket(pending.ParentLeaderOrderId, profile.AccountID, execution.LegSymbol) { StopLeg = stopLeg, TargetLeg = targetLeg };
                        _ = ResolveBracketOcoMappingAsync(nativeRecord, ocoGroup, profile.AccountID, execution.LegSymbol, account, symbol, profile);
                        continue;
                    }
                    CancelPossiblyPartialBracket(ocoGroup, profile.AccountID, pending.ParentLeaderOrderId);
                }
                // The reason names the first condition that applied: native OCO disabled, a leg
                // already working, or the native group call refused.
                Audit("BRACKET_FALLBACK_DIRECT account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " reason=" + (!nativeOcoEnabled ? "native_oco_disabled" : legWorking ? "leg_already_working" : "native_oco_failed"));
                // On the native-failure path this second cancel repeats the one already made
                // above.
                CancelEmergencyStopLoss(account, symbol);
                // each leg skips independently if the sibling already placed it
                if (IsLegAlreadyPlaced(stopLeg))
                {
                    Audit("BRACKET_LEG_ALREADY_PLACED account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " leaderOrder=" + stopLeg.Message.LeaderOrderID + " leg=STOP");
                }
                else
                {
                    PlaceBracketFallbackOrder(stopLeg, profile, stopRequest);
                }
                if (IsLegAlreadyPlaced(targetLeg))
                {
                    Audit("BRACKET_LEG_ALREADY_PLACED account=" + profile.AccountID + " parent=" + pending.ParentLeaderOrderId + " leaderOrder=" + targetLeg.Message.LeaderOrderID + " leg=TARGET");
                }
                else
                {
                    PlaceBracketFallbackOrder(targetLeg, profile, targetRequest);
                }
                // A new record holding both legs is registered as the local OCO pair, including a
                // leg that was skipped because it was already working.
                PendingBracket fallbackRecord = new PendingBracket(pending.ParentLeaderOrderId, profile.AccountID, execution.LegSymbol);
                fallbackRecord.StopLeg = stopLeg;
                fallbackRecord.TargetLeg = targetLeg;
                RegisterFallbackOcoGroup(fallbackRecord, profile.AccountID, execution.LegSymbol);
            }
            catch (Exception ex)
            {
                Audit("BRACKET_PLACE_ERROR account=" + execution.Profile.AccountID + " parent=" + execution.Pending.ParentLeaderOrderId + " symbol=" + execution.LegSymbol + " error=" + ex.Message);
                RaiseAlert(BridgeAlertSeverity.Critical, "BRACKET_PLACE_ERROR", execution.Profile.AccountID, execution.LegSymbol, "Placing the stop/target bracket failed: " + ex.Message + ". Check that the position is protected.");
            }
            finally
            {
                // The finally block runs on every continue and on every exception in the try. An
                // execution therefore never stays in activeBracketPlacements after its pass.
                activeBracketPlacements.TryRemove(entry.Key, out _);
            }
        }
    }

    #endregion
}
