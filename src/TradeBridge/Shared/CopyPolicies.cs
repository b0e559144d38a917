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
    public static bool IsRiskReducing(double net, bool isBuy, double qty) => throw new NotImplementedException("issue 3");
}
