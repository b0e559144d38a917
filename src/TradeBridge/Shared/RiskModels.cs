using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TradeBridge.Shared;

/// <summary>
/// One account's risk state as the risk-state file keeps it, so that a lock, the period's
/// baseline, the high watermark and the trade count survive a restart.
/// </summary>
public sealed class RiskStateRecord
{
    public string AccountID { get; set; } = string.Empty;
    public DateTime RiskPeriodStart { get; set; }
    public double BaselineBalance { get; set; }
    public double HighWatermark { get; set; }
    public double TrailingDrawdownFloor { get; set; }
    public bool Disabled { get; set; }
    public bool IsManuallyUnlocked { get; set; }
    public bool WasNewsDisabled { get; set; }
    public string DisableReason { get; set; } = string.Empty;
    public string RiskStatus { get; set; } = "Safe";
    public string RiskReason { get; set; } = string.Empty;
    public int DailyTradesCount { get; set; }
}

/// <summary>One listed news event; a time without an offset is taken as UTC.</summary>
public sealed class NewsEvent
{
    public string Title { get; set; } = string.Empty;
    public DateTime TimeUtc { get; set; }
}

/// <summary>
/// The news events file (a JSON array of events), read again only when the file changes. A file
/// that cannot be read keeps the events last read and reports the error.
/// </summary>
public sealed class NewsEventCache
{
    private readonly object sync = new object();
    private List<NewsEvent> events = new List<NewsEvent>();
    private string loadedStamp = string.Empty;
    private string loadError = string.Empty;

    public int Count
    {
        get { lock (sync) return events.Count; }
    }

    /// <summary>Reads the file if it changed; returns the load error of the file as it is now, empty when it reads well or is absent.</summary>
    public string Refresh(string path)
    {
        lock (sync)
        {
            var file = new FileInfo(path);
            var stamp = file.Exists ? file.LastWriteTimeUtc.Ticks + "|" + file.Length : string.Empty;
            if (stamp == loadedStamp)
            {
                return loadError;
            }

            loadedStamp = stamp;
            loadError = string.Empty;
            if (!file.Exists)
            {
                events = new List<NewsEvent>();
                return loadError;
            }

            try
            {
                events = (JsonSerializer.Deserialize<List<NewsEvent>>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new List<NewsEvent>())
                    .Where(e => e != null && e.TimeUtc != default)
                    .ToList();
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                loadError = ex.Message;
            }

            return loadError;
        }
    }

    /// <summary>The first event whose window (minutesBefore its time to minutesAfter it) holds utcNow, or null.</summary>
    public NewsEvent FindActive(DateTime utcNow, int minutesBefore, int minutesAfter)
    {
        lock (sync)
        {
            return events.FirstOrDefault(e =>
            {
                var time = e.TimeUtc.Kind == DateTimeKind.Local ? e.TimeUtc.ToUniversalTime() : e.TimeUtc;
                return utcNow >= time.AddMinutes(-Math.Max(0, minutesBefore)) && utcNow <= time.AddMinutes(Math.Max(0, minutesAfter));
            });
        }
    }
}

public static class DailyTradeCounting
{
    /// <summary>
    /// A position counts as a new trade when it opened within windowSeconds of now and the
    /// follower events have been subscribed for at least graceSeconds: positions the platform
    /// reports just after subscribing already existed. An OpenTime marked local is measured
    /// against local now, one marked UTC against UTC now, and an unmarked one against the nearer.
    /// </summary>
    public static bool ShouldCountNewPosition(DateTime openTime, DateTime utcNow, DateTime localNow, int windowSeconds, double subscribedSeconds, int graceSeconds)
    {
        if (subscribedSeconds < graceSeconds)
        {
            return false;
        }

        var utcAge = Math.Abs((utcNow - openTime).TotalSeconds);
        var localAge = Math.Abs((localNow - openTime).TotalSeconds);
        var age = openTime.Kind == DateTimeKind.Utc ? utcAge : openTime.Kind == DateTimeKind.Local ? localAge : Math.Min(utcAge, localAge);
        return age <= windowSeconds;
    }
}

public static class FlexibleNumberParser
{
    /// <summary>
    /// Parses a number written with either separator style: "25,177.50" and "25.177,50" both give
    /// 25177.5. With both separators the last one is the decimal point; a separator seen twice
    /// groups thousands; a single one followed by other than three digits is the decimal point.
    /// A single separator followed by exactly three digits ("25,177", "1.234") may be either:
    /// the culture decides, and magnitudeAmbiguous is set.
    /// </summary>
    public static bool TryParse(string text, CultureInfo culture, out double value, out bool magnitudeAmbiguous)
    {
        value = 0;
        magnitudeAmbiguous = false;
        var compact = new string((text ?? string.Empty).Where(c => !char.IsWhiteSpace(c)).ToArray()).TrimEnd('.', ',');
        var negative = compact.StartsWith("-", StringComparison.Ordinal);
        compact = compact.TrimStart('-', '+');
        if (compact.Length == 0 || !char.IsDigit(compact[0]) || compact.Any(c => !char.IsDigit(c) && c != '.' && c != ','))
        {
            return false;
        }

        var lastDot = compact.LastIndexOf('.');
        var lastComma = compact.LastIndexOf(',');
        char? decimalSeparator = null;
        if (lastDot >= 0 && lastComma >= 0)
        {
            decimalSeparator = lastDot > lastComma ? '.' : ',';
        }
        else if (lastDot >= 0 || lastComma >= 0)
        {
            var separator = lastDot >= 0 ? '.' : ',';
            var at = Math.Max(lastDot, lastComma);
            var digitsAfter = compact.Length - at - 1;
            if (compact.Count(c => c == separator) > 1)
            {
                decimalSeparator = null;
            }
            else if (digitsAfter != 3 || compact.Substring(0, at) == "0")
            {
                decimalSeparator = separator;
            }
            else
            {
                magnitudeAmbiguous = true;
                var cultureDecimal = (culture ?? CultureInfo.InvariantCulture).NumberFormat.NumberDecimalSeparator;
                decimalSeparator = cultureDecimal == separator.ToString() ? separator : null;
            }
        }

        var integerPart = decimalSeparator.HasValue ? compact.Substring(0, compact.LastIndexOf(decimalSeparator.Value)) : compact;
        var fractionPart = decimalSeparator.HasValue ? compact.Substring(compact.LastIndexOf(decimalSeparator.Value) + 1) : string.Empty;
        var normalized = integerPart.Replace(".", string.Empty).Replace(",", string.Empty) + (fractionPart.Length > 0 ? "." + fractionPart : string.Empty);
        if (fractionPart.Contains('.') || fractionPart.Contains(',')
            || !double.TryParse(normalized, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value))
        {
            value = 0;
            return false;
        }

        value = negative ? -value : value;
        return true;
    }
}
