using System;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace QuantowerTradeBridge.Tests;

/// <summary>Quantower-leader mode: SIM-LEADER is a local account whose orders and positions are mirrored.</summary>
public class LeaderTests
{
    private const string LeaderConfig = @"{ ""LeaderPlatform"": ""Quantower"", ""LeaderAccount"": ""SIM-LEADER"", ""Followers"": [
        { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 }, { ""AccountID"": ""SIM-F2"", ""Multiplier"": 0.5 } ] }";

    private static BridgeHarness StartLeader()
    {
        var bridge = new BridgeHarness(LeaderConfig);
        bridge.Start();
        bridge.ActivateControlCenter();
        return bridge;
    }

    private static Order Place(string account, Side side, double qty, string type, double price = 0, string comment = "")
    {
        // A market order has left the order list by the time PlaceOrder returns, so the order is
        // taken from the OrderAdded event.
        Order added = null;
        Action<Order> grab = o => added ??= o;
        BridgeHarness.Core.OrderAdded += grab;
        var result = BridgeHarness.Core.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account(account),
            Symbol = BridgeHarness.Symbol("ES"),
            Side = side,
            Quantity = qty,
            OrderTypeId = type,
            Price = type == OrderType.Limit ? price : 0,
            TriggerPrice = type == OrderType.Stop ? price : 0,
            Comment = comment
        });
        BridgeHarness.Core.OrderAdded -= grab;
        Assert.Equal(TradingOperationResultStatus.Success, result.Status);
        return added;
    }

    private static TradeMessage ReadUntil(StreamReader reader, Func<TradeMessage, bool> wanted)
    {
        while (true)
        {
            var line = reader.ReadLine() ?? throw new EndOfStreamException("reverse pipe closed");
            var message = TradeMessageJson.Deserialize(line);
            if (wanted(message))
            {
                return message;
            }
        }
    }

    [Fact]
    public void LeaderOrderGoesToTheReversePipeAndIsCopiedScaledBehindTheLicenceGate()
    {
        using var server = new NamedPipeServerStream("QuantowerTradeBridgeReversePipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var bridge = StartLeader();
        Assert.True(server.WaitForConnectionAsync().Wait(5000));
        using var reader = new StreamReader(server);

        // While the leader is idle the peer gets heartbeats.
        Assert.Equal(OrderAction.HEARTBEAT, ReadUntil(reader, m => true).Action);

        var leaderOrder = Place("SIM-LEADER", Side.Buy, 2, OrderType.Limit, 4990);
        var submit = ReadUntil(reader, m => m.Action != OrderAction.HEARTBEAT);
        Assert.Equal(OrderAction.SUBMIT, submit.Action);
        Assert.Equal(leaderOrder.Id, submit.LeaderOrderID);
        Assert.Equal(("ES", "BUY", 2d, TargetOrderType.LIMIT, 4990d), (submit.Instrument, submit.Side, submit.Quantity, submit.OrderType, submit.LimitPrice));

        // The copy path stops at the licence gate (the stand-in always refuses) ...
        Assert.Contains("LICENSE_BLOCK context=quantower_submit instrument=ES", bridge.AuditText());
        Assert.Empty(BridgeHarness.Orders("SIM-F1"));

        // ... and behind it the same message places the scaled copies.
        bridge.Call("SubmitForAllFollowersSequential", submit);
        var f1 = Assert.Single(BridgeHarness.Orders("SIM-F1"));
        var f2 = Assert.Single(BridgeHarness.Orders("SIM-F2"));
        Assert.Equal((Side.Buy, 2d, 4990d), (f1.Side, f1.TotalQuantity, f1.Price));
        Assert.Equal((Side.Buy, 1d, 4990d), (f2.Side, f2.TotalQuantity, f2.Price));

        // Moving the leader order's price sends MODIFY at the new price.
        BridgeHarness.Core.ModifyOrder(leaderOrder, price: 4985);
        Assert.Contains("Q_LEADER_TX action=MODIFY leaderOrder=" + leaderOrder.Id + " symbol=ES qty=2", bridge.AuditText());
    }

    [Fact]
    public void AMessageWhoseWriteFailsOnADroppedPeerGoesToTheNextPeer()
    {
        var first = new NamedPipeServerStream("QuantowerTradeBridgeReversePipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var bridge = StartLeader();
        Assert.True(first.WaitForConnectionAsync().Wait(5000));
        new StreamReader(first).ReadLine();
        // The peer goes away just after a heartbeat, so the next write, the leader's order, fails.
        first.Dispose();
        var leaderOrder = Place("SIM-LEADER", Side.Buy, 1, OrderType.Limit, 4990);

        using var next = new NamedPipeServerStream("QuantowerTradeBridgeReversePipe", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        Assert.True(next.WaitForConnectionAsync().Wait(5000));
        using var reader = new StreamReader(next);
        var read = System.Threading.Tasks.Task.Run(() => ReadUntil(reader, m => m.Action != OrderAction.HEARTBEAT));
        Assert.True(read.Wait(3000));
        Assert.Equal((OrderAction.SUBMIT, leaderOrder.Id), (read.Result.Action, read.Result.LeaderOrderID));
        Assert.Contains("REVERSE_PIPE_WAIT", bridge.AuditText());
    }

    [Fact]
    public void AFilledLeaderOrderIsNotSentAsCancelButACancelledOneIs()
    {
        using var bridge = StartLeader();
        var filled = Place("SIM-LEADER", Side.Buy, 1, OrderType.Limit, 4990);
        var cancelled = Place("SIM-LEADER", Side.Buy, 2, OrderType.Stop, 5010);
        BridgeHarness.Core.FillOrder(filled);
        // The broker reports a partial fill of the stop before its remainder is cancelled.
        typeof(Order).GetProperty("FilledQuantity").SetValue(cancelled, 1d);
        typeof(Order).GetProperty("AveragePrice").SetValue(cancelled, 5010d);
        BridgeHarness.Core.CancelOrder(cancelled);

        var audit = bridge.AuditText();
        Assert.Contains("Q_LEADER_CANCEL_SUPPRESS_FILLED leaderOrder=" + filled.Id, audit);
        Assert.DoesNotContain("action=CANCEL leaderOrder=" + filled.Id + " ", audit);
        Assert.DoesNotContain("action=MODIFY leaderOrder=" + filled.Id + " ", audit);
        Assert.Contains("Q_LEADER_TX action=CANCEL leaderOrder=" + cancelled.Id + " ", audit);
        // The fill is reported with the leader's new net.
        Assert.Contains("Q_LEADER_TX action=STATE_SYNC leaderOrder=QPOS-", audit);
        Assert.Equal(1d, bridge.Get<System.Collections.Concurrent.ConcurrentDictionary<string, double>>("leaderNetPositionsByInstrument")["ES"]);
    }

    [Fact]
    public void APositionChangeCoveredByALeaderEntrySendsNoSyntheticOrderAndBridgeOrdersAreNotLeaderOrders()
    {
        using var bridge = StartLeader();
        var entry = Place("SIM-LEADER", Side.Buy, 1, OrderType.Market);
        var audit = bridge.AuditText();
        Assert.Contains("Q_LEADER_TX action=SUBMIT leaderOrder=" + entry.Id + " ", audit);
        Assert.Contains("Q_LEADER_POSITION_DELTA_COVERED instrument=ES delta=1 covered=1 net=1", audit);
        Assert.DoesNotContain("Q_LEADER_SYNTH_MARKET_ENTRY", audit);

        // An order the bridge placed itself on the leader account is no leader order; the position
        // change it makes is explained by no leader entry, so it goes out as a synthetic market order.
        var own = Place("SIM-LEADER", Side.Buy, 2, OrderType.Market, comment: "QTB|X1|SIM-LEADER");
        audit = bridge.AuditText();
        Assert.DoesNotContain("leaderOrder=" + own.Id + " ", audit);
        Assert.Matches("Q_LEADER_SYNTH_MARKET_ENTRY leaderOrder=QPOSMKT-\\S+ instrument=ES side=BUY qty=2 net=3", audit);
    }

    [Fact]
    public void LeaderFlatCleanupCleansTheFollowersOnceAfterTheGraceTime()
    {
        using var bridge = StartLeader();
        bridge.Set("leaderFlatCleanupGraceMs", 300);
        Place("SIM-LEADER", Side.Buy, 1, OrderType.Market);
        // Leftovers on a follower: a position and a working order.
        Place("SIM-F1", Side.Buy, 1, OrderType.Market);
        Place("SIM-F1", Side.Sell, 1, OrderType.Limit, 5100);
        var leaderEntry = Place("SIM-LEADER", Side.Buy, 1, OrderType.Limit, 4900);
        var leaderExit = Place("SIM-LEADER", Side.Sell, 1, OrderType.Limit, 5000);

        // While the leader holds a position or a working order, nothing is cleaned.
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        BridgeHarness.Core.FillOrder(leaderExit);
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        Thread.Sleep(400);
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        Assert.Equal(1d, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Single(BridgeHarness.Orders("SIM-F1"));

        BridgeHarness.Core.CancelOrder(leaderEntry);
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        Assert.Single(BridgeHarness.Orders("SIM-F1"));

        // Flat for the grace time: the follower is cleaned up, once.
        Thread.Sleep(400);
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        Assert.Equal(0d, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Empty(BridgeHarness.Orders("SIM-F1"));
        Place("SIM-F1", Side.Buy, 1, OrderType.Market);
        Thread.Sleep(400);
        bridge.Call("CheckQuantowerLeaderFlatCleanup");
        Assert.Equal(1d, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Single(Regex.Matches(bridge.AuditText(), "Q_LEADER_FLAT_CLEANUP account=SIM-LEADER"));
    }

    [Fact]
    public void AnInstrumentFlattenedUnderAHoldingLeaderIsDetachedUntilTheLeaderIsFlat()
    {
        using var bridge = StartLeader();
        Place("SIM-LEADER", Side.Buy, 2, OrderType.Market);
        bridge.Call("EmergencyFlatten", "test");

        // A partial close by the leader is not mirrored onto the flattened followers.
        var partial = Place("SIM-LEADER", Side.Sell, 1, OrderType.Market);
        var audit = bridge.AuditText();
        Assert.Contains("Q_LEADER_DETACH instrument=ES leaderQty=2 reason=test", audit);
        Assert.Contains("Q_LEADER_SKIP detached_after_flatten action=SUBMIT leaderOrder=" + partial.Id + " ", audit);

        // Once the leader is flat, its next order is copied again.
        Place("SIM-LEADER", Side.Sell, 1, OrderType.Market);
        var next = Place("SIM-LEADER", Side.Buy, 1, OrderType.Limit, 4990);
        audit = bridge.AuditText();
        Assert.Contains("Q_LEADER_REATTACH instrument=ES", audit);
        Assert.Contains("Q_LEADER_TX action=SUBMIT leaderOrder=" + next.Id + " ", audit);
    }

    [Theory]
    [InlineData("market market", TargetOrderType.MARKET)]
    [InlineData("limit limit", TargetOrderType.LIMIT)]
    [InlineData("stop stop", TargetOrderType.STOP)]
    [InlineData("stoplimit stop limit", TargetOrderType.STOP)]
    public void LeaderOrderTypeTextMapsToTheCopiedType(string text, TargetOrderType expected)
    {
        Assert.Equal(expected, LeaderOrderTypeClassifier.FromTypeText(text));
    }
}
