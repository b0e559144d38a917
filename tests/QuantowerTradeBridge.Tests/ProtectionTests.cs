using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace QuantowerTradeBridge.Tests;

/// <summary>The dead-man watchdog, reconciliation and the emergency stop-loss, run by the receiver's own loops.</summary>
public class ProtectionTests
{
    private static string Config(bool emergencySl, double riskValue = 0) =>
        @"{ ""LeaderPlatform"": ""NT8"", ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1, ""EmergencySlEnabled"": "
        + (emergencySl ? "true" : "false") + @", ""EmergencySlTicks"": 20, ""EmergencyRiskValue"": " + riskValue + " } ] }";

    /// <summary>Fast loops, and a dead-man timeout that stays out of the way unless a test sets it.</summary>
    private static BridgeHarness Create(string config, int deadManTimeoutMs = 60000)
    {
        var bridge = new BridgeHarness(config);
        bridge.Receiver.DeadManTimeoutMs = deadManTimeoutMs;
        bridge.Receiver.ReconcileIntervalMs = 100;
        bridge.Receiver.ReconcileGraceMs = 100;
        return bridge;
    }

    private static void StartWithControlCenter(BridgeHarness bridge)
    {
        bridge.Start();
        bridge.ActivateControlCenter();
    }

    /// <summary>The user's own trade on the account, as the host places it.</summary>
    private static void Place(string account, string symbol, Side side, double quantity) =>
        Assert.Equal(TradingOperationResultStatus.Success, BridgeHarness.Core.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account(account),
            Symbol = BridgeHarness.Symbol(symbol),
            Side = side,
            Quantity = quantity,
            OrderTypeId = OrderType.Market
        }).Status);

    private static void LeaderState(BridgeHarness bridge, string instrument, double net) =>
        bridge.Call("ProcessRawMessage", BridgeHarness.Message("STATE_SYNC", "SYNC", instrument, net >= 0 ? "BUY" : "SELL", 0, positionSync: net));

    private static int Alerts(BridgeHarness bridge, string code) => Regex.Matches(bridge.AuditText(), "ALERT severity=\\w+ code=" + code + " ").Count;

    private static Order[] EmergencyStops() =>
        BridgeHarness.Orders("SIM-F1").Where(o => o.Status == OrderStatus.Opened && o.Comment.Contains("EMERGENCY_SL")).ToArray();

    private static FollowerAccountProfile Profile(BridgeHarness bridge) =>
        ((FollowerAccountProfile[])bridge.Call("GetProfilesSnapshot")).Single();

    [Fact]
    public void SilencePastTheTimeoutFlattensTheFollowersOncePerArmedSpell()
    {
        using var bridge = Create(Config(emergencySl: false), deadManTimeoutMs: 300);
        Place("SIM-F1", "ES", Side.Buy, 1);
        bridge.Start();

        // A start arms the switch, and the silent leader gets the follower flattened.
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Net("SIM-F1", "ES") == 0, 3000));
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("FLATTEN_VERIFIED account=SIM-F1"), 3000));
        var audit = bridge.AuditText();
        Assert.Contains("HEARTBEAT_LOST silentMs=", audit);
        Assert.Contains("EMERGENCY_FLATTEN_DONE reason=Leader silent for", audit);
        Assert.Equal(1, Alerts(bridge, "HEARTBEAT_LOST"));

        // Disarmed: a new position outlives the silence, and heartbeats alone do not arm it again.
        Place("SIM-F1", "ES", Side.Buy, 1);
        bridge.Call("ProcessRawMessage", BridgeHarness.Message("HEARTBEAT", "HB", string.Empty, string.Empty, 0));
        Thread.Sleep(1200);
        Assert.Equal(1, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Contains("HEARTBEAT_RESTORED", bridge.AuditText());

        // An accepted leader message arms it, and the next silence flattens again.
        bridge.ActivateControlCenter();
        LeaderState(bridge, "NQ", 0);
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Net("SIM-F1", "ES") == 0, 3000));
        Assert.Equal(2, Alerts(bridge, "HEARTBEAT_LOST"));
    }

    [Fact]
    public void AFollowerThatDriftsFromTheLeaderIsAlertedOnceAndCorrectedBehindTheLicenceCheck()
    {
        using var bridge = Create(Config(emergencySl: false));
        Place("SIM-F1", "ES", Side.Buy, 2);
        StartWithControlCenter(bridge);
        LeaderState(bridge, "ES", 1);

        // ES 1 scales to 10 MES for the family; the follower's ES 2 is 20. The automatic correction
        // stops at the licence check.
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("LICENSE_BLOCK context=quantower_reconcile instrument=MES"), 3000));
        Thread.Sleep(500);
        Assert.Equal(1, Alerts(bridge, "POSITION_MISMATCH"));
        Assert.Contains("RECONCILE_MISMATCH account=SIM-F1 symbol=MES target=10 actual=20", bridge.AuditText());

        // Behind the check: the corrective order brings the family back to the leader's size.
        Order placed = null;
        BridgeHarness.Core.OrderAdded += order => placed ??= order;
        Assert.True((bool)bridge.Call("PlaceReconcileOrder", Profile(bridge), BridgeHarness.Account("SIM-F1"), BridgeHarness.Symbol("MES"), -10.0, "test"));
        Assert.Equal(OrderStatus.Filled, placed.Status);
        Assert.Equal(Side.Sell, placed.Side);
        Assert.EndsWith("|RECONCILE", placed.Comment);
        Assert.StartsWith("QTB-RECON-", placed.GroupId);
        Assert.Equal(-10, BridgeHarness.Net("SIM-F1", "MES"));

        // In line again: the mismatch is cleared and nothing more is raised.
        var pending = bridge.Get<ConcurrentDictionary<string, DateTime>>("pendingMismatchAlerts");
        Assert.True(BridgeHarness.WaitUntil(() => pending.IsEmpty, 2000));
        Assert.Equal(1, Alerts(bridge, "POSITION_MISMATCH"));
    }

    [Fact]
    public void AnIgnoredMismatchRaisesNothingUntilTheLeaderMoves()
    {
        using var bridge = Create(Config(emergencySl: false));
        bridge.Receiver.ReconcileGraceMs = 1000;
        bridge.Receiver.EnableAutoReconciliation = false;
        Place("SIM-F1", "ES", Side.Buy, 2);
        StartWithControlCenter(bridge);
        LeaderState(bridge, "ES", 1);

        var profile = Profile(bridge);
        var account = BridgeHarness.Account("SIM-F1");
        Assert.Equal("Ignoring the mismatch on MES until the leader's position changes.", bridge.Call("IgnoreAccountMismatches", profile, account, "test"));
        Thread.Sleep(1500);
        Assert.Equal(0, Alerts(bridge, "POSITION_MISMATCH"));

        LeaderState(bridge, "ES", 3);
        Assert.True(BridgeHarness.WaitUntil(() => Alerts(bridge, "POSITION_MISMATCH") == 1, 3000));

        // SynchronizeMismatch goes through the same corrective path, and so meets the licence check.
        Assert.Equal("MES: blocked by the licence check.", bridge.Call("SynchronizeAccountMismatches", profile, account, "test"));
        Assert.Contains("LICENSE_BLOCK context=quantower_synchronize", bridge.AuditText());
    }

    [Fact]
    public void ARecentFollowerChangeWaitsBeforeAMismatchIsRaised()
    {
        using var bridge = Create(Config(emergencySl: false));
        bridge.Receiver.EnableAutoReconciliation = false;
        StartWithControlCenter(bridge);
        Place("SIM-F1", "ES", Side.Buy, 2);
        LeaderState(bridge, "ES", 1);

        Thread.Sleep(1000);
        Assert.Equal(0, Alerts(bridge, "POSITION_MISMATCH"));

        // Once the change is old enough, the drift counts.
        var changes = bridge.Get<ConcurrentDictionary<string, long>>("recentFollowerPositionTicks");
        foreach (var key in changes.Keys)
        {
            changes[key] = DateTime.UtcNow.AddMinutes(-1).Ticks;
        }
        Assert.True(BridgeHarness.WaitUntil(() => Alerts(bridge, "POSITION_MISMATCH") == 1, 2000));
    }

    [Fact]
    public void AnUncoveredFollowerPositionGetsOneStopAfterTheDebounceAndLosesItWhenTheLeaderCoversIt()
    {
        using var bridge = Create(Config(emergencySl: true));
        StartWithControlCenter(bridge);
        Place("SIM-F1", "ES", Side.Buy, 1);

        // The position raises no further event; the loop sees it again once the 5 s have passed.
        Thread.Sleep(3000);
        Assert.Empty(EmergencyStops());
        Assert.True(BridgeHarness.WaitUntil(() => EmergencyStops().Length == 1, 4000));

        // Past the in-flight marker's 5 s the working stop alone keeps a second one away.
        var inFlight = bridge.Get<ConcurrentDictionary<string, long>>("EmergencySlInFlight");
        foreach (var key in inFlight.Keys)
        {
            inFlight[key] = DateTime.UtcNow.AddMinutes(-1).Ticks;
        }
        Thread.Sleep(400);
        Assert.Single(EmergencyStops());

        LeaderState(bridge, "ES", 1);
        Assert.True(BridgeHarness.WaitUntil(() => EmergencyStops().Length == 0, 2000));
        Assert.Equal(1, BridgeHarness.Net("SIM-F1", "ES"));
    }

    [Theory]
    [InlineData(0, 1, 4995.25)]   // no risk value: EmergencySlTicks, 20 ticks of 0.25 below 5000.25
    [InlineData(100, 2, 4999.25)] // 100 / (2 x 12.5 a tick) = 4 ticks
    public void TheStopDistanceComesFromTheRiskValueElseFromTheTicks(double riskValue, double quantity, double expectedTrigger)
    {
        using var bridge = Create(Config(emergencySl: true, riskValue));
        Place("SIM-F1", "ES", Side.Buy, quantity);
        // The debounce is taken as done, so the loop's first look places the stop.
        bridge.Get<ConcurrentDictionary<string, long>>("EmergencySlFirstSeen")["SIM-F1|SIM-F1|ES"] = DateTime.UtcNow.AddMinutes(-1).Ticks;
        StartWithControlCenter(bridge);

        Assert.True(BridgeHarness.WaitUntil(() => EmergencyStops().Length == 1, 2000));
        Assert.Equal(expectedTrigger, EmergencyStops()[0].TriggerPrice);
        Assert.Equal(quantity, EmergencyStops()[0].TotalQuantity);
    }
}
