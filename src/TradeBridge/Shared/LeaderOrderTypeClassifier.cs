using System;

namespace TradeBridge.Shared;

public static class LeaderOrderTypeClassifier
{
    /// <summary>
    /// The platform's order-type text, lower-cased (type id and type name joined), as the bridge's
    /// order type. Stop is tested before limit, so a stop-limit or trailing stop is copied as a stop
    /// at its trigger; anything else without "limit" is a market order.
    /// </summary>
    public static TargetOrderType FromTypeText(string typeText)
    {
        string text = typeText ?? string.Empty;
        if (text.Contains("stop", StringComparison.Ordinal))
        {
            return TargetOrderType.STOP;
        }

        return text.Contains("limit", StringComparison.Ordinal) ? TargetOrderType.LIMIT : TargetOrderType.MARKET;
    }
}
