using System;
using System.Globalization;

namespace TradeBridge.Shared;

public sealed class RiskStateRecord
{
}

public sealed class NewsEventCache
{
}

public static class DailyTradeCounting
{
    public static bool ShouldCountNewPosition(DateTime openTime, DateTime utcNow, DateTime localNow, int windowSeconds, double subscribedSeconds, int graceSeconds) => throw new NotImplementedException("issue 6");
}

public static class FlexibleNumberParser
{
    public static bool TryParse(string text, CultureInfo culture, out double value, out bool magnitudeAmbiguous) => throw new NotImplementedException("issue 6");
}
