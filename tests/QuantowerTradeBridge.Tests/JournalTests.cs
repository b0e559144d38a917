/*
 * Checks the bridge's execution journal by reading the monthly JSON-lines file back and checking
 * each fill's side, price, realized P&L and count. Fills either go through the host as market
 * orders or are fed straight into the receiver's trade-history path. Executions flushes the logger
 * before every read. One test shows that journaled fills reload after a restart and are not
 * written twice, and another checks how often a failed trade id is released for retry.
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

public class JournalTests
{
    private static string JournalPath(string kind) => Path.Combine(TradeBridgePaths.JournalDirectory, kind + "-" + DateTime.UtcNow.ToString("yyyy-MM") + ".jsonl");

    private static List<JsonElement> Executions()
    {
        // Flushing first puts buffered entries on disk, so a poll counts every fill logged so far
        // and not just those already written.
        ExecutionLogger.Flush();
        var path = JournalPath("executions");
        // Blank lines are skipped and a leading byte-order mark is trimmed before parsing, and
        // each root element is cloned so it stays usable apart from its parsed document. A missing
        // file gives an empty list, not an error.
        return File.Exists(path)
            ? File.ReadAllLines(path).Where(l => l.Trim().Length > 0).Select(l => JsonDocument.Parse(l.Trim('\uFEFF')).RootElement.Clone()).ToList()
            : new List<JsonElement>();
    }

    private static void Place(string account, Side side, double qty) =>
        Assert.Equal(TradingOperationResultStatus.Success, BridgeHarness.Core.PlaceOrder(new PlaceOrderRequestParameters
        {
            Account = BridgeHarness.Account(account),
            Symbol = BridgeHarness.Symbol("ES"),
            Side = side,
            Quantity = qty,
            OrderTypeId = OrderType.Market,
            Comment = "QTB|L1|" + account + "|ES"
        }).Status);

    [Fact]
    public void FollowerFillsAreJournaledOnceEvenAfterARestart()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Place("SIM-F1", Side.Buy, 2);
        // The buy before this filled at 5000.25, as the price assertion shows, and moving the
        // quote makes the closing sell fill at 5010.
        BridgeHarness.Symbol("ES").SetQuote(5010, 5010.25, 5010);
        Place("SIM-F1", Side.Sell, 2);

        // The sync runs five seconds after the position event and journals both fills.
        Assert.True(BridgeHarness.WaitUntil(() => Executions().Count == 2, 9000));
        var lines = Executions();
        Assert.Equal(new[] { "Buy", "Sell" }, lines.Select(l => l.GetProperty("Side").GetString()));
        Assert.Equal(new[] { 5000.25, 5010 }, lines.Select(l => l.GetProperty("Price").GetDouble()));
        // Closing 2 ES bought at 5000.25 at 5010: 9.75 points x 2 x 50.
        Assert.Equal(975, lines[1].GetProperty("RealizedPnl").GetDouble(), 6);
        Assert.True(File.Exists(JournalPath("latency")));

        // After the restart the journal is loaded back as a cache of known trades, so syncing the
        // same account and symbol adds no lines: the count stays 2 and the audit reports two
        // cached entries.
        bridge.Restart();
        bridge.Call("SyncTradeHistory", BridgeHarness.Account("SIM-F1"), BridgeHarness.Symbol("ES"), string.Empty);
        Assert.Equal(2, Executions().Count);
        Assert.Contains("TRADE_HISTORY_CACHE_LOADED count=2", bridge.AuditText());
    }

    private static Trade Fill(string id, Side? side, double price, PositionImpactType impact) => new Trade
    {
        Id = id,
        Account = BridgeHarness.Account("SIM-F1"),
        Symbol = BridgeHarness.Symbol("ES"),
        Side = side,
        Quantity = 2,
        Price = price,
        DateTime = DateTime.UtcNow,
        PositionImpactType = impact
    };

    /// <summary>
    /// Sends the trade straight into the receiver's history path and returns its bool result,
    /// without waiting for the timed sync.
    /// </summary>
    private static bool Journal(BridgeHarness bridge, Trade trade) =>
        (bool)bridge.Call("ProcessHistoricalTrade", trade, trade.Account, trade.Symbol);

    [Theory]
    [InlineData(Side.Buy, 200.0)]
    [InlineData(Side.Sell, -200.0)]
    public void AZeroPnlCloseGetsItsPnlFromTheSavedEntryPrice(Side entrySide, double expectedPnl)
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Journal(bridge, Fill("A", entrySide, 5000, PositionImpactType.Opening));
        // A long entry at 5000 closed at 5002 with 2 contracts gives 2 points x 2 x 50 = 200. The
        // short entry flips the sign to -200.
        Journal(bridge, Fill("B", entrySide == Side.Buy ? Side.Sell : Side.Buy, 5002, PositionImpactType.Closing));

        Assert.Equal(expectedPnl, Executions().Last().GetProperty("RealizedPnl").GetDouble(), 6);
    }

    [Fact]
    public void AFillWithoutSideTakesTheOppositeOfTheSavedEntrySideWhenClosing()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Journal(bridge, Fill("A", Side.Buy, 5000, PositionImpactType.Opening));
        Journal(bridge, Fill("B", null, 5001, PositionImpactType.Closing));

        Assert.Equal("Sell", Executions().Last().GetProperty("Side").GetString());
    }

    [Fact]
    public void AFailedTradeIsReleasedForRetryAtMostThreeTimes()
    {
        using var bridge = new BridgeHarness();
        var logged = bridge.Get<HashSet<string>>("loggedTradeIds");
        var released = new List<bool>();
        for (var failure = 1; failure <= 4; failure++)
        {
            logged.Add("QTB_QT_T9");
            bridge.Call("ReleaseTradeIdForRetry", "T9");
            // The journaled set holds ids with a QTB_QT_ prefix, while the release call takes the
            // bare id. Released means the prefixed key was removed: the first three failures
            // remove it and the fourth leaves it in place.
            released.Add(!logged.Contains("QTB_QT_T9"));
        }

        Assert.Equal(new[] { true, true, true, false }, released);
    }
}
