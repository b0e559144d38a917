using System;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>One field of one journal line as text; a line that is not a JSON object gives an empty string.</summary>
    private static string ExtractJsonField(string json, string field)
    {
        try
        {
            return TradeMessageJson.GetString(json, field);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }
}
