using System;

namespace TradeBridge.Shared;

public static class PlaceRetryPolicy
{
    public enum Decision
    {
        DoNotRetry,
        CheckExistingThenRetry
    }

    public static Decision Decide(string resultText, bool isMarket) => throw new NotImplementedException("issue 3");

    public static bool IsAmbiguous(string resultText) => throw new NotImplementedException("issue 3");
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
