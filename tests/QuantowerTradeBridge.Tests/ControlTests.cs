/*
 * Tests the receiver's link to the Control Center. A heartbeat file opens or closes the gate for
 * inbound leader messages. JSON command files dropped in the command directory are carried out,
 * acknowledged in the acks file and moved elsewhere. The receiver also writes a status file and an
 * alerts file. Each test writes the files the Control Center would write and then polls with
 * WaitUntil, because the receiver's control loop picks them up asynchronously. Place puts orders
 * directly on the platform, so followers have positions and working orders to flatten or report.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace QuantowerTradeBridge.Tests;

/// <summary>The Control Center link: heartbeat gate, command files and acks, status and alerts files.</summary>
public class ControlTests
{
    /// <summary>
    /// A created value of -1 stamps the command with the current time, and any other value lets a
    /// test backdate it. The path is returned so the caller can watch for the file being moved.
    /// </summary>
    private static string WriteCommand(string file, string id, string action, string account = "", string platform = "Quantower", long created = -1)
    {
        Directory.CreateDirectory(TradeBridgePaths.QuantowerCommandDirectory);
        var path = Path.Combine(TradeBridgePaths.QuantowerCommandDirectory, file);
        File.WriteAllText(path, JsonSerializer.Serialize(new
        {
            CommandId = id,
            CreatedUtcTicks = created < 0 ? DateTime.UtcNow.Ticks : created,
            Platform = platform,
            Action = action,
            AccountID = account,
            Reason = "test"
        }));
        return path;
    }

    /// <summary>CommandId -> (Status, Message) from the acks file.</summary>
    private static Dictionary<string, (string Status, string Message)> Acks()
    {
        var acks = new Dictionary<string, (string, string)>();
        // A missing file, or a missing folder, raises an IOException subtype, so before the first
        // ack this returns an empty map. If a CommandId appears twice, its last entry wins.
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(TradeBridgePaths.QuantowerCommandAckPath));
            foreach (var ack in doc.RootElement.GetProperty("Acknowledgements").EnumerateArray())
            {
                acks[ack.GetProperty("CommandId").GetString()] = (ack.GetProperty("Status").GetString(), ack.GetProperty("Message").GetString());
            }
        }
        catch (IOException)
        {
        }
        return acks;
    }

    /// <summary>
    /// Returns null while the command has no ack.
    /// </summary>
    private static string AckStatus(string id) => Acks().TryGetValue(id, out var ack) ? ack.Status : null;

    private static Order Place(string account, string side, double qty, string type = OrderType.Market, double price = 0)
    {
        // Every order goes on ES, and a price is passed only for limit orders.
        var id = Core.Instance.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account(account),
            Symbol = BridgeHarness.Symbol("ES"),
            Side = side == "buy" ? Side.Buy : Side.Sell,
            Quantity = qty,
            OrderTypeId = type,
            Price = type == OrderType.Limit ? price : 0
        }).OrderId;
        // FirstOrDefault returns null if the platform no longer lists the order by the time of the
        // lookup.
        return Core.Instance.Orders.FirstOrDefault(o => o.Id == id);
    }

    [Fact]
    public void InboundOrdersAreDroppedWithoutHeartbeatAndFlowWithAFreshActiveOne()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        // The status file shows that the control loop has made a pass without a heartbeat.
        Assert.True(BridgeHarness.WaitUntil(() => File.Exists(TradeBridgePaths.QuantowerStatusPath)));

        // The gate is closed, so the test expects the message to leave no trace in the audit log
        // at all.
        bridge.Call("ProcessRawMessage", BridgeHarness.Message("SUBMIT", "L-DROPPED", "ES", "BUY", 1));
        Assert.DoesNotContain("L-DROPPED", bridge.AuditText());

        BridgeHarness.WriteHeartbeat(true, DateTime.UtcNow);
        // Waiting for the logged transition makes sure the gate is open before the second message
        // is sent.
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("CONTROL_CENTER active=True")));
        bridge.Call("ProcessRawMessage", BridgeHarness.Message("SUBMIT", "L-PASSED", "ES", "BUY", 1));
        var audit = bridge.AuditText();
        Assert.Contains("RX ", audit);
        Assert.Contains("L-PASSED", audit);
        // The message passes the gate and is then stopped at the licence check, which the audit
        // log records.
        Assert.Contains("LICENSE_BLOCK", audit);
        // A message dropped while the gate was closed is not replayed once it opens.
        Assert.DoesNotContain("L-DROPPED", audit);
    }

    /// <summary>
    /// Case one is an active heartbeat that is 60 seconds old. Case two is a fresh heartbeat that
    /// reports the Control Center as inactive. Either one must close the gate.
    /// </summary>
    [Theory]
    [InlineData(true, 60)]
    [InlineData(false, 0)]
    public void AStaleOrInactiveHeartbeatClosesTheGate(bool isActive, int ageSeconds)
    {
        using var bridge = new BridgeHarness();
        // The heartbeat is written before Start, so the receiver's first pass opens the gate.
        BridgeHarness.WriteHeartbeat(true, DateTime.UtcNow);
        bridge.Start();
        Assert.True(BridgeHarness.WaitUntil(() => bridge.Get<bool>("isControlCenterActive")));

        BridgeHarness.WriteHeartbeat(isActive, DateTime.UtcNow.AddSeconds(-ageSeconds));
        Assert.True(BridgeHarness.WaitUntil(() => !bridge.Get<bool>("isControlCenterActive")));
        Assert.Contains("CONTROL_CENTER active=False", bridge.AuditText());
        bridge.Call("ProcessRawMessage", BridgeHarness.Message("SUBMIT", "L-LATE", "ES", "BUY", 1));
        Assert.DoesNotContain("L-LATE", bridge.AuditText());
    }

    [Fact]
    public void FlattenAccountCommandRunsOnceIsAcknowledgedAndMoved()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Place("SIM-F1", "buy", 2);
        Place("SIM-F1", "sell", 1, OrderType.Limit, 5010);
        Place("SIM-F2", "buy", 1);
        // While the flatten runs, the ack file must already say Accepted.
        string ackDuringFlatten = null;
        // The handler runs on every order removal, but ??= keeps only the first reading. That
        // captures the ack status at the moment the flatten begins cancelling orders.
        Core.Instance.OrderRemoved += _ => ackDuringFlatten ??= AckStatus("cmd-1");

        var file = WriteCommand("flatten.json", "cmd-1", "FlattenAccount", "SIM-F1");
        Assert.True(BridgeHarness.WaitUntil(() => AckStatus("cmd-1") == "Completed"));
        Assert.Equal("Accepted", ackDuringFlatten);
        // SIM-F1's long 2 has been closed and its working limit sell cancelled. SIM-F2's long 1 is
        // untouched because the command names only SIM-F1.
        Assert.Equal(0, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Empty(BridgeHarness.Orders("SIM-F1").Where(o => o.Status == OrderStatus.Opened));
        Assert.Equal(1, BridgeHarness.Net("SIM-F2", "ES"));
        Assert.True(BridgeHarness.WaitUntil(() => !File.Exists(file)));
        // The processed file keeps its original name in the processed directory.
        Assert.True(File.Exists(Path.Combine(TradeBridgePaths.QuantowerProcessedCommandDirectory, "flatten.json")));

        // The same command again, under another file name: moved, not carried out a second time.
        Place("SIM-F1", "buy", 3);
        var again = WriteCommand("flatten-again.json", "cmd-1", "FlattenAccount", "SIM-F1");
        Assert.True(BridgeHarness.WaitUntil(() => !File.Exists(again)));
        Assert.Equal(3, BridgeHarness.Net("SIM-F1", "ES"));
        Assert.Contains("COMMAND_DUPLICATE id=cmd-1", bridge.AuditText());
    }

    [Fact]
    public void StatusFileListsAFollowersPositionAndWorkingOrder()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Place("SIM-F1", "buy", 2);
        var limit = Place("SIM-F1", "sell", 1, OrderType.Limit, 5010);

        JsonElement f1 = default;
        // The loop retries until the limit order shows in the file. An IOException while the file
        // is being rewritten counts as not yet.
        Assert.True(BridgeHarness.WaitUntil(() =>
        {
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(TradeBridgePaths.QuantowerStatusPath));
                // Clone detaches the element from the JsonDocument, which is disposed when the
                // lambda ends.
                f1 = doc.RootElement.GetProperty("Accounts").EnumerateArray().Single(a => a.GetProperty("AccountID").GetString() == "SIM-F1").Clone();
                return f1.GetProperty("Orders").GetArrayLength() == 1;
            }
            catch (IOException)
            {
                return false;
            }
        }));
        Assert.True(f1.GetProperty("IsConfiguredFollower").GetBoolean());
        Assert.True(f1.GetProperty("IsCopyEnabled").GetBoolean());
        var position = f1.GetProperty("Positions").EnumerateArray().Single();
        Assert.Equal("ES", position.GetProperty("Instrument").GetString());
        Assert.Equal("Long", position.GetProperty("Side").GetString());
        Assert.Equal(2, position.GetProperty("Quantity").GetDouble());
        // The market buy filled at the ask, one tick above the 5000 bid.
        Assert.Equal(5000.25, position.GetProperty("AveragePrice").GetDouble());
        // Marked at the bid, 5000: a quarter point below the entry on 2 contracts at $50 a point.
        Assert.Equal(-25, position.GetProperty("UnrealizedPnl").GetDouble(), 6);
        var order = f1.GetProperty("Orders")[0];
        Assert.Equal(limit.Id, order.GetProperty("OrderID").GetString());
        Assert.Equal("Sell", order.GetProperty("Side").GetString());
        Assert.Equal("Limit", order.GetProperty("OrderType").GetString());
        Assert.Equal(5010, order.GetProperty("LimitPrice").GetDouble());

        var status = File.ReadAllText(TradeBridgePaths.QuantowerStatusPath);
        // An exact substring match also checks property order. The leader account is reported, but
        // it is not flagged as a configured follower.
        Assert.Contains("\"AccountID\":\"SIM-LEADER\",\"DisplayName\":\"SIM-LEADER\",\"IsConfiguredFollower\":false", status);
        Assert.Contains("\"IsRunning\":true", status);
    }

    [Fact]
    public void CriticalAlertReachesTheAlertsFileNewestFirstAndClearAlertsEmptiesIt()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        // The second alert is raised after the first, so newest-first order puts it at the head of
        // the list.
        bridge.Call("RaiseAlert", BridgeAlertSeverity.Warning, "FIRST_ALERT", "SIM-F1", "ES", "first", false);
        bridge.Call("RaiseAlert", BridgeAlertSeverity.Critical, "SECOND_ALERT", "SIM-F2", "ES", "second", false);

        string[] Codes()
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(TradeBridgePaths.QuantowerAlertsPath));
            return doc.RootElement.GetProperty("Alerts").EnumerateArray().Select(a => a.GetProperty("Code").GetString()).ToArray();
        }
        Assert.Equal(new[] { "SECOND_ALERT", "FIRST_ALERT" }, Codes());
        // Only the critical alert is expected to reach a popup. The wait allows the popup to
        // arrive asynchronously.
        Assert.True(BridgeHarness.WaitUntil(() => Core.Instance.Popups.Contains("SECOND_ALERT: second")));
        Assert.DoesNotContain(Core.Instance.Popups, p => p.StartsWith("FIRST_ALERT"));

        // ClearAlerts names no account, so AccountID stays empty.
        WriteCommand("clear.json", "cmd-clear", "ClearAlerts");
        Assert.True(BridgeHarness.WaitUntil(() => AckStatus("cmd-clear") == "Completed"));
        Assert.Empty(Codes());
    }

    [Fact]
    public void CommandsForNt8AreLeftAloneAndExpiredUnknownOrMalformedOnesAreNotCarriedOut()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Place("SIM-F1", "buy", 2);
        // NT8 is another platform's command, the five-minute-old one has expired, the third names
        // an account that does not exist, and broken.json is cut off mid-object.
        var nt8 = WriteCommand("nt8.json", "cmd-nt8", "FlattenAll", platform: "NT8");
        var expired = WriteCommand("old.json", "cmd-old", "FlattenAccount", "SIM-F1", created: DateTime.UtcNow.AddMinutes(-5).Ticks);
        var unknown = WriteCommand("unknown.json", "cmd-unknown", "FlattenAccount", "NO-SUCH-ACCOUNT");
        var malformed = Path.Combine(TradeBridgePaths.QuantowerCommandDirectory, "broken.json");
        File.WriteAllText(malformed, "{ \"CommandId\": ");

        // The NT8 file is not part of this wait because it is expected to stay where it is.
        Assert.True(BridgeHarness.WaitUntil(() => !File.Exists(expired) && !File.Exists(unknown) && !File.Exists(malformed)));
        var acks = Acks();
        Assert.Equal("Expired", acks["cmd-old"].Status);
        Assert.Equal("Failed", acks["cmd-unknown"].Status);
        Assert.Contains("NO-SUCH-ACCOUNT", acks["cmd-unknown"].Message);
        // The malformed file cannot be acknowledged because its id cannot be read, so it is moved
        // to an invalid subfolder and logged by file name.
        Assert.True(File.Exists(Path.Combine(TradeBridgePaths.QuantowerCommandDirectory, "invalid", "broken.json")));
        Assert.Contains("COMMAND_INVALID file=broken.json", bridge.AuditText());

        Assert.True(File.Exists(nt8));
        Assert.False(acks.ContainsKey("cmd-nt8"));
        // The net is still 2, so neither the expired FlattenAccount nor NT8's FlattenAll touched
        // SIM-F1.
        Assert.Equal(2, BridgeHarness.Net("SIM-F1", "ES"));
    }
}
