/*
 * Exercises the receiver's per-follower risk controls: loss and floor locks, the contract and
 * position cap, locks that survive a restart, period rollover, the trailing floor and the news
 * filter, plus the number parsers behind the account metrics. Most checks call private receiver
 * methods by name and read the risk state's properties by reflection. SIM-F1 carries the limits
 * under test, and SIM-F2 has none, so it must stay unaffected.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using QuantowerTradeBridge.Quantower;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

namespace QuantowerTradeBridge.Tests;

public class RiskTests
{
    /// <summary>SIM-F1 with the given limits, SIM-F2 without any.</summary>
    private static string Config(string f1Limits) =>
        @"{ ""LeaderPlatform"": ""NT8"", ""Followers"": [ { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1, " + f1Limits
        + @" }, { ""AccountID"": ""SIM-F2"", ""Multiplier"": 0.5 } ] }";

    private static FollowerAccountProfile Profile(BridgeHarness bridge) =>
        ((FollowerAccountProfile[])bridge.Call("GetProfilesSnapshot")).First(p => p.AccountID == "SIM-F1");

    /// <summary>
    /// Finds a non-public instance or static method by name, and a null receiver works for static
    /// ones such as TryExtractNumber. Values of out and ref parameters come back in the args array.
    /// </summary>
    private static object Invoke(object receiver, string method, params object[] args) =>
        typeof(QuantowerTradeBridgeReceiver).GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic).Invoke(receiver, args);

    private static object Prop(object state, string name) => state.GetType().GetProperty(name).GetValue(state);

    private static void SetProp(object state, string name, object value) => state.GetType().GetProperty(name).SetValue(state, value);

    private static void Buy(string account, string symbol, double qty) =>
        BridgeHarness.Core.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account(account),
            Symbol = BridgeHarness.Symbol(symbol),
            Side = Side.Buy,
            Quantity = qty,
            OrderTypeId = OrderType.Market
        });

    [Fact]
    public void BalanceFallingPastDailyMaxLossLocksTheFollowerFlattensItAndBlocksALaterSubmit()
    {
        using var bridge = new BridgeHarness(Config(@"""DailyMaxLoss"": 500, ""HardLimitAction"": ""Flatten"""));
        BridgeHarness.Account("SIM-F1").Balance = 50000;
        BridgeHarness.Account("SIM-F2").Balance = 50000;
        bridge.Start();
        // The first risk pass records the 50000 balance as the baseline, and waiting for that line
        // ensures the drop below is measured from 50000.
        Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("RISK_BASELINE account=SIM-F1 baseline=50000.00")));
        Buy("SIM-F1", "ES", 1);

        // This is a loss of 600 against the 500 DailyMaxLoss. The open ES position adds -12.50,
        // giving the -612.50 and the net liquidation of 49387.50 in the audit line below. The stop
        // balance is 50000 - 500 = 49500.
        BridgeHarness.Account("SIM-F1").Balance = 49400;
        Assert.True(BridgeHarness.WaitUntil(() => (bool)bridge.Call("IsAccountLocked", Profile(bridge))));
        // HardLimitAction Flatten closes the open position (its open P&L of -12.50 counts as well).
        Assert.True(BridgeHarness.WaitUntil(() => BridgeHarness.Net("SIM-F1", "ES") == 0));
        Assert.Contains("RISK_LIMIT_LOCK", File.ReadAllText(TradeBridgePaths.QuantowerAlertsPath));
        // The account's entry in the status file.
        var status = new AccountRuntimeStatus();
        bridge.Call("FillAccountRiskStatus", status, Profile(bridge), BridgeHarness.Account("SIM-F1"));
        Assert.True(status.IsDisabled);
        Assert.Equal("Locked", status.RiskStatus);
        Assert.Equal(-600, status.DailyPnl);
        Assert.Equal(49500, status.IntradayStopDrawdownBalance);

        // The submit begins behind the licence gate.
        bridge.Call("SubmitForAllFollowersSequential", TradeMessageJson.Deserialize(BridgeHarness.Message("SUBMIT", "L1", "ES", "BUY", 2)));
        Assert.Equal(0, BridgeHarness.Net("SIM-F1", "ES"));
        // At multiplier 0.5 the 2-lot leader order becomes 1 contract for SIM-F2, while the locked
        // SIM-F1 stays flat.
        Assert.Equal(1, BridgeHarness.Net("SIM-F2", "ES"));
        var audit = bridge.AuditText();
        Assert.Contains("RISK_LOCK account=SIM-F1 netLiquidation=49387.50 action=Flatten reason=Risk limit: daily loss -612.50", audit);
        Assert.Contains("SKIP locked account=SIM-F1 leaderOrder=L1", audit);
    }

    // SIM-F1 holds 1 ES and 5 MNQ: 1.5 mini of ContractLimit 4, and two of MaxOpenPositions 2.
    [Theory]
    [InlineData("ES", "BUY", 3, 1.0, 1)]     // room 4 - 1.5 - 1 = 1.5 mini: one ES
    [InlineData("MNQ", "BUY", 20, 1.5, 10)]  // room 1 mini: ten micros
    [InlineData("ES", "BUY", 1, 2.5, 0)]     // no room left after the earlier legs
    [InlineData("ES", "SELL", 3, 2.5, 2)]    // the 1 that closes the long needs no room, 1 more opens
    [InlineData("ES", "SELL", 1, 10.0, 1)]   // a reducing leg always goes
    [InlineData("NQ", "BUY", 1, 0.0, 0)]     // a third position
    public void ContractCapCountsOpenAndEarlierLegsAndMaxOpenPositions(string symbol, string side, double qty, double pendingMini, double expected)
    {
        using var bridge = new BridgeHarness(Config(@"""ContractLimit"": 4, ""MaxOpenContracts"": 6, ""MaxOpenPositions"": 2"));
        bridge.Call("LoadFollowerProfiles");
        Buy("SIM-F1", "ES", 1);
        Buy("SIM-F1", "MNQ", 5);

        // Index 7 starts at 0 and receives the quantity the cap allows. Index 8 is the
        // mini-equivalent already used by earlier legs of the same leader order.
        var args = new object[] { Profile(bridge), BridgeHarness.Account("SIM-F1"), BridgeHarness.Symbol(symbol), side, qty, symbol, "L1", 0.0, pendingMini };
        var allowed = (bool)Invoke(bridge.Receiver, "CanSubmitByRisk", args);

        // The call is allowed exactly when some quantity is left, and each refusal is audited as
        // RISK_BLOCK.
        Assert.Equal(expected > 0, allowed);
        Assert.Equal(expected, (double)args[7]);
        if (expected == 0)
        {
            Assert.Contains("RISK_BLOCK account=SIM-F1", bridge.AuditText());
        }
    }

    [Fact]
    public void ALockIsStillInForceAfterTheReceiverIsRestarted()
    {
        using var bridge = new BridgeHarness(Config(@"""DailyMaxLoss"": 500"));
        BridgeHarness.Account("SIM-F1").Balance = 50000;
        bridge.Call("LoadFollowerProfiles");
        // The first pass sets a 50000 baseline. The second sees 49000, a loss of 1000 past the 500
        // limit, and locks SIM-F1, writing that to the risk state file.
        bridge.Call("RunRiskPass");
        BridgeHarness.Account("SIM-F1").Balance = 49000;
        bridge.Call("RunRiskPass");
        Assert.True((bool)bridge.Call("IsAccountLocked", Profile(bridge)));
        Assert.Contains("SIM-F1", File.ReadAllText(TradeBridgePaths.QuantowerRiskStatePath));

        // A fresh receiver reads the risk state file on Run, so the lock and its reason come back
        // without a new pass.
        var restarted = new QuantowerTradeBridgeReceiver();
        restarted.Run();
        try
        {
            Assert.True((bool)Invoke(restarted, "IsAccountLocked", Profile(bridge)));
            Assert.StartsWith("Risk limit: daily loss -1000.00", (string)Invoke(restarted, "GetRiskReason", "SIM-F1"));
            Assert.False((bool)Invoke(restarted, "IsAccountLocked", ((FollowerAccountProfile[])bridge.Call("GetProfilesSnapshot")).First(p => p.AccountID == "SIM-F2")));

            // A manual unlock holds for the rest of the period although the loss still stands.
            Invoke(restarted, "UnlockAccountRisk", Profile(bridge), "test");
            // After a manual unlock the next pass still meets the loss but skips relocking for the
            // rest of the period.
            Assert.True(BridgeHarness.WaitUntil(() => bridge.AuditText().Contains("RISK_RELOCK_SKIPPED account=SIM-F1 reason=manual_unlock")));
            Assert.False((bool)Invoke(restarted, "IsAccountLocked", Profile(bridge)));
        }
        finally
        {
            restarted.Stop();
        }
        Assert.Contains("RISK_STATE_RESTORED account=SIM-F1 locked=True", bridge.AuditText());
    }

    [Theory]
    [InlineData(0, false)]      // no floor: the old period's lock is lifted
    [InlineData(49500, true)]   // AccountBalanceFloor is not daily and is still breached at 49000
    public void ANewPeriodTakesANewBaselineAndLiftsTheOldLockUnlessAFloorIsStillBreached(double floor, bool kept)
    {
        using var bridge = new BridgeHarness(Config(@"""DailyMaxLoss"": 500, ""DailyLossResetTime"": ""17:00"", ""AccountBalanceFloor"": " + floor.ToString(CultureInfo.InvariantCulture)));
        bridge.Call("LoadFollowerProfiles");
        var account = BridgeHarness.Account("SIM-F1");
        account.Balance = 49000;
        var state = bridge.Call("GetRiskState", Profile(bridge), account);
        var periodStart = (DateTime)bridge.Call("GetRiskPeriodStart", DateTime.Now, "17:00");
        // Moving the period start back a day makes the state look like the previous period's, so
        // the reset below has to roll it over.
        SetProp(state, "RiskPeriodStart", periodStart.AddDays(-1));
        SetProp(state, "BaselineBalance", 52000.0);
        SetProp(state, "DailyTradesCount", 4);
        SetProp(state, "Disabled", true);
        SetProp(state, "DisableReason", "Risk limit: daily loss -3000.00 reached DailyMaxLoss 500.00");
        SetProp(state, "IsManuallyUnlocked", true);

        // The rollover takes the current 49000 as the new baseline, zeroes the trade count and
        // clears the manual unlock. The lock survives only while AccountBalanceFloor, which is not
        // daily, is still breached.
        bridge.Call("ResetRiskStateIfNeeded", state, account, Profile(bridge));

        Assert.Equal(periodStart, (DateTime)Prop(state, "RiskPeriodStart"));
        Assert.Equal(49000.0, (double)Prop(state, "BaselineBalance"));
        Assert.Equal(0, (int)Prop(state, "DailyTradesCount"));
        Assert.False((bool)Prop(state, "IsManuallyUnlocked"));
        Assert.Equal(kept, (bool)Prop(state, "Disabled"));
        // The period starts at the latest reset time at or before the local time.
        Assert.Equal(new DateTime(2026, 3, 30, 17, 0, 0), (DateTime)bridge.Call("GetRiskPeriodStart", new DateTime(2026, 3, 31, 16, 0, 0), "17:00"));
        Assert.Equal(new DateTime(2026, 3, 31, 17, 0, 0), (DateTime)bridge.Call("GetRiskPeriodStart", new DateTime(2026, 3, 31, 17, 30, 0), "17:00"));
    }

    [Fact]
    public void TheTrailingFloorOnlyMovesUpAndLocksWhenReached()
    {
        using var bridge = new BridgeHarness(Config(@"""TrailingDrawdownLimit"": 2000"));
        bridge.Call("LoadFollowerProfiles");
        var account = BridgeHarness.Account("SIM-F1");
        // The floor is the highest net liquidation seen less 2000. So 50000 gives 48000, 51000
        // raises it to 49000, and falling back to 50000 leaves it at 49000 with 1000 of room.
        foreach (var (netLiquidation, floor) in new[] { (50000.0, 48000.0), (51000.0, 49000.0), (50000.0, 49000.0) })
        {
            account.NetLiquidation = netLiquidation;
            bridge.Call("RunRiskPass");
            var state = bridge.Call("GetRiskState", Profile(bridge), account);
            Assert.Equal(floor, (double)Prop(state, "TrailingDrawdownFloor"));
            Assert.Equal(netLiquidation - floor, (double)Prop(state, "DistanceToRiskLimit"));
        }
        Assert.False((bool)bridge.Call("IsAccountLocked", Profile(bridge)));

        account.NetLiquidation = 48900;
        bridge.Call("RunRiskPass");
        Assert.True((bool)bridge.Call("IsAccountLocked", Profile(bridge)));
        Assert.Contains("trailing drawdown floor 49000.00", (string)bridge.Call("GetRiskReason", "SIM-F1"));
    }

    [Fact]
    public void TheNewsFilterLocksWhileAnEventWindowIsOpenAndReportsABadFile()
    {
        using var bridge = new BridgeHarness(Config(@"""NewsFilterEnabled"": true, ""NewsMinutesBefore"": 5, ""NewsMinutesAfter"": 5"));
        bridge.Call("LoadFollowerProfiles");
        BridgeHarness.Account("SIM-F1").Balance = 50000;
        void Events(string title, double minutesFromNow) => File.WriteAllText(TradeBridgePaths.NewsEventsPath,
            @"[ { ""Title"": """ + title + @""", ""TimeUtc"": """ + DateTime.UtcNow.AddMinutes(minutesFromNow).ToString("o", CultureInfo.InvariantCulture) + @""" } ]");

        // An event 3 minutes ahead lies inside the 5-minute window before it, so the account locks
        // with the event title in its reason.
        Events("CPI", 3);
        bridge.Call("RunRiskPass");
        Assert.True((bool)bridge.Call("IsAccountLocked", Profile(bridge)));
        Assert.StartsWith("News filter: CPI", (string)bridge.Call("GetRiskReason", "SIM-F1"));

        // An event 10 minutes past is outside the 5-minute window after it, so the news lock is
        // lifted.
        Events("FOMC minutes", -10);
        bridge.Call("RunRiskPass");
        Assert.False((bool)bridge.Call("IsAccountLocked", Profile(bridge)));

        File.WriteAllText(TradeBridgePaths.NewsEventsPath, "[ { not json");
        bridge.Call("RunRiskPass");
        Assert.NotEqual(string.Empty, bridge.Get<string>("lastNewsFilterError"));
        Assert.Contains("NEWS_FILTER_ERROR", bridge.AuditText());
    }

    [Theory]
    [InlineData(5, 60, true)]    // opened 5 s ago, a minute after subscribing
    [InlineData(45, 60, false)]  // outside the 30 s window
    [InlineData(5, 10, false)]   // reported within the 15 s startup grace
    public void ANewPositionCountsOnlyWithinTheWindowAndAfterTheGrace(double ageSeconds, double subscribedSeconds, bool counted)
    {
        var utcNow = DateTime.UtcNow;
        // The arguments are the position's open time, UTC and local now, the 30 s window, the
        // seconds since subscribing and the 15 s startup grace.
        Assert.Equal(counted, DailyTradeCounting.ShouldCountNewPosition(utcNow.AddSeconds(-ageSeconds), utcNow, DateTime.Now, 30, subscribedSeconds, 15));
    }

    [Theory]
    [InlineData("-$250.50", -250.5)]
    [InlineData("($1,250.50)", -1250.5)]
    [InlineData("$25,177.50", 25177.5)]
    public void AccountMetricTextKeepsTheSignOfALoss(string text, double expected)
    {
        // TryExtractNumber is static, so Invoke gets null as receiver and the value comes back in
        // args[1]. Parentheses mark a loss as in accounting notation.
        var args = new object[] { text, 0d };
        Assert.True((bool)Invoke(null, "TryExtractNumber", args));
        Assert.Equal(expected, (double)args[1], 6);
    }

    [Theory]
    [InlineData("25,177", ".", 25177, true)]
    [InlineData("25.177,50", ".", 25177.5, false)]
    [InlineData("25,177.50", ",", 25177.5, false)]
    [InlineData("1.234", ",", 1234, true)]
    [InlineData("1.234", ".", 1.234, true)]
    [InlineData("1.234.567", ".", 1234567, false)]
    [InlineData("-25,5", ".", -25.5, false)]
    [InlineData("1 234,56", ".", 1234.56, false)]
    public void FlexibleNumbersReadBothSeparatorStyles(string text, string cultureDecimal, double expected, bool ambiguous)
    {
        // The culture uses the given decimal separator and the other one for grouping, so each
        // case shows how text in either style is read.
        var culture = (CultureInfo)CultureInfo.InvariantCulture.Clone();
        culture.NumberFormat.NumberDecimalSeparator = cultureDecimal;
        culture.NumberFormat.NumberGroupSeparator = cultureDecimal == "." ? "," : ".";
        // A single separator followed by three digits could be grouping or decimal, so 25,177 and
        // 1.234 are flagged ambiguous. A repeated separator, two different ones or a shorter
        // fraction settle it.
        Assert.True(FlexibleNumberParser.TryParse(text, culture, out var value, out var magnitudeAmbiguous));
        Assert.Equal(expected, value, 6);
        Assert.Equal(ambiguous, magnitudeAmbiguous);
        Assert.False(FlexibleNumberParser.TryParse("n/a", culture, out _, out _));
    }
}
