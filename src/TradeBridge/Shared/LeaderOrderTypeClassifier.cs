using System;

namespace TradeBridge.Shared;

public static class LeaderOrderTypeClassifier
{
    public static TargetOrderType FromTypeText(string typeText) => throw new NotImplementedException("issue 4");
}
