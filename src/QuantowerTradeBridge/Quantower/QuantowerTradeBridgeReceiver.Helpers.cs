/*
 * Supplies the receiver's shared helpers: bracket-leg detection and map keys, trading-result
 * checks, a daily audit log, and alerts that can block an account's copying. It also writes atomic
 * JSON snapshots for alerts and command acknowledgements, reads ids, sides, prices and P&L from
 * platform objects by reflection, and stops the background work. Most numeric reads go through
 * ReadProperty, TryReadFirstNumericProperty and TryExtractNumber. These try candidate property
 * names in order and then parse text, so a missing property usually yields zero or false. Alerts
 * flow from RaiseAlert to Audit, PanicAlert for critical ones and DisableProfileCopy when asked,
 * and then the capped alert list is written through AtomicWriteJson and MoveFileWithRetry. The
 * alert list, acknowledgement list, audit file, risk states and leader flat-cleanup flags are
 * guarded by the class's lock objects or Interlocked operations.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// A message counts as a bracket leg only when it names a parent leader order and is a STOP or
    /// LIMIT order. Any other order type with a parent, or a STOP with a blank parent id, is not a
    /// leg.
    /// </summary>
    private static bool IsBracketLeg(TradeMessage message)
    {
        return !string.IsNullOrWhiteSpace(message.ParentLeaderOrderID) &&
               (message.OrderType == TargetOrderType.STOP || message.OrderType == TargetOrderType.LIMIT);
    }

    /// <summary>
    /// Joins leader order id and account id with a pipe, with null parts taken as empty; ("L1",
    /// "ACC") gives "L1|ACC" and (null, "ACC") gives "|ACC".
    /// </summary>
    private static string MapKey(string leaderOrderId, string accountId)
    {
        return (leaderOrderId ?? string.Empty) + "|" + (accountId ?? string.Empty);
    }

    /// <summary>
    /// A null result is a failure; otherwise the status enum's name is compared to "Success"
    /// ignoring case, so every other status counts as a failure.
    /// </summary>
    private static bool IsSuccess(TradingOperationResult result)
    {
        if (result == null)
        {
            return false;
        }

        return result.Status.ToString().Equals("Success", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Formats status and message for logs, with a fixed text for null so callers can log a result
    /// without checking it first.
    /// </summary>
    private static string ResultText(TradingOperationResult result)
    {
        if (result == null)
        {
            return "null TradingOperationResult";
        }

        return result.Status + ": " + result.Message;
    }

    /// <summary>
    /// Converts Stopwatch ticks using the timer's frequency; with 10,000,000 ticks per second,
    /// 25,000 ticks gives 2.5 ms.
    /// </summary>
    private static double StopwatchTicksToMilliseconds(long ticks)
    {
        return ticks * 1000.0 / Stopwatch.Frequency;
    }

    /// <summary>
    /// Stores the leader's net position per instrument, skipping blank instrument names. A non-zero
    /// value marks exposure and clears the flat-since time and the cleanup-sent flag, so
    /// flat-cleanup tracking starts over.
    /// </summary>
    private void SetLeaderNetPosition(string instrument, double value)
    {
        if (!string.IsNullOrWhiteSpace(instrument))
        {
            leaderNetPositionsByInstrument[instrument] = value;
        }

        // The 1e-7 tolerance keeps floating-point residue such as 1e-9 from counting as exposure;
        // a flat value leaves the flags untouched.
        if (Math.Abs(value) > 0.0000001)
        {
            Interlocked.Exchange(ref quantowerLeaderHadExposure, 1);
            Interlocked.Exchange(ref quantowerLeaderFlatSinceTicks, 0);
            Interlocked.Exchange(ref quantowerLeaderFlatCleanupSent, 0);
        }
    }

    /// <summary>
    /// Clears all four flat-cleanup flags, including the in-flight flag that SetLeaderNetPosition
    /// never touches.
    /// </summary>
    private void ResetQuantowerLeaderFlatCleanupState()
    {
        Interlocked.Exchange(ref quantowerLeaderHadExposure, 0);
        Interlocked.Exchange(ref quantowerLeaderFlatSinceTicks, 0);
        Interlocked.Exchange(ref quantowerLeaderFlatCleanupSent, 0);
        Interlocked.Exchange(ref quantowerLeaderFlatCleanupInFlight, 0);
    }

    /// <summary>
    /// Appends one timestamped line to the day's log file; a blank AuditLogPath turns logging off
    /// entirely.
    /// </summary>
    private void Audit(string text)
    {
        if (string.IsNullOrWhiteSpace(AuditLogPath))
        {
            return;
        }

        try
        {
            // One log file per local day.
            // Files are written only when this Quantower receiver actually logs an event.
            var dailyPath = TradeBridgePaths.DailyLogPath(AuditLogPath);
            // The directory is created on every call, so a log folder deleted while running is
            // recreated by the next entry.
            var parent = Path.GetDirectoryName(dailyPath);
            if (!string.IsNullOrWhiteSpace(parent))
            {
                Directory.CreateDirectory(parent);
            }

            // The line is built in local time to the millisecond before the lock is taken, so the
            // lock covers only the file append.
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} | {text}{Environment.NewLine}";
            // Appends from concurrent threads are serialised so lines from different callers do
            // not interleave.
            lock (auditLock)
            {
                File.AppendAllText(dailyPath, line, Encoding.UTF8);
            }
        }
        catch
        {
            // Logging must never break copy-trading execution.
        }
    }

    /// <summary>
    /// Builds an alert tagged Quantower with null strings replaced by empty, audits it, shows a
    /// popup for Critical severity only, blocks copying when asked and an account is named, and
    /// then records it in the recent list.
    /// </summary>
    private void RaiseAlert(
        BridgeAlertSeverity severity,
        string code,
        string accountId,
        string instrument,
        string message,
        bool disableCopy = false)
    {
        var alert = new BridgeAlert
        {
            Severity = severity,
            Source = "Quantower",
            AccountID = accountId ?? string.Empty,
            Instrument = instrument ?? string.Empty,
            Code = code ?? string.Empty,
            Message = message ?? string.Empty,
            DisableCopy = disableCopy
        };

        Audit(
            "ALERT severity=" + alert.Severity +
            " code=" + alert.Code +
            " account=" + alert.AccountID +
            " instrument=" + alert.Instrument +
            " disableCopy=" + alert.DisableCopy +
            " message=" + alert.Message);

        if (severity == BridgeAlertSeverity.Critical)
        {
            PanicAlert(alert.Code + ": " + alert.Message);
        }

        // A disable request without an account id is audited but blocks nothing.
        if (disableCopy && !string.IsNullOrWhiteSpace(accountId))
        {
            DisableProfileCopy(accountId, code);
        }

        // Newest alerts go to the front and the list is trimmed to 200 from the end. The snapshot
        // is written inside this lock because WriteAlertsSnapshotNoThrow copies recentAlerts
        // without taking a lock itself.
        lock (alertLock)
        {
            recentAlerts.Insert(0, alert);
            while (recentAlerts.Count > 200)
            {
                recentAlerts.RemoveAt(recentAlerts.Count - 1);
            }

            WriteAlertsSnapshotNoThrow();
        }
    }

    /// <summary>
    /// Locks an account's copying by marking its risk state disabled and Locked with the given
    /// reason, creating the state first if none exists.
    /// </summary>
    private void DisableProfileCopy(string accountId, string reason)
    {
        // Default reset time for when no profile matches or the profile leaves it blank; it
        // matters only if a new risk state has to be created below.
        var resetTime = "17:00";
        lock (profileLock)
        {
            var profile = followerProfiles.FirstOrDefault(p => p.AccountID.Equals(accountId, StringComparison.OrdinalIgnoreCase));
            if (profile != null && !string.IsNullOrWhiteSpace(profile.DailyLossResetTime))
            {
                resetTime = profile.DailyLossResetTime;
            }
        }

        // GetOrAdd keeps an existing state unchanged. A new one starts at the current risk period
        // with a zero baseline and Safe status and is locked immediately below.
        var state = RiskStates.GetOrAdd(accountId, _ => new AccountRiskState
        {
            RiskPeriodStart = GetRiskPeriodStart(DateTime.Now, resetTime),
            BaselineBalance = 0,
            RiskStatus = "Safe"
        });

        // The four fields change under the state's own lock, so code holding state.Sync sees them
        // updated together.
        lock (state.Sync)
        {
            state.Disabled = true;
            state.DisableReason = "Copy blocked: " + reason;
            state.RiskStatus = "Locked";
            state.RiskReason = "Copy blocked: " + reason;
        }

        // Flags the risk states for persistence, and only then audits the change.
        MarkRiskStateDirty();
        Audit($"ALERT_DISABLE_COPY account={accountId} reason={reason}");
    }

    /// <summary>
    /// Writes the alert list only when AlertOutputPath is set. Callers must hold alertLock, as
    /// RaiseAlert does, because the list is copied here.
    /// </summary>
    private void WriteAlertsSnapshotNoThrow()
    {
        if (string.IsNullOrWhiteSpace(AlertOutputPath))
        {
            return;
        }

        try
        {
            AtomicWriteJson(AlertOutputPath, new BridgeAlertSnapshot
            {
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Alerts = recentAlerts.ToList()
            });
        }
        catch
        {
            // Alert persistence is best-effort; the audit log and popup remain primary.
        }
    }

    /// <summary>
    /// Serialises to a uniquely named temp file in the same directory and then moves it over the
    /// target, so the target is replaced by a finished file rather than written in place.
    /// </summary>
    private static void AtomicWriteJson<T>(string path, T value)
    {
        var directory = Path.GetDirectoryName(path);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The GUID keeps concurrent writers to one target from sharing a temp file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, JsonSerializer.Serialize(value, ControlCenterJson.Options), Encoding.UTF8);
            MoveFileWithRetry(temp, path);
        }
        catch
        {
            // On any failure the temp file is removed if present and the original exception is
            // rethrown, so callers still see the error.
            try
            {
                if (File.Exists(temp))
                {
                    File.Delete(temp);
                }
            }
            catch
            {
                // Best-effort cleanup.
            }

            throw;
        }
    }

    /// <summary>
    /// Moves a command file into the target directory under the same name, creating the directory
    /// first; MoveFileWithRetry overwrites an existing file of that name.
    /// </summary>
    private static void MoveCommandFile(string file, string targetDirectory)
    {
        Directory.CreateDirectory(targetDirectory);
        var target = Path.Combine(targetDirectory, Path.GetFileName(file));
        MoveFileWithRetry(file, target);
    }

    /// <summary>
    /// Records an acknowledgement and rewrites the Quantower acknowledgement snapshot; a null
    /// command is ignored.
    /// </summary>
    private void WriteCommandAck(ControlCommand command, ControlCommandAckStatus status, string message)
    {
        if (command == null)
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(TradeBridgePaths.StatusDirectory);
            lock (commandAckLock)
            {
                // An earlier acknowledgement with the same command id, ignoring case, is removed
                // first, so each command appears once with its latest status.
                recentCommandAcks.RemoveAll(ack =>
                    string.Equals(ack.CommandId, command.CommandId, StringComparison.OrdinalIgnoreCase));
                recentCommandAcks.Insert(0, new ControlCommandAck
                {
                    CommandId = command.CommandId,
                    CreatedUtcTicks = command.CreatedUtcTicks,
                    AcknowledgedUtcTicks = DateTime.UtcNow.Ticks,
                    Platform = ControlPlatform.Quantower,
                    Action = command.Action,
                    AccountID = command.AccountID ?? string.Empty,
                    Status = status,
                    Message = message ?? string.Empty
                });

                // Keeps the newest 100; with 103 entries, RemoveRange(100, 3) drops the three
                // oldest at the end.
                if (recentCommandAcks.Count > 100)
                {
                    recentCommandAcks.RemoveRange(100, recentCommandAcks.Count - 100);
                }

                // The snapshot is written inside the lock from a copy of the list, so
                // acknowledgement writes are serialised.
                AtomicWriteJson(TradeBridgePaths.QuantowerCommandAckPath, new ControlCommandAckSnapshot
                {
                    TimestampUtcTicks = DateTime.UtcNow.Ticks,
                    Acknowledgements = new List<ControlCommandAck>(recentCommandAcks)
                });
            }
        }
        catch (Exception exception)
        {
            // Directory or write failures are audited rather than thrown; the in-memory list keeps
            // the new entry even when the write failed.
            Audit("COMMAND_ACK_ERROR action=" + command.Action + " error=" + exception.Message);
        }
    }

    /// <summary>
    /// Retries the move up to five times, but only after IOException or
    /// UnauthorizedAccessException; any other exception escapes on the first attempt.
    /// </summary>
    private static void MoveFileWithRetry(string source, string target)
    {
        Exception? last = null;
        for (var attempt = 0; attempt < 5; attempt++)
        {
            try
            {
                File.Move(source, target, overwrite: true);
                return;
            }
            catch (IOException exception)
            {
                last = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                last = exception;
            }

            // The back-off grows linearly through 25, 50, 75, 100 and 125 ms, so five failed
            // attempts wait 375 ms in total before giving up.
            Thread.Sleep(25 * (attempt + 1));
        }

        // The last caught exception becomes the inner exception.
        throw new IOException("Failed to move file from " + source + " to " + target + ".", last);
    }

    /// <summary>
    /// Returns the Id property as a string, or empty when the property is absent, null or not
    /// convertible.
    /// </summary>
    private static string GetId(object value)
    {
        // Quantower public objects do not share a common base interface for every trading entity.
        // Reflection keeps this receiver resilient if additional security types are added later.
        return ReadProperty<string>(value, "Id") ?? string.Empty;
    }

    /// <summary>
    /// Null when the object has no Account property or it holds something else.
    /// </summary>
    private static Account? GetAccount(object value)
    {
        return ReadProperty<Account>(value, "Account");
    }

    private static Symbol? GetSymbol(object value)
    {
        return ReadProperty<Symbol>(value, "Symbol");
    }

    /// <summary>
    /// Works back from realised P&amp;L to an exit price: move = P&amp;L / (|quantity| × point
    /// value), added to the entry for a Buy entry and subtracted otherwise, then rounded to tick
    /// size. Example: Buy entry 5000, quantity 2, P&amp;L 500 and point value 50 give a move of 5
    /// and an exit of 5005.
    /// </summary>
    private static double TryDeriveExitPrice(Symbol? symbol, FollowerPositionJournalState entry, double quantity, double realizedPnl)
    {
        if (symbol == null || entry == null || entry.EntryPrice <= 0 || Math.Abs(quantity) <= 0.0000001 || Math.Abs(realizedPnl) <= 0.0000001)
        {
            return 0;
        }

        // Point value comes from PointValue, else TickValue divided by tick size, else the fixed
        // table by root symbol; any of these can fail and leave zero.
        var pointValue = SafeNumber(ReadProperty<double>(symbol, "PointValue"));
        if (pointValue <= 0)
        {
            var tickValue = SafeNumber(ReadProperty<double>(symbol, "TickValue"));
            // A symbol reporting no tick size is treated as 0.25; with TickValue 12.5 that gives a
            // point value of 50.
            var tickSize = symbol.TickSize > 0 ? symbol.TickSize : 0.25;
            if (tickValue > 0 && tickSize > 0)
            {
                pointValue = tickValue / tickSize;
            }
        }

        if (pointValue <= 0)
        {
            pointValue = KnownFuturesPointValue(SafeSymbolName(symbol));
        }

        if (pointValue <= 0 || double.IsNaN(pointValue) || double.IsInfinity(pointValue))
        {
            return 0;
        }

        var priceMove = realizedPnl / (Math.Abs(quantity) * pointValue);
        // Any side other than Buy, including a blank one, is treated as a short entry.
        var exitPrice = entry.Side.Equals("Buy", StringComparison.OrdinalIgnoreCase)
            ? entry.EntryPrice + priceMove
            : entry.EntryPrice - priceMove;

        return symbol.RoundPriceToTickSize(exitPrice, double.NaN);
    }

    /// <summary>
    /// True only for a Buy/Sell pair in either order, ignoring case; blank text or Long/Short
    /// wording returns false.
    /// </summary>
    private static bool IsOppositeSide(string side, string entrySide)
    {
        if (string.IsNullOrWhiteSpace(side) || string.IsNullOrWhiteSpace(entrySide))
        {
            return false;
        }

        return (side.Equals("Buy", StringComparison.OrdinalIgnoreCase) &&
                entrySide.Equals("Sell", StringComparison.OrdinalIgnoreCase)) ||
               (side.Equals("Sell", StringComparison.OrdinalIgnoreCase) &&
                entrySide.Equals("Buy", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Computes follower P&amp;L as (exit − entry) × |quantity| × point value for a Buy entry and
    /// the reverse difference otherwise, using the same point-value lookup as TryDeriveExitPrice.
    /// Example: Sell at 20000, exit at 19990, quantity 1 and point value 20 give 200.
    /// </summary>
    private static double CalculateFollowerRealizedPnl(Symbol? symbol, FollowerPositionJournalState entry, double quantity, double exitPrice)
    {
        if (symbol == null || entry == null || entry.EntryPrice <= 0 || exitPrice <= 0 || Math.Abs(quantity) <= 0.0000001)
        {
            return 0;
        }

        var pointValue = SafeNumber(ReadProperty<double>(symbol, "PointValue"));
        if (pointValue <= 0)
        {
            var tickValue = SafeNumber(ReadProperty<double>(symbol, "TickValue"));
            var tickSize = symbol.TickSize > 0 ? symbol.TickSize : 0.25;
            if (tickValue > 0 && tickSize > 0)
            {
                pointValue = tickValue / tickSize;
            }
        }

        if (pointValue <= 0)
        {
            pointValue = KnownFuturesPointValue(SafeSymbolName(symbol));
        }

        if (pointValue <= 0 || double.IsNaN(pointValue) || double.IsInfinity(pointValue))
        {
            return 0;
        }

        var priceMove = entry.Side.Equals("Buy", StringComparison.OrdinalIgnoreCase)
            ? exitPrice - entry.EntryPrice
            : entry.EntryPrice - exitPrice;

        return priceMove * Math.Abs(quantity) * pointValue;
    }

    /// <summary>
    /// Maps the root symbol from ExtractRootSymbol to a fixed value per point; any root not listed
    /// gives 0, which callers treat as unknown.
    /// </summary>
    private static double KnownFuturesPointValue(string instrument)
    {
        var root = ExtractRootSymbol(instrument);
        return root switch
        {
            "ES" => 50.0,
            "MES" => 5.0,
            "NQ" => 20.0,
            "MNQ" => 2.0,
            "YM" => 5.0,
            "MYM" => 0.5,
            "RTY" => 50.0,
            "M2K" => 5.0,
            "CL" => 1000.0,
            "MCL" => 100.0,
            "GC" => 100.0,
            "MGC" => 10.0,
            "SI" => 5000.0,
            "SIL" => 1000.0,
            _ => 0.0
        };
    }

    /// <summary>
    /// Prefers the name and falls back to the id and then empty, so the point-value table can still
    /// be tried when the name is blank.
    /// </summary>
    private static string SafeSymbolName(Symbol? symbol)
    {
        if (symbol == null)
        {
            return string.Empty;
        }

        return !string.IsNullOrWhiteSpace(symbol.Name) ? symbol.Name : symbol.Id ?? string.Empty;
    }

    /// <summary>
    /// Returns the Side property's text form, such as an enum name, or empty when there is no such
    /// property or it is null.
    /// </summary>
    private static string GetSideText(object value)
    {
        return ReadProperty<object>(value, "Side")?.ToString() ?? string.Empty;
    }

    /// <summary>
    /// Maps Buy to Long and Sell to Short, ignoring case, and returns any other text unchanged; the
    /// side must not be null.
    /// </summary>
    private static string NormalizePositionSide(string side)
    {
        if (side.Equals("Buy", StringComparison.OrdinalIgnoreCase))
        {
            return "Long";
        }

        if (side.Equals("Sell", StringComparison.OrdinalIgnoreCase))
        {
            return "Short";
        }

        return side;
    }

    /// <summary>
    /// Returns the first candidate price property that yields a number, in the listed order, or 0;
    /// a position with both AveragePrice and OpenPrice uses AveragePrice.
    /// </summary>
    private static double ReadPositionAveragePrice(object position)
    {
        return TryReadFirstNumericProperty(
            position,
            out var value,
            "AveragePrice",
            "OpenPrice",
            "EntryPrice",
            "Price",
            "PositionPrice",
            "AverageOpenPrice")
            ? value
            : 0;
    }

    /// <summary>
    /// Returns the first P&amp;L-like property that yields a number; a present but zero value still
    /// wins over later names.
    /// </summary>
    private static double ReadPositionUnrealizedPnl(object position)
    {
        return TryReadFirstNumericProperty(
            position,
            out var value,
            "NetPnL",
            "NetPnl",
            "GrossPnL",
            "GrossPnl",
            "PnL",
            "Pnl",
            "OpenPnL",
            "OpenPnl",
            "UnrealizedPnL",
            "UnrealizedPnl",
            "ProfitLoss")
            ? value
            : 0;
    }

    /// <summary>
    /// Uses the platform's P&amp;L when it is non-zero. Otherwise it rebuilds an estimate from
    /// average price, quantity, a mark price and the point value.
    /// </summary>
    private static double GetPositionUnrealizedPnl(object position)
    {
        var pnl = SafeNumber(ReadPositionUnrealizedPnl(position));
        if (Math.Abs(pnl) > 0.0000001)
        {
            return pnl;
        }

        var symbol = GetSymbol(position);
        var averagePrice = SafeNumber(ReadPositionAveragePrice(position));
        var quantity = Math.Abs(SafeNumber(ReadProperty<double>(position, "Quantity")));
        var markPrice = GetPositionMarkPrice(position, symbol);

        // Without a symbol, a positive average price, a non-zero quantity and a positive mark, no
        // estimate is attempted.
        if (symbol == null || averagePrice <= 0 || quantity <= 0.0000001 || markPrice <= 0)
        {
            return 0;
        }

        var pointValue = SafeNumber(ReadProperty<double>(symbol, "PointValue"));
        if (pointValue <= 0)
        {
            var tickValue = SafeNumber(ReadProperty<double>(symbol, "TickValue"));
            // Unlike the journal helpers, a missing tick size is asked of the symbol at the
            // average price rather than defaulting to 0.25.
            var tickSize = symbol.TickSize > 0 ? symbol.TickSize : symbol.GetTickSize(averagePrice);
            if (tickValue > 0 && tickSize > 0)
            {
                pointValue = tickValue / tickSize;
            }
        }

        if (pointValue <= 0)
        {
            pointValue = KnownFuturesPointValue(SafeSymbolName(symbol));
        }

        if (pointValue <= 0)
        {
            return 0;
        }

        var side = GetSideText(position);
        // Sell or Short positions gain when the mark falls below the average; Short 3 at 100.0
        // with mark 99.5 and point value 10 gives 0.5 × 3 × 10 = 15. Any other side text is
        // treated as long.
        var priceMove = side.Equals("Sell", StringComparison.OrdinalIgnoreCase) || side.Equals("Short", StringComparison.OrdinalIgnoreCase)
            ? averagePrice - markPrice
            : markPrice - averagePrice;

        return priceMove * quantity * pointValue;
    }

    /// <summary>
    /// Picks the price a position would close at: Ask for a short, Bid for a long or unknown side.
    /// Each falls back to other symbol price fields with the opposite quote last, and then to price
    /// fields on the position itself.
    /// </summary>
    private static double GetPositionMarkPrice(object position, Symbol? symbol)
    {
        var side = GetSideText(position);
        if (symbol != null)
        {
            if (side.Equals("Sell", StringComparison.OrdinalIgnoreCase) || side.Equals("Short", StringComparison.OrdinalIgnoreCase))
            {
                if (IsUsableMarketPrice(symbol.Ask))
                {
                    return symbol.Ask;
                }

                // A fallback value is used only if IsUsableMarketPrice accepts it; otherwise
                // control drops to the position's own fields.
                if (TryReadFirstNumericProperty(symbol, out var askFallback, "Last", "LastPrice", "Mark", "MarkPrice", "TradePrice", "Close", "Bid") &&
                    IsUsableMarketPrice(askFallback))
                {
                    return askFallback;
                }
            }
            else
            {
                if (IsUsableMarketPrice(symbol.Bid))
                {
                    return symbol.Bid;
                }

                if (TryReadFirstNumericProperty(symbol, out var bidFallback, "Last", "LastPrice", "Mark", "MarkPrice", "TradePrice", "Close", "Ask") &&
                    IsUsableMarketPrice(bidFallback))
                {
                    return bidFallback;
                }
            }
        }

        // The position's own value is only cleared of NaN and infinity, not passed through
        // IsUsableMarketPrice; GetPositionUnrealizedPnl rejects a zero or negative result.
        if (TryReadFirstNumericProperty(position, out var mark, "CurrentPrice", "MarkPrice", "LastPrice", "Last", "Price"))
        {
            return SafeNumber(mark);
        }

        return 0;
    }

    /// <summary>
    /// Tries each name as a public, non-indexed instance property and returns the first that
    /// TryExtractNumber can read; getters that throw are skipped.
    /// </summary>
    private static bool TryReadFirstNumericProperty(object? source, out double value, params string[] propertyNames)
    {
        value = 0;
        if (source == null)
        {
            return false;
        }

        foreach (var propertyName in propertyNames)
        {
            var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            try
            {
                if (TryExtractNumber(property.GetValue(source, null), out value))
                {
                    return true;
                }
            }
            catch
            {
                // Best-effort diagnostics must not affect execution.
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the property as is when it already has type T, else converts it with
    /// Convert.ChangeType. A null object, missing property, null value or failed conversion gives
    /// default(T), so a missing double reads as 0; a throwing getter is not caught here.
    /// </summary>
    private static T? ReadProperty<T>(object? value, string propertyName)
    {
        if (value == null)
        {
            return default;
        }

        var property = value.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
        if (property == null)
        {
            return default;
        }

        var raw = property.GetValue(value, null);
        if (raw is T typed)
        {
            return typed;
        }

        try
        {
            return raw == null ? default : (T?)Convert.ChangeType(raw, typeof(T));
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Returns the first of the listed properties that holds a double, decimal or float, or 0 when
    /// none does; values of other types, including text, are skipped rather than parsed.
    /// </summary>
    private static double ReadPnlItemValue(object pnlItem)
    {
        if (pnlItem == null)
        {
            return 0;
        }

        foreach (var propertyName in new[] { "Value", "Amount", "NettingAssetValue", "AssetValue" })
        {
            var property = pnlItem.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null)
            {
                continue;
            }

            var raw = property.GetValue(pnlItem, null);
            if (raw is double value)
            {
                return value;
            }

            if (raw is decimal decimalValue)
            {
                return Convert.ToDouble(decimalValue);
            }

            if (raw is float floatValue)
            {
                return floatValue;
            }
        }

        return 0;
    }

    /// <summary>
    /// Combines the account's runtime type with the normalised names, so all accounts of one type
    /// share a cached reader per name list.
    /// </summary>
    private static string MetricCacheKey(object account, IEnumerable<string> names)
    {
        return account.GetType().FullName + "|" + string.Join(",", names.Select(NormalizeMetricName));
    }

    /// <summary>
    /// Looks up a metric through a cached reader for this account type and name list, else through
    /// a full recursive search. A successful search caches a reader that repeats the same search.
    /// </summary>
    private static bool TryReadAccountMetric(object? account, out double value, params string[] names)
    {
        value = 0;
        if (account == null)
        {
            return false;
        }

        var cacheKey = MetricCacheKey(account, names);
        if (MetricCache.TryGetValue(cacheKey, out var cached))
        {
            try
            {
                // When the cached reader throws because the metric is not found this time, the
                // entry is removed and a fresh search follows.
                value = cached(account);
                return true;
            }
            catch
            {
                MetricCache.TryRemove(cacheKey, out _);
            }
        }

        // Normalising lets differently written labels match: "Net P&L" and "Net PnL" both become
        // "netpl".
        var wantedNames = new HashSet<string>(names.Select(NormalizeMetricName), StringComparer.OrdinalIgnoreCase);
        if (!TryReadMetricRecursive(account, wantedNames, 0, out value))
        {
            return false;
        }

        // The delegate throws when nothing is found, which the cached path above turns into a
        // cache removal.
        MetricCache.TryAdd(cacheKey, acct =>
        {
            var wanted = new HashSet<string>(names.Select(NormalizeMetricName), StringComparer.OrdinalIgnoreCase);
            if (!TryReadMetricRecursive(acct, wanted, 0, out var metricValue))
            {
                throw new InvalidOperationException("Metric not found");
            }

            return metricValue;
        });

        return true;
    }

    /// <summary>
    /// Depth-first search capped at depth 3. Collections are scanned item by item, first as
    /// name/value objects and then recursively; other objects are checked property by property.
    /// </summary>
    private static bool TryReadMetricRecursive(object? source, HashSet<string> wantedNames, int depth, out double value)
    {
        value = 0;
        if (source == null || depth > 3)
        {
            return false;
        }

        // Strings are enumerable over their characters, so they are excluded before the collection
        // branch.
        if (source is string)
        {
            return false;
        }

        // Byte arrays skip the collection branch and fall through to the property scan.
        if (source is System.Collections.IEnumerable enumerable && source is not byte[])
        {
            foreach (var item in enumerable)
            {
                if (TryReadNamedMetricObject(item, wantedNames, out value) ||
                    TryReadMetricRecursive(item, wantedNames, depth + 1, out value))
                {
                    return true;
                }
            }

            return false;
        }

        var properties = source.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance);
        foreach (var property in properties)
        {
            if (property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            object? raw;
            try
            {
                raw = property.GetValue(source, null);
            }
            catch
            {
                continue;
            }

            if (raw == null)
            {
                continue;
            }

            // A wanted name returns only when its value is numeric or parseable; otherwise the
            // scan moves on to later properties.
            if (wantedNames.Contains(NormalizeMetricName(property.Name)) && TryExtractNumber(raw, out value))
            {
                return true;
            }

            // Only properties whose names look like containers are descended into, which keeps the
            // search from walking the whole object graph.
            if (IsLikelyMetricContainer(property.Name) &&
                (TryReadNamedMetricObject(raw, wantedNames, out value) ||
                 TryReadMetricRecursive(raw, wantedNames, depth + 1, out value)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Treats an object as a name/value pair: its first non-null label must normalise to a wanted
    /// name. Then the first value-like property that yields a number wins, with the object's own
    /// ToString parsed last.
    /// </summary>
    private static bool TryReadNamedMetricObject(object? item, HashSet<string> wantedNames, out double value)
    {
        value = 0;
        if (item == null)
        {
            return false;
        }

        var name = ReadFirstStringProperty(item, "Name", "Label", "Title", "Key", "Id", "DisplayName", "Description");
        if (string.IsNullOrWhiteSpace(name) || !wantedNames.Contains(NormalizeMetricName(name)))
        {
            return false;
        }

        foreach (var propertyName in new[] { "Value", "Amount", "AssetValue", "NettingAssetValue", "FormattedValue", "Text", "CurrentValue" })
        {
            var property = item.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            try
            {
                if (TryExtractNumber(property.GetValue(item, null), out value))
                {
                    return true;
                }
            }
            catch
            {
                // Ignore inaccessible properties; this is a best-effort broker UI mirror.
            }
        }

        return TryExtractNumber(item.ToString(), out value);
    }

    /// <summary>
    /// Returns the ToString of the first non-null listed property, or empty; a property holding an
    /// empty string still ends the search.
    /// </summary>
    private static string ReadFirstStringProperty(object source, params string[] propertyNames)
    {
        if (source == null)
        {
            return string.Empty;
        }

        foreach (var propertyName in propertyNames)
        {
            var property = source.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (property == null || property.GetIndexParameters().Length != 0)
            {
                continue;
            }

            try
            {
                var value = property.GetValue(source, null);
                if (value != null)
                {
                    return value.ToString() ?? string.Empty;
                }
            }
            catch
            {
                // Ignore and continue with other known names.
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Reads numeric types directly, then common value-holding properties, then the first number
    /// span in the text form.
    /// </summary>
    private static bool TryExtractNumber(object? raw, out double value)
    {
        value = 0;
        if (raw == null)
        {
            return false;
        }

        if (raw is double doubleValue)
        {
            value = doubleValue;
            return true;
        }

        if (raw is decimal decimalValue)
        {
            value = Convert.ToDouble(decimalValue);
            return true;
        }

        if (raw is float floatValue)
        {
            value = floatValue;
            return true;
        }

        if (raw is int intValue)
        {
            value = intValue;
            return true;
        }

        if (raw is long longValue)
        {
            value = longValue;
            return true;
        }

        // Each nested value goes back through this method, so a wrapper holding a wrapper holding
        // a decimal still resolves.
        foreach (var propertyName in new[] { "Value", "Amount", "Price", "Last", "LastPrice", "Bid", "Ask", "AssetValue", "NettingAssetValue" })
        {
            var nestedProperty = raw.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
            if (nestedProperty == null || nestedProperty.GetIndexParameters().Length != 0)
            {
                continue;
            }

            try
            {
                if (TryExtractNumber(nestedProperty.GetValue(raw, null), out value))
                {
                    return true;
                }
            }
            catch
            {
                // Keep trying other object shapes.
            }
        }

        var text = raw.ToString();
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        // Account metrics frequently arrive as text labels such as "$25,177"
        // or a currency value plus unit/profit symbol. Extract only the
        // numeric span before parsing.
        var match = Regex.Match(text, @"[-+]?\d[\d\s.,]*");
        // The span begins at the first digit with an optional sign and takes digits, spaces, dots
        // and commas; in "$25,177 USD" it is "25,177 ".
        if (!match.Success)
        {
            return false;
        }

        // FlexibleNumberParser resolves the separators using the current culture.
        if (!TryParseFlexibleNumber(match.Value, out value))
        {
            return false;
        }

        // A loss may put the currency symbol between the minus sign and the digits ("-$250") or
        // stand in parentheses ("($250)"), where the span above holds no sign.
        if (value > 0 && Regex.IsMatch(text.Substring(0, match.Index), @"(-\p{Sc}|\(\p{Sc}?)\s*$"))
        {
            // For "($250)" the text before the span ends in "($", and for "-$250" in "-$", so 250
            // becomes -250; a sign already inside the span is left as parsed.
            value = -value;
        }

        return true;
    }

    /// <summary>
    /// Parses with the current culture, and records text whose magnitude the parser reports as
    /// ambiguous, up to a count check of 20 entries.
    /// </summary>
    private static bool TryParseFlexibleNumber(string text, out double value)
    {
        if (!FlexibleNumberParser.TryParse(text, CultureInfo.CurrentCulture, out value, out var magnitudeAmbiguous))
        {
            return false;
        }

        // The ambiguous-text set is capped at 20 entries, so repeated unusual metric strings
        // cannot grow the set without limit.
        if (magnitudeAmbiguous && ambiguousMetricTextLogged.Count < 20)
        {
            // Each entry pairs the trimmed text with the round-trip value, so a repeated text and
            // result is stored once.
            ambiguousMetricTextLogged.TryAdd($"{text?.Trim()} -> {value.ToString("R", CultureInfo.InvariantCulture)}", 0);
        }

        return true;
    }

    /// <summary>
    /// Case-insensitive substring test on the property name; "AccountInfo", "Items" and "DailyPnl"
    /// qualify, while "Balance" does not.
    /// </summary>
    private static bool IsLikelyMetricContainer(string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
        {
            return false;
        }

        var normalized = propertyName.ToLowerInvariant();
        return normalized.Contains("info") ||
               normalized.Contains("activity") ||
               normalized.Contains("item") ||
               normalized.Contains("metric") ||
               normalized.Contains("stat") ||
               normalized.Contains("field") ||
               normalized.Contains("parameter") ||
               normalized.Contains("account") ||
               normalized.Contains("pnl");
    }

    /// <summary>
    /// Keeps only letters and digits in lower case, then folds "profitloss" and "pnl" to "pl";
    /// "Profit/Loss" and "P&amp;L" both become "pl".
    /// </summary>
    private static string NormalizeMetricName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            if (char.IsLetterOrDigit(ch))
            {
                builder.Append(char.ToLowerInvariant(ch));
            }
        }

        return builder.ToString()
            .Replace("profitloss", "pl")
            .Replace("pnl", "pl");
    }

    /// <summary>
    /// Maps NaN and infinities to 0 so they do not flow into price or P&amp;L arithmetic.
    /// </summary>
    private static double SafeNumber(double value)
    {
        return double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
    }

    /// <summary>
    /// Compares accounts by Id ignoring case; null on either side is no match, even when both are
    /// null.
    /// </summary>
    private static bool SameAccount(Account? left, Account? right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        // Quantower account instances are not guaranteed to be singleton wrappers across callbacks.
        return left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Same rule as SameAccount, applied to symbol ids.
    /// </summary>
    private static bool SameSymbol(Symbol? left, Symbol? right)
    {
        if (left == null || right == null)
        {
            return false;
        }

        // Like Account, Symbol object identity is not a trading guarantee in Quantower.
        return left.Id.Equals(right.Id, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs at Error level on the calling thread, then shows the platform alert and beeps on a
    /// thread-pool task so the caller is not held up.
    /// </summary>
    private void PanicAlert(string message)
    {
        Log(message, StrategyLoggingLevel.Error);

        Task.Run(() =>
        {
            try
            {
                // Quantower's native alert is the most reliable popup path inside the platform.
                Core.Instance.Alert(message, string.Empty, string.Empty, null);
            }
            catch
            {
                // Native alert might be unavailable in some terminal states; audit log still records it.
            }

            // Only one beep sounds at a time; a second alert during a beep still shows its popup
            // but skips the sound.
            if (Interlocked.CompareExchange(ref panicBeepActive, 1, 0) == 0)
            {
                try
                {
                    Console.Beep(2200, 750);
                }
                catch
                {
                    // Console beep can be unavailable in some hosts; native alert remains primary.
                }
                finally
                {
                    Interlocked.Exchange(ref panicBeepActive, 0);
                }
            }
        });
    }

    /// <summary>
    /// Cancels the shared token, then waits for each background task in turn for up to one second
    /// each, so seven unfinished tasks can delay shutdown by about seven seconds. It then disposes
    /// the token, clears the task fields and releases receiverMutex if held.
    /// </summary>
    private void StopBackgroundWorkers()
    {
        try
        {
            cts?.Cancel();
        }
        catch
        {
            // Shutdown may race with logout; disposing should still continue.
        }

        // Do not block forever during logout. Tasks are cooperatively cancelled,
        // and a bounded wait keeps Quantower log-out responsive.
        WaitQuietly(serverTask);
        WaitQuietly(watchdogTask);
        WaitQuietly(reconciliationTask);
        WaitQuietly(riskTask);
        WaitQuietly(controlTask);
        WaitQuietly(fallbackOcoWatchdogTask);
        WaitQuietly(reverseBridgePipeTask);

        try
        {
            cts?.Dispose();
        }
        catch
        {
            // Ignore duplicate dispose during shutdown.
        }

        // Fields are cleared after the waits so no disposed token or finished task stays
        // referenced.
        cts = null;
        serverTask = null;
        watchdogTask = null;
        reconciliationTask = null;
        riskTask = null;
        controlTask = null;
        fallbackOcoWatchdogTask = null;
        reverseBridgePipeTask = null;

        if (receiverMutex != null)
        {
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex, so it runs
                // only when ownership was recorded, and any failure is swallowed.
                if (receiverMutexHeld)
                {
                    receiverMutex.ReleaseMutex();
                }
            }
            catch
            {
                // This instance may have lost ownership during unexpected shutdown.
            }

            try
            {
                receiverMutex.Dispose();
            }
            catch
            {
                // Ignore duplicate dispose during plugin stop.
            }

            receiverMutex = null;
            receiverMutexHeld = false;
        }
    }

    /// <summary>
    /// Waits up to one second and ignores any exception, including the AggregateException from a
    /// cancelled or faulted task; a task still running afterwards is left running.
    /// </summary>
    private static void WaitQuietly(Task? task)
    {
        if (task == null || task.IsCompleted)
        {
            return;
        }

        try
        {
            task.Wait(1000);
        }
        catch
        {
            // Cancellation is expected during Quantower shutdown/logout.
        }
    }
}
