/*
 * Emulates one-cancels-other for follower stop and target bracket legs by polling, and also checks
 * placed orders against the values the bridge expected. RegisterFallbackOcoGroup adds a group once
 * both legs have platform order ids in OrderIdMap. FallbackOcoWatchdogLoop then runs every 250 ms.
 * Each pass checks every group, then the expected order states, then the pending bracket
 * executions. When one leg disappears with a recorded Filled status, the surviving leg is
 * cancelled, and the group, id mappings and expected states are cleared.
 * RememberFollowerExitCandidate keeps per-journal exit data, which
 * TryGetRecentFollowerExitCandidate reads back within the lookback window.
 */
using System; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Threading; using TradeBridge.Shared; using TradingPlatform.BusinessLayer;
namespace QuantowerTradeBridge.Quantower
{
public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Cancels every order currently listed by Core whose GroupId matches groupId exactly; a blank
    /// groupId does nothing. Each order is tried and audited on its own, so an exception on one
    /// order is logged and the rest are still cancelled.
    /// </summary>
    private void CancelPossiblyPartialBracket(string groupId, string accountId, string parentLeaderOrderId)
    {
        if(string.IsNullOrWhiteSpace(groupId)) return;
        // Iterates a snapshot rather than the live order collection while cancelling.
        foreach(Order o in Core.Instance.Orders.ToArray())
            if(string.Equals(o.GroupId,groupId,StringComparison.Ordinal))
            {
                try
                {
                    TradingOperationResult cancel=Core.Instance.CancelOrder(o);
                    Audit("OCO_PARTIAL_CANCEL account="+accountId+" parent="+parentLeaderOrderId+" order="+GetId(o)+" result="+ResultText(cancel));
                }
                catch(Exception ex)
                {
                    Audit("OCO_PARTIAL_CANCEL_ERROR account="+accountId+" parent="+parentLeaderOrderId+" error="+ex.Message);
                }
            }
    }
    /// <summary>
    /// A group is registered only when both legs already map to platform order ids; if either is
    /// missing, the bracket is not watched. Assigning by Key replaces any earlier group with the
    /// same key.
    /// </summary>
    private void RegisterFallbackOcoGroup(PendingBracket pending,string accountId,string symbol)
    {
        string stopOrderId;
        string targetOrderId;
        if(!OrderIdMap.TryGetValue(pending.StopLeg.MapKey,out stopOrderId) || !OrderIdMap.TryGetValue(pending.TargetLeg.MapKey,out targetOrderId)) return;
        FallbackOcoGroup group=new FallbackOcoGroup(pending.ParentLeaderOrderId,accountId,symbol,pending.StopLeg.MapKey,pending.TargetLeg.MapKey,stopOrderId,targetOrderId);
        FallbackOcoGroups[group.Key]=group;
        Audit("FALLBACK_OCO_WATCH account="+accountId+" parent="+pending.ParentLeaderOrderId+" stopOrder="+stopOrderId+" targetOrder="+targetOrderId);
    }
    /// <summary>
    /// Cancellation is checked only between passes, so the loop may sleep and run one more pass
    /// after the token is cancelled. An exception in any check is audited and the loop keeps going.
    /// </summary>
    private void FallbackOcoWatchdogLoop(CancellationToken token)
    {
        while(!token.IsCancellationRequested)
        {
            try
            {
                Thread.Sleep(250);
                // Uses a snapshot because CheckFallbackOcoGroup removes groups while they are
                // being iterated.
                foreach(KeyValuePair<string,FallbackOcoGroup> item in FallbackOcoGroups.ToArray()) CheckFallbackOcoGroup(item.Value);
                CheckExpectedOrderStates();
                CheckPendingBracketExecutions();
            }
            catch(Exception ex) { Audit("FALLBACK_OCO_WATCHDOG_ERROR "+ex.Message); }
        }
    }
    /// <summary>
    /// While both legs are still listed, nothing happens. For example, if the stop fills, it drops
    /// out of the order list and RemovedOrderStatuses holds "Filled" for it, so the still-listed
    /// target becomes the survivor and is cancelled.
    /// </summary>
    private void CheckFallbackOcoGroup(FallbackOcoGroup group)
    {
        Order stopOrder=FindOrderById(group.StopOrderId);
        Order targetOrder=FindOrderById(group.TargetOrderId);
        bool stopVisible=stopOrder!=null;
        bool targetVisible=targetOrder!=null;
        if(stopVisible && targetVisible) return;
        bool stopFilled=false;
        bool targetFilled=false;
        string removedStatus;
        // A leg counts as filled only if it is no longer listed and its last removed status is
        // "Filled", compared ignoring case.
        if(!stopVisible && group.StopOrderId!=null && RemovedOrderStatuses.TryGetValue(group.StopOrderId,out removedStatus))
        {
            if(removedStatus.Equals("Filled",StringComparison.OrdinalIgnoreCase)) stopFilled=true;
        }
        if(!targetVisible && group.TargetOrderId!=null && RemovedOrderStatuses.TryGetValue(group.TargetOrderId,out removedStatus))
        {
            if(removedStatus.Equals("Filled",StringComparison.OrdinalIgnoreCase)) targetFilled=true;
        }
        // When both legs are gone there is nothing left to cancel, so only the group is dropped;
        // OrderIdMap and ExpectedOrderStates entries stay.
        if(!stopVisible && !targetVisible) { FallbackOcoGroups.TryRemove(group.Key,out _); return; }
        // A leg that vanished without a Filled record, for example one that was cancelled, leaves
        // the group in place to be checked again on the next pass.
        if(!stopFilled && !targetFilled) return;
        // Here exactly one leg is still listed, and that leg is the one to cancel.
        Order survivor=stopVisible?stopOrder:targetOrder;
        string survivorLabel=stopVisible?"STOP":"TARGET";
        // The inferred fill is recorded only on the first attempt, so cancel retries do not record
        // it again.
        if(group.SurvivorCancelAttempts==0) RememberFallbackFilledLeg(group, stopFilled);
        string cancelFailure=string.Empty;
        try
        {
            if(survivor!=null)
            {
                TradingOperationResult cancel=Core.Instance.CancelOrder(survivor);
                Audit("FALLBACK_OCO_CANCEL account="+group.AccountID+" parent="+group.ParentLeaderOrderID+" survivor="+survivorLabel+" order="+GetId(survivor)+" attempt="+(group.SurvivorCancelAttempts+1)+" result="+ResultText(cancel));
                if(!IsSuccess(cancel)) cancelFailure=ResultText(cancel);
            }
        }
        catch(Exception ex)
        {
            cancelFailure="exception: "+ex.Message;
            Audit("FALLBACK_OCO_CANCEL_ERROR account="+group.AccountID+" parent="+group.ParentLeaderOrderID+" survivor="+survivorLabel+" error="+ex.Message);
        }
        // A failed cancel increases the attempt count and returns, so the next pass retries. Only
        // the first failure is logged. If the limit were 3, failures 1 and 2 return, and the third
        // raises the critical alert and falls through to cleanup.
        if(cancelFailure.Length>0)
        {
            group.SurvivorCancelAttempts++;
            if(group.SurvivorCancelAttempts==1) Log("Fallback OCO failed to cancel "+survivorLabel+" (will retry): "+cancelFailure, StrategyLoggingLevel.Error);
            if(group.SurvivorCancelAttempts<FallbackOcoMaxCancelAttempts) return;
            RaiseAlert(BridgeAlertSeverity.Critical,"FALLBACK_OCO_CANCEL_FAILED",group.AccountID,group.Instrument,
                "The other bracket leg filled, but the remaining "+survivorLabel+" order could not be cancelled after "+group.SurvivorCancelAttempts+" attempts ("+cancelFailure+"). Cancel it manually - it can open a new position if it fills.",false);
        }
        // Reached after a successful cancel or after giving up. Removing the mappings and expected
        // states also stops order verification for both legs.
        FallbackOcoGroups.TryRemove(group.Key,out _);
        OrderIdMap.TryRemove(group.StopMapKey,out _);
        OrderIdMap.TryRemove(group.TargetMapKey,out _);
        ExpectedOrderStates.TryRemove(group.StopMapKey,out _);
        ExpectedOrderStates.TryRemove(group.TargetMapKey,out _);
    }
    /// <summary>
    /// Marks the filled leg as the journal's last signal and last filled signal, writes a Filled
    /// latency record, and audits it. It returns early when the map key or its leader part is
    /// blank.
    /// </summary>
    private void RememberFallbackFilledLeg(FallbackOcoGroup group, bool stopFilled)
    {
        if(group==null) return;
        string mapKey=stopFilled?group.StopMapKey:group.TargetMapKey;
        string orderId=stopFilled?group.StopOrderId:group.TargetOrderId;
        string leaderOrderId=ExtractLeaderOrderId(mapKey);
        if(string.IsNullOrWhiteSpace(mapKey) || string.IsNullOrWhiteSpace(leaderOrderId)) return;
        Account account=ResolveAccount(group.AccountID);
        Symbol symbol=ResolveSymbol(group.Instrument,account);
        // Journal keys are updated only when both account and symbol resolve, but the latency
        // record is written either way.
        if(account!=null && symbol!=null)
        {
            string journalKey=FollowerPositionJournalKey(account,symbol);
            lastFollowerSignalId[journalKey]=mapKey;
            lastFollowerFilledSignalId[journalKey]=mapKey;
        }
        ExpectedOrderState expected;
        ExpectedOrderStates.TryGetValue(mapKey,out expected);
        // Quantity and price come from the stored expected state, or 0 if none exists. The price
        // falls back to the trigger price when the limit price is not positive, as with a stop
        // leg.
        ExecutionLogger.LogLatency(new OrderLatencyRecord{ OrderId=orderId, ParentLeaderOrderId=leaderOrderId, AccountID=group.AccountID, Instrument=expected?.Instrument??group.Instrument, Platform="Quantower", State="Filled", TimestampUtcTicks=DateTime.UtcNow.Ticks, Quantity=expected==null?0:expected.Quantity, Price=expected==null?0:(expected.Price>0?expected.Price:expected.TriggerPrice), Multiplier=1 });
        Audit("FALLBACK_OCO_INFER_FILLED account="+group.AccountID+" parent="+group.ParentLeaderOrderID+" leaderOrder="+leaderOrderId+" order="+orderId+" leg="+(stopFilled?"STOP":"TARGET"));
    }
    /// <summary>
    /// Returns the text before the first '|', so "A12|stop" gives "A12". A key with no pipe, or
    /// with a pipe in position 0, is returned whole.
    /// </summary>
    private static string ExtractLeaderOrderId(string mapKey)
    {
        if(string.IsNullOrWhiteSpace(mapKey)) return string.Empty;
        int pipe=mapKey.IndexOf('|');
        if(pipe>0) return mapKey.Substring(0,pipe);
        return mapKey;
    }
    /// <summary>
    /// Records the exit candidate before storing the expectation. A request with no symbol stores
    /// tick size 0, which shrinks the price tolerance to the 1e-7 minimum.
    /// </summary>
    private void StoreExpectedOrderState(string mapKey,string accountId,string instrument,PlaceOrderRequestParameters request)
    {
        RememberFollowerExitCandidate(mapKey, request);
        StoreExpectedOrderState(mapKey,accountId,instrument,SafeNumber(request.Quantity),SafeNumber(request.Price),SafeNumber(request.TriggerPrice),request.Symbol==null?0.0:request.Symbol.TickSize,request.Side.ToString(),request.OrderTypeId??string.Empty);
    }
    private void StoreExpectedOrderState(string mapKey,string accountId,string instrument,double quantity,double price,double triggerPrice,double tickSize)
    {
        // Stores empty side and order type.
        StoreExpectedOrderState(mapKey,accountId,instrument,quantity,price,triggerPrice,tickSize,string.Empty,string.Empty);
    }
    private void StoreExpectedOrderState(string mapKey,string accountId,string instrument,double quantity,double price,double triggerPrice,double tickSize,string side,string orderType)
    {
        // Blank keys are ignored. A new object replaces any earlier expectation under the same
        // key.
        if(string.IsNullOrWhiteSpace(mapKey)) return;
        ExpectedOrderStates[mapKey]=new ExpectedOrderState(mapKey,accountId,instrument,quantity,price,triggerPrice,tickSize,side,orderType);
    }
    private void RememberFollowerExitCandidate(string mapKey, PlaceOrderRequestParameters request)
    {
        // Uses the limit price, or the trigger price when the limit price is not positive.
        if(string.IsNullOrWhiteSpace(mapKey) || request?.Account==null || request.Symbol==null) return;
        double price=SafeNumber(request.Price);
        if(price<=0) price=SafeNumber(request.TriggerPrice);
        RememberFollowerExitCandidate(mapKey,request.Account,request.Symbol,request.Side.ToString(),request.OrderTypeId??string.Empty,price);
    }
    private void RememberFollowerExitCandidate(string mapKey, Account account, Symbol symbol, string side, string orderType, double price)
    {
        // Stores data only when a position journal exists for this account and symbol and
        // IsOppositeSide reports the order's side as opposite to the journal's side. The time is
        // saved so stale candidates can be rejected later.
        if(string.IsNullOrWhiteSpace(mapKey) || account==null || symbol==null || price<=0) return;
        string journalKey=FollowerPositionJournalKey(account,symbol);
        FollowerPositionJournalState journal;
        if(!followerPositionJournalStates.TryGetValue(journalKey,out journal)) return;
        if(!IsOppositeSide(side,journal.Side)) return;
        lastFollowerExitCandidatePrice[journalKey]=price;
        lastFollowerExitCandidateSide[journalKey]=side;
        lastFollowerExitCandidateOrderType[journalKey]=orderType??string.Empty;
        lastFollowerExitCandidateSignalId[journalKey]=mapKey;
        lastFollowerExitCandidateTicks[journalKey]=DateTime.UtcNow.Ticks;
    }
    /// <summary>
    /// Returns false when there is no positive stored price, or when the stored time is older than
    /// TradeHistoryLookbackMinutes; if no time was stored, the age check is skipped. On success,
    /// side, orderType or signalId come back null if their own entry is missing.
    /// </summary>
    private bool TryGetRecentFollowerExitCandidate(string journalKey, out double price, out string side, out string orderType, out string signalId)
    {
        price=0; side=string.Empty; orderType=string.Empty; signalId=string.Empty;
        double storedPrice;
        if(string.IsNullOrWhiteSpace(journalKey) || !lastFollowerExitCandidatePrice.TryGetValue(journalKey,out storedPrice) || storedPrice<=0) return false;
        long storedTicks;
        if(lastFollowerExitCandidateTicks.TryGetValue(journalKey,out storedTicks))
            if(DateTime.UtcNow.Ticks-storedTicks > TimeSpan.FromMinutes(TradeHistoryLookbackMinutes).Ticks) return false;
        price=storedPrice;
        lastFollowerExitCandidateSide.TryGetValue(journalKey,out side);
        lastFollowerExitCandidateOrderType.TryGetValue(journalKey,out orderType);
        lastFollowerExitCandidateSignalId.TryGetValue(journalKey,out signalId);
        return true;
    }
    /// <summary>
    /// Picks the filled order on the same account, symbol and side with the latest CloseTime, and
    /// returns its AveragePrice, or its Price when the average is not positive. Any execSide other
    /// than "Buy" is treated as "Sell". Any exception, or no usable price, returns false.
    /// </summary>
    private bool TryDeriveExitPriceFromRecentOrders(Account account, Symbol symbol, string execSide, out double price)
    {
        price=0;
        try
        {
            string sideNorm=execSide.Equals("Buy",StringComparison.OrdinalIgnoreCase)?"Buy":"Sell";
            Order best=Core.Instance.Orders
                .Where(o=> SameAccount(GetAccount(o),account) && SameSymbol(GetSymbol(o),symbol)
                           && string.Equals(ReadProperty<object>(o,"Side")?.ToString()??"",sideNorm,StringComparison.OrdinalIgnoreCase)
                           && string.Equals(ReadProperty<object>(o,"Status")?.ToString()??"","Filled",StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(o=>ReadProperty<DateTime>(o,"CloseTime").Ticks)
                .FirstOrDefault();
            if(best==null) return false;
            double p=SafeNumber(ReadProperty<double>(best,"AveragePrice"));
            if(p<=0) p=SafeNumber(ReadProperty<double>(best,"Price"));
            if(p>0) { price=p; return true; }
        }
        catch {}
        return false;
    }
    /// <summary>
    /// Verifies only expectations whose key maps to an order id that is currently in the order
    /// list.
    /// </summary>
    private void CheckExpectedOrderStates()
    {
        foreach(KeyValuePair<string,ExpectedOrderState> item in ExpectedOrderStates.ToArray())
        {
            string orderId;
            if(!OrderIdMap.TryGetValue(item.Key,out orderId)) continue;
            Order order=FindOrderById(orderId);
            if(order==null) continue;
            CheckExpectedOrderState(item.Value,order);
        }
    }
    /// <summary>
    /// Quantity prefers TotalQuantity and falls back to Quantity. Price and trigger are checked
    /// only when the expected value is positive. Alerts wait until OrderVerifyGraceMs has passed
    /// since UpdatedUtcTicks, then repeat at most every 5 seconds per expectation.
    /// </summary>
    private void CheckExpectedOrderState(ExpectedOrderState expected,Order order)
    {
        double quantity=SafeNumber(ReadProperty<double>(order,"TotalQuantity"));
        if(quantity<=0) quantity=SafeNumber(ReadProperty<double>(order,"Quantity"));
        double price=SafeNumber(ReadProperty<double>(order,"Price"));
        double triggerPrice=SafeNumber(ReadProperty<double>(order,"TriggerPrice"));
        // The tolerance is just over half a tick. With tick 0.25 it is 0.1275, so a price one tick
        // off (100.25 vs 100.00) alerts, while 100.0001 does not. The lower bound is 1e-7.
        double tolerance=Math.Max(0.0000001,expected.TickSize>0?expected.TickSize*0.51:0.0000001);
        bool quantityMismatch=Math.Abs(quantity-expected.Quantity)>0.0000001;
        bool priceMismatch=expected.Price>0 && Math.Abs(price-expected.Price)>tolerance;
        bool triggerMismatch=expected.TriggerPrice>0 && Math.Abs(triggerPrice-expected.TriggerPrice)>tolerance;
        if(!quantityMismatch && !priceMismatch && !triggerMismatch) return;
        long now=DateTime.UtcNow.Ticks;
        if(now-expected.UpdatedUtcTicks<TimeSpan.FromMilliseconds(Math.Max(0,OrderVerifyGraceMs)).Ticks) return;
        if(now-expected.LastMismatchAlertTicks<TimeSpan.FromSeconds(5).Ticks) return;
        expected.LastMismatchAlertTicks=now;
        RaiseAlert(BridgeAlertSeverity.Warning,"ORDER_MISMATCH",expected.AccountID,expected.Instrument,
            "Follower order differs from expected copy. qty expected="+expected.Quantity.ToString("0.########",CultureInfo.InvariantCulture)+" actual="+quantity.ToString("0.########",CultureInfo.InvariantCulture)
            +" price expected="+expected.Price.ToString("0.########",CultureInfo.InvariantCulture)+" actual="+price.ToString("0.########",CultureInfo.InvariantCulture)
            +" trigger expected="+expected.TriggerPrice.ToString("0.########",CultureInfo.InvariantCulture)+" actual="+triggerPrice.ToString("0.########",CultureInfo.InvariantCulture)+".",
            false);
    }
    /// <summary>
    /// Returns the first listed order whose id matches exactly, or null for a blank id or no match.
    /// </summary>
    private static Order FindOrderById(string orderId)
    {
        if(string.IsNullOrWhiteSpace(orderId)) return null;
        return Core.Instance.Orders.FirstOrDefault(o=>GetId(o).Equals(orderId,StringComparison.Ordinal));
    }
    /// <summary>
    /// Returns the first member, in GetNames order, named OCO, OneCancelsOther or OneCancelOther
    /// (ignoring case), and throws when the enum has none of these.
    /// </summary>
    private static object ResolveOcoEnumValue(Type enumType)
    {
        foreach(string name in Enum.GetNames(enumType))
            if(name.Equals("OCO",StringComparison.OrdinalIgnoreCase) || name.Equals("OneCancelsOther",StringComparison.OrdinalIgnoreCase) || name.Equals("OneCancelOther",StringComparison.OrdinalIgnoreCase))
                return Enum.Parse(enumType,name);
        throw new InvalidOperationException("No OCO member found in "+enumType.FullName+".");
    }
}
}
