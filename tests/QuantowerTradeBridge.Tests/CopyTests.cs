/*
 * Tests how leader trade messages turn into follower orders and positions. Msg round-trips a
 * message through the harness's JSON, so it matches what the pipe delivers. Submit calls
 * SubmitForAllFollowersSequential directly and bypasses the gate and licence check in front of it.
 * Pipe goes through ProcessRawMessage and is used for the gate itself, modify, cancel and flatten.
 * Started opens the Control Center gate before handing back the harness. Results are read from
 * platform orders, net positions and the audit log. The bracket tests poll or sleep because the
 * legs wait for the entry fill.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace QuantowerTradeBridge.Tests;

/// <summary>
/// Copying leader orders to the followers (SIM-F1 x1, SIM-F2 x0.5). The licence stand-in always
/// refuses, so copies are started behind its gate, at SubmitForAllFollowersSequential.
/// </summary>
public class CopyTests
{
    /// <summary>
    /// Every message is for ES. parent ties a bracket leg to its entry's leader order id.
    /// </summary>
    private static TradeMessage Msg(string action, string id, string side, double qty, string type = "MARKET", double limit = 0, double stop = 0, string parent = "") =>
        TradeMessageJson.Deserialize(BridgeHarness.Message(action, id, "ES", side, qty, type, limit, stop, parent));

    private static BridgeHarness Started(string config = BridgeHarness.DefaultConfig)
    {
        var bridge = new BridgeHarness(config);
        bridge.Start();
        bridge.ActivateControlCenter();
        return bridge;
    }

    private static void Submit(BridgeHarness bridge, TradeMessage message) => bridge.Call("SubmitForAllFollowersSequential", message);

    private static void Pipe(BridgeHarness bridge, TradeMessage message) => bridge.Call("ProcessRawMessage", TradeMessageJson.Serialize(message));

    /// <summary>
    /// Single throws unless the account has exactly one order on that symbol.
    /// </summary>
    private static Order Single(string account, string symbol) => BridgeHarness.Orders(account).Single(o => o.Symbol.Name == symbol);

    /// <summary>
    /// SIM-F2 at x0.5 gets half the leader's size, in ES value. With 1 lot that is 0.5 ES, which
    /// becomes 5 MES. With 3 lots it is 1.5 ES, which becomes 1 ES plus 5 MES. With 3 lots and
    /// NoMixedContracts it becomes 2 ES and no MES.
    /// </summary>
    [Theory]
    [InlineData(1, false, 0, 5)]
    [InlineData(3, false, 1, 5)]
    [InlineData(3, true, 2, 0)]
    public void SubmitBehindTheLicenceGateScalesToEachFollower(double leaderQty, bool noMixed, double f2Es, double f2Mes)
    {
        using var bridge = Started(@"{ ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 },
            { ""AccountID"": ""SIM-F2"", ""Multiplier"": 0.5, ""NoMixedContracts"": " + noMixed.ToString().ToLowerInvariant() + " } ] }");

        Submit(bridge, Msg("SUBMIT", "L1", "BUY", leaderQty));

        Assert.Equal(leaderQty, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Equal(f2Es, BridgeHarness.Net("SIM-F2", "ES"));
        Assert.Equal(f2Mes, BridgeHarness.Net("SIM-F2", "MES"));
        // The leader account itself never receives a copy.
        Assert.Equal(0, BridgeHarness.Net("SIM-LEADER", "ES"));
    }

    [Fact]
    public void PipeMessagesAreGatedAndASubmitStopsAtTheLicence()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();

        // Until the Control Center is active, order messages are dropped unseen.
        Pipe(bridge, Msg("SUBMIT", "L0", "BUY", 1));
        bridge.ActivateControlCenter();
        // Malformed JSON must not throw, because Call would pass any exception on to the test.
        bridge.Call("ProcessRawMessage", "{ not a message");
        var stale = Msg("SUBMIT", "L1", "BUY", 1);
        // Ten seconds old is old enough for the receiver to drop the message as stale. The test
        // expects a STALE_DROP line and no RX line.
        stale.TimestampTicks = DateTime.UtcNow.AddSeconds(-10).Ticks;
        Pipe(bridge, stale);
        Assert.DoesNotContain("RX ", bridge.AuditText());
        Assert.Contains("STALE_DROP action=SUBMIT leaderOrder=L1", bridge.AuditText());

        Pipe(bridge, Msg("SUBMIT", "L2", "BUY", 1));
        var audit = bridge.AuditText();
        // A fresh message reaches the licence check and is blocked there, so no order or position
        // exists on any account.
        Assert.Contains("LICENSE_BLOCK context=quantower_submit instrument=ES", audit);
        Assert.Contains("code=LICENSE_INVALID", audit);
        Assert.DoesNotContain("leaderOrder=L0", audit);
        Assert.Empty(BridgeHarness.Core.Orders);
        Assert.Empty(BridgeHarness.Core.Positions);
    }

    /// <summary>
    /// The stop and target wait until the follower holds the entry's position; then a fill of one
    /// cancels the other, by the platform's own OCO or by the fallback OCO watchdog.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BracketFollowsTheEntryFillAndOneLegCancelsTheOther(bool nativeOco)
    {
        using var bridge = Started(@"{ ""NativeOcoEnabled"": " + nativeOco.ToString().ToLowerInvariant() + @", ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 } ] }");
        Submit(bridge, Msg("SUBMIT", "E1", "BUY", 1, "LIMIT", limit: 4990));
        Submit(bridge, Msg("SUBMIT", "S1", "SELL", 1, "STOP", stop: 4980, parent: "E1"));
        Submit(bridge, Msg("SUBMIT", "T1", "SELL", 1, "LIMIT", limit: 5010, parent: "E1"));
        // The sleep gives the receiver time to act on the legs. Only the entry order exists
        // afterwards, because the stop and target are held until the follower holds a position.
        Thread.Sleep(800);
        Assert.Single(BridgeHarness.Orders("SIM-F1"));

        BridgeHarness.Core.FillOrder(Single("SIM-F1", "ES"));
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Orders("SIM-F1").Length == 2));
        var stop = BridgeHarness.Orders("SIM-F1").Single(o => o.OrderTypeId == OrderType.Stop);
        var target = BridgeHarness.Orders("SIM-F1").Single(o => o.OrderTypeId == OrderType.Limit);
        Assert.Equal((4980d, 5010d, Side.Sell), (stop.TriggerPrice, target.Price, target.Side));
        // The audit marker shows which OCO path took charge of the legs: the native OCO map or the
        // fallback watchdog.
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains(nativeOco ? "BRACKET_OCO_MAP_RESOLVED" : "FALLBACK_OCO_WATCH")));

        // Filling the target must cancel the stop. Only the fallback watchdog logs the cancel with
        // STOP as the survivor.
        BridgeHarness.Core.FillOrder(target);
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Orders("SIM-F1").Length == 0));
        Assert.Equal(OrderStatus.Cancelled, stop.Status);
        Assert.Equal(0, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Equal(!nativeOco, bridge.AuditText().Contains("FALLBACK_OCO_CANCEL account=SIM-F1 parent=E1 survivor=STOP"));
    }

    [Fact]
    public void ASecondBracketOfTheSameEntryIsPlacedBesideTheFirst()
    {
        using var bridge = Started(@"{ ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 } ] }");
        // The 2-lot entry gets two 1-lot brackets. After the fill, four working orders (two stops
        // and two targets) show that the second bracket did not replace the first.
        Submit(bridge, Msg("SUBMIT", "E1", "BUY", 2, "LIMIT", limit: 4990));
        Submit(bridge, Msg("SUBMIT", "S1", "SELL", 1, "STOP", stop: 4980, parent: "E1"));
        Submit(bridge, Msg("SUBMIT", "T1", "SELL", 1, "LIMIT", limit: 5010, parent: "E1"));
        Submit(bridge, Msg("SUBMIT", "S2", "SELL", 1, "STOP", stop: 4970, parent: "E1"));
        Submit(bridge, Msg("SUBMIT", "T2", "SELL", 1, "LIMIT", limit: 5020, parent: "E1"));

        BridgeHarness.Core.FillOrder(Single("SIM-F1", "ES"));
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Orders("SIM-F1").Length == 4));
        Assert.Equal(new[] { 4970d, 4980d }, BridgeHarness.Orders("SIM-F1").Where(o => o.OrderTypeId == OrderType.Stop).Select(o => o.TriggerPrice).OrderBy(p => p));
    }

    [Fact]
    public void ModifyMovesTheCopiesAndCancelRemovesThem()
    {
        using var bridge = Started();
        Submit(bridge, Msg("SUBMIT", "L1", "BUY", 1, "LIMIT", limit: 4990));
        var f1 = Single("SIM-F1", "ES");
        var f2 = Single("SIM-F2", "MES");

        // SIM-F2's 5 MES stays at 5 MES at the new price. Assert.Same shows SIM-F1's order was
        // modified in place and not replaced by a new object.
        Pipe(bridge, Msg("MODIFY", "L1", "BUY", 1, "LIMIT", limit: 4985));
        Assert.Equal((4985d, 1d), (Single("SIM-F1", "ES").Price, f1.TotalQuantity));
        Assert.Equal((4985d, 5d), (Single("SIM-F2", "MES").Price, f2.TotalQuantity));
        Assert.Same(f1, Single("SIM-F1", "ES"));

        Pipe(bridge, Msg("CANCEL", "L1", "BUY", 1, "LIMIT", limit: 4985));
        Assert.Empty(BridgeHarness.Orders("SIM-F1"));
        Assert.Empty(BridgeHarness.Orders("SIM-F2"));
        // Map keys take the form leaderOrder|account|symbol, as seen in the MAP_FORGET line, so
        // cancelling L1 must remove every key with the L1| prefix.
        Assert.DoesNotContain(bridge.Get<ConcurrentDictionary<string, string>>("OrderIdMap").Keys, key => key.StartsWith("L1|"));
    }

    [Fact]
    public void ModifyThatChangesTheContractMixRebuildsTheOrderSet()
    {
        using var bridge = Started();
        Submit(bridge, Msg("SUBMIT", "L1", "BUY", 1, "LIMIT", limit: 4990));
        var f1 = Single("SIM-F1", "ES");
        var f2Micro = Single("SIM-F2", "MES");

        // 2 ES at x0.5 is one clean ES: the 5 MES order makes way for a 1 ES order.
        Pipe(bridge, Msg("MODIFY", "L1", "BUY", 2, "LIMIT", limit: 4990));

        Assert.Equal(OrderStatus.Cancelled, f2Micro.Status);
        var f2 = BridgeHarness.Orders("SIM-F2").Single();
        Assert.Equal(("ES", 1d, 4990d), (f2.Symbol.Name, f2.TotalQuantity, f2.Price));
        // SIM-F1 stays on ES, so its order object is resized from 1 to 2 in place and logs no
        // rebuild.
        Assert.Same(f1, Single("SIM-F1", "ES"));
        Assert.Equal(2, f1.TotalQuantity);
        Assert.Contains("REBUILD_ORDER_SET account=SIM-F2 leaderOrder=L1", bridge.AuditText());
        Assert.DoesNotContain("REBUILD_ORDER_SET account=SIM-F1", bridge.AuditText());
    }

    [Fact]
    public void ModifyNeverPlacesACopyThatIsNotWorking()
    {
        using var bridge = Started();
        Submit(bridge, Msg("SUBMIT", "L1", "BUY", 1, "LIMIT", limit: 4990));
        // Once filled, SIM-F1's copy is no longer working, so a later modify cannot move it.
        BridgeHarness.Core.FillOrder(Single("SIM-F1", "ES"));

        Pipe(bridge, Msg("MODIFY", "L1", "BUY", 2, "LIMIT", limit: 4985));
        // L9 was never submitted, so there is no mapping for it to modify.
        Pipe(bridge, Msg("MODIFY", "L9", "BUY", 1, "LIMIT", limit: 4985));

        // SIM-F1 gets no new order and keeps its long 1. SIM-F2's still-working copy moves to 4985
        // as a single ES order, because 2 lots at x0.5 is 1 ES.
        Assert.Empty(BridgeHarness.Orders("SIM-F1"));
        Assert.Equal(1, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Equal(("ES", 4985d), (BridgeHarness.Orders("SIM-F2").Single().Symbol.Name, BridgeHarness.Orders("SIM-F2").Single().Price));
        var audit = bridge.AuditText();
        Assert.Contains("MAP_FORGET key=L1|SIM-F1|ES reason=order_not_working", audit);
        Assert.Contains("MODIFY_SKIPPED_NOT_MAPPED account=SIM-F1 leaderOrder=L1", audit);
        Assert.Contains("MODIFY_SKIPPED_NOT_MAPPED account=SIM-F2 leaderOrder=L9", audit);
    }

    [Fact]
    public void CancelDropsABracketLegStillWaitingForThePosition()
    {
        using var bridge = Started(@"{ ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 } ] }");
        Submit(bridge, Msg("SUBMIT", "E1", "BUY", 1, "LIMIT", limit: 4990));
        Submit(bridge, Msg("SUBMIT", "S1", "SELL", 1, "STOP", stop: 4980, parent: "E1"));
        Submit(bridge, Msg("SUBMIT", "T1", "SELL", 1, "LIMIT", limit: 5010, parent: "E1"));

        // The target is cancelled while it is still held for the position, before the entry fills.
        Pipe(bridge, Msg("CANCEL", "T1", "SELL", 1, "LIMIT", limit: 5010, parent: "E1"));
        BridgeHarness.Core.FillOrder(Single("SIM-F1", "ES"));

        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Orders("SIM-F1").Length > 0));
        // The extra sleep gives a wrongly kept target time to appear, so the test can check that
        // only the stop was placed.
        Thread.Sleep(600);
        Assert.Equal(OrderType.Stop, BridgeHarness.Orders("SIM-F1").Single().OrderTypeId);
    }

    [Fact]
    public void FlattenLeavesEveryFollowerFlatAndTheLeaderAlone()
    {
        using var bridge = Started();
        Submit(bridge, Msg("SUBMIT", "L1", "BUY", 1));
        // L1 is a market order, so it fills at once: SIM-F1 long 1 ES and SIM-F2 long 5 MES. L2
        // leaves working limit sells on both followers. Those two and the leader's own limit make
        // three orders.
        Submit(bridge, Msg("SUBMIT", "L2", "SELL", 2, "LIMIT", limit: 5020));
        var leaderOrder = BridgeHarness.Core.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account("SIM-LEADER"), Symbol = BridgeHarness.Symbol("ES"), Side = Side.Buy, Quantity = 1, OrderTypeId = OrderType.Limit, Price = 4950
        });
        Assert.Equal(3, BridgeHarness.Core.Orders.Count());

        Pipe(bridge, Msg("FLATTEN", "F", "BUY", 0));

        // Only the leader's order survives the flatten. Every follower order is cancelled and
        // every follower position is closed.
        Assert.Equal(leaderOrder.OrderId, BridgeHarness.Core.Orders.Single().Id);
        Assert.Empty(BridgeHarness.Core.Positions);
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("FLATTEN_VERIFIED account=SIM-F2")));
        // SIM-F2's half-size position is closed on MES, 5 contracts.
        Assert.Contains("CLOSE_POSITION account=SIM-F2 symbol=MES qty=5 ", bridge.AuditText());
        Assert.Contains("EMERGENCY_FLATTEN_DONE reason=Leader requested FLATTEN.", bridge.AuditText());
    }

    [Theory]
    [InlineData("Failure: Invalid limit price 0", false, PlaceRetryPolicy.Decision.DoNotRetry)]
    [InlineData("Failure: Request timeout", false, PlaceRetryPolicy.Decision.CheckExistingThenRetry)]
    [InlineData("Failure: Request timed out", true, PlaceRetryPolicy.Decision.DoNotRetry)]
    public void RetryPolicyRetriesOnlyAnAmbiguousNonMarketRequest(string result, bool isMarket, PlaceRetryPolicy.Decision expected)
    {
        Assert.Equal(expected, PlaceRetryPolicy.Decide(result, isMarket));
        Assert.Equal(!result.Contains("Invalid"), PlaceRetryPolicy.IsAmbiguous(result));
    }
}
