using System;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private void WatchdogLoop(CancellationToken token)
    {
        throw new NotImplementedException("issue 5");
    }

    private void ReconciliationLoop(CancellationToken token)
    {
        throw new NotImplementedException("issue 5");
    }
}
