using System;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private bool IsQuantowerLeaderInstrumentDetached(string instrument)
    {
        throw new NotImplementedException("issue 4");
    }
}
