using System;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeBridge.Shared;

/// <summary>
/// One leader event as it travels over the pipes, one JSON object per line. Prices of zero mean
/// "not set"; PositionSizeSync is the leader's signed net position on the instrument after the
/// event; TimestampTicks are UTC ticks stamped by the sender.
/// </summary>
public sealed class TradeMessage
{
    public string MessageID { get; set; } = string.Empty;
    public OrderAction Action { get; set; }
    public string LeaderOrderID { get; set; } = string.Empty;
    public string Instrument { get; set; } = string.Empty;
    public string Side { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public TargetOrderType OrderType { get; set; }
    public double LimitPrice { get; set; }
    public double StopPrice { get; set; }
    public string ParentLeaderOrderID { get; set; } = string.Empty;
    public double PositionSizeSync { get; set; }
    public long TimestampTicks { get; set; }
}

/// <summary>
/// JSON for the pipe messages and the small Control Center files. Enums travel as their names.
/// </summary>
public static class TradeMessageJson
{
    private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new JsonStringEnumConverter() }
    };

    /// <summary>Throws on text that is not one TradeMessage object, so the caller can reject it.</summary>
    public static TradeMessage Deserialize(string json) =>
        JsonSerializer.Deserialize<TradeMessage>(json, Options) ?? throw new JsonException("Empty message.");

    public static string Serialize(TradeMessage message) => JsonSerializer.Serialize(message, Options);

    /// <summary>
    /// The named property of a JSON object, matched ignoring case; a missing property or a JSON
    /// null gives null, and text that is not a JSON object throws.
    /// </summary>
    private static JsonElement? GetProperty(string json, string name)
    {
        using var document = JsonDocument.Parse(json);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("Expected a JSON object.");
        }

        foreach (var property in document.RootElement.EnumerateObject())
        {
            if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
            {
                return property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.Clone();
            }
        }

        return null;
    }

    public static string GetString(string json, string name)
    {
        var value = GetProperty(json, name);
        if (value == null)
        {
            return string.Empty;
        }

        return value.Value.ValueKind == JsonValueKind.String ? value.Value.GetString() ?? string.Empty : value.Value.GetRawText();
    }

    /// <summary>true, or the text "true"; anything else is false.</summary>
    public static bool GetBool(string json, string name)
    {
        var value = GetProperty(json, name);
        return value != null && (value.Value.ValueKind == JsonValueKind.True ||
            (value.Value.ValueKind == JsonValueKind.String && bool.TryParse(value.Value.GetString(), out var parsed) && parsed));
    }

    /// <summary>A whole number, written as a number or as text; anything else is 0.</summary>
    public static long GetLong(string json, string name)
    {
        var value = GetProperty(json, name);
        if (value == null)
        {
            return 0;
        }

        if (value.Value.ValueKind == JsonValueKind.Number && value.Value.TryGetInt64(out var number))
        {
            return number;
        }

        return value.Value.ValueKind == JsonValueKind.String && long.TryParse(value.Value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number) ? number : 0;
    }

    /// <summary>The enum member named by the text, ignoring case; blank or unknown text gives the fallback.</summary>
    public static T ParseEnum<T>(string text, T fallback) where T : struct, Enum =>
        !string.IsNullOrWhiteSpace(text) && Enum.TryParse<T>(text.Trim(), true, out var value) && Enum.IsDefined(value) ? value : fallback;

    /// <summary>Escapes text for use inside a JSON string literal.</summary>
    public static string Escape(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var sb = new StringBuilder(text.Length + 8);
        foreach (var ch in text)
        {
            switch (ch)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                case '\b': sb.Append("\\b"); break;
                case '\f': sb.Append("\\f"); break;
                default:
                    if (ch < ' ')
                    {
                        sb.Append("\\u").Append(((int)ch).ToString("x4", CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        sb.Append(ch);
                    }
                    break;
            }
        }

        return sb.ToString();
    }
}

public static class JsonNumberSafety
{
    /// <summary>NaN and infinities are not JSON numbers; they are written as 0.</summary>
    public static double Finite(double value) => double.IsNaN(value) || double.IsInfinity(value) ? 0 : value;
}
