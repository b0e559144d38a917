using System.Threading;
using QuantowerTradeBridge.Quantower;
using Xunit;

namespace QuantowerTradeBridge.Tests;

public class StartStopTests
{
    [Fact]
    public void RunLoadsConfigAndRefusesASecondReceiverUntilStopped()
    {
        using var bridge = new BridgeHarness();
        bridge.Start();
        Assert.Equal(2, ((TradeBridge.Shared.FollowerAccountProfile[])bridge.Call("GetProfilesSnapshot")).Length);

        // The named mutex is owned per thread, so the second receiver starts on another thread.
        var second = new QuantowerTradeBridgeReceiver();
        var thread = new Thread(() => second.Run());
        thread.Start();
        thread.Join();

        bridge.Stop();
        var audit = bridge.AuditText();
        Assert.Contains("START receiver", audit);
        Assert.Contains("START_REJECTED duplicate_receiver_instance", audit);
        Assert.Contains("STOP receiver", audit);
        Assert.True(audit.IndexOf("START_REJECTED") < audit.IndexOf("STOP receiver"));

        // Once the first receiver has stopped, the mutex is free again.
        var third = new QuantowerTradeBridgeReceiver();
        third.Run();
        third.Stop();
        Assert.Equal(2, System.Text.RegularExpressions.Regex.Matches(bridge.AuditText(), "START receiver").Count);
    }
}
