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

    /// <summary>
    /// IgnoreMismatch command: the account's current reconciliation mismatches are ignored until
    /// the leader's position changes. Returns the text for the command's acknowledgement.
    /// </summary>
    private string IgnoreAccountMismatches(FollowerAccountProfile profile, Account account, string reason)
    {
        throw new NotImplementedException("issue 5");
    }

    /// <summary>
    /// SynchronizeMismatch command: corrective orders now bring the account to the leader's scaled
    /// position, through the reconciliation code and behind its licence check. Returns the text for
    /// the command's acknowledgement.
    /// </summary>
    private string SynchronizeAccountMismatches(FollowerAccountProfile profile, Account account, string reason)
    {
        throw new NotImplementedException("issue 5");
    }
}
