using System;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private void ControlLoop(CancellationToken token)
    {
        throw new NotImplementedException("issue 7");
    }
}
