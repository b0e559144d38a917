using System;

namespace TradeBridge.Shared;

public static class PlaceRetryPolicy
{
    public enum Decision
    {
        DoNotRetry,
        CheckExistingThenRetry
    }

    /// <summary>
    /// A clear rejection is final: the same request would be refused again. Only a timeout, whose
    /// order may have reached the broker, is retried, and only after looking for that order. A
    /// market order that got through has usually filled already and no longer shows as working, so
    /// the look-up could not find it and a retry would double the position: it is not retried.
    /// </summary>
    public static Decision Decide(string resultText, bool isMarket) =>
        IsAmbiguous(resultText) && !isMarket ? Decision.CheckExistingThenRetry : Decision.DoNotRetry;

    /// <summary>A timed-out request: the platform gave no answer, so the order's fate is unknown.</summary>
    public static bool IsAmbiguous(string resultText)
    {
        string text = (resultText ?? string.Empty).ToLowerInvariant();
        return text.Contains("timeout") || text.Contains("timed out") || text.Contains("time out");
    }
}

public static class RiskReduction
{
    /// <summary>
    /// An order reduces risk when it trades against the net position and is no larger than it:
    /// with net +2, a SELL of 1 or 2 reduces; a SELL of 3 reverses and a BUY adds, so neither does.
    /// </summary>
    public static bool IsRiskReducing(double net, bool isBuy, double qty) =>
        Math.Abs(net) > 1e-7 && (isBuy ? net < 0 : net > 0) && Math.Abs(qty) <= Math.Abs(net) + 1e-7;
}
