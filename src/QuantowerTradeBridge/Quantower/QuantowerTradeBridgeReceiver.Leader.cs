using System;
using System.Linq;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Called when every follower is flattened: each instrument the local leader still holds is
    /// detached, because the followers no longer hold its copy and mirroring the leader's later
    /// orders or position changes there (a partial close, say) would open them anew.
    /// </summary>
    private void DetachQuantowerLeaderInstruments(string reason)
    {
        Account? leaderAccount = leaderPlatform == BridgeLeaderPlatform.Quantower ? ResolveAccount(quantowerLeaderAccount) : null;
        if (leaderAccount == null)
        {
            return;
        }

        foreach (Position position in GetOpenPositions(leaderAccount))
        {
            string instrument = SafeSymbolName(GetSymbol(position));
            if (!string.IsNullOrWhiteSpace(instrument) && quantowerLeaderDetachedInstruments.TryAdd(instrument, 0))
            {
                Audit("Q_LEADER_DETACH instrument=" + instrument + " leaderQty=" + SignedPositionSize(position) + " reason=" + reason);
            }
        }
    }

    /// <summary>
    /// A detached instrument stays detached while the leader holds it. Once the leader is flat on
    /// it (or is no longer a local account), it is reattached here, so the leader's next trade on
    /// it starts from flat on both sides and is copied as usual.
    /// </summary>
    private bool IsQuantowerLeaderInstrumentDetached(string instrument)
    {
        if (string.IsNullOrWhiteSpace(instrument) || !quantowerLeaderDetachedInstruments.ContainsKey(instrument))
        {
            return false;
        }

        Account? leaderAccount = leaderPlatform == BridgeLeaderPlatform.Quantower ? ResolveAccount(quantowerLeaderAccount) : null;
        if (leaderAccount != null && GetOpenPositions(leaderAccount).Any(p => SafeSymbolName(GetSymbol(p)).Equals(instrument, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        if (quantowerLeaderDetachedInstruments.TryRemove(instrument, out _))
        {
            Audit("Q_LEADER_REATTACH instrument=" + instrument + " reason=leader_flat");
        }
        return false;
    }

    /// <summary>
    /// Leader-flat cleanup, one pass of the watchdog: once the local leader has had exposure and
    /// has been flat on every instrument for leaderFlatCleanupGraceMs, the enabled followers'
    /// leftover positions and working orders are cleaned up once. New leader exposure arms it
    /// again (SetLeaderNetPosition).
    /// </summary>
    private void CheckQuantowerLeaderFlatCleanup()
    {
        // The Control Center and runtime gates that stop a leader FLATTEN stop this one too.
        if (leaderPlatform != BridgeLeaderPlatform.Quantower || !cleanupFollowersWhenLeaderFlat || !quantowerRuntimeEnabled || !isControlCenterActive ||
            Volatile.Read(ref quantowerLeaderHadExposure) == 0 || Volatile.Read(ref quantowerLeaderFlatCleanupSent) != 0)
        {
            return;
        }

        // A working leader order is being mirrored, so its follower copies are not leftovers; the
        // grace time starts again once the leader has neither position nor working order.
        if (leaderNetPositionsByInstrument.Values.Any(net => Math.Abs(net) > 0.0000001) ||
            Core.Instance.Orders.Any(o => IsQuantowerLeaderOrder(o) && IsWorkingOrder(o)))
        {
            Interlocked.Exchange(ref quantowerLeaderFlatSinceTicks, 0);
            return;
        }

        long now = DateTime.UtcNow.Ticks;
        long flatSince = Interlocked.CompareExchange(ref quantowerLeaderFlatSinceTicks, now, 0);
        if (flatSince == 0 || TimeSpan.FromTicks(now - flatSince).TotalMilliseconds < leaderFlatCleanupGraceMs)
        {
            return;
        }

        if (Interlocked.CompareExchange(ref quantowerLeaderFlatCleanupInFlight, 1, 0) != 0)
        {
            return;
        }

        try
        {
            Interlocked.Exchange(ref quantowerLeaderFlatCleanupSent, 1);
            Audit("Q_LEADER_FLAT_CLEANUP account=" + quantowerLeaderAccount + " flatMs=" + TimeSpan.FromTicks(now - flatSince).TotalMilliseconds.ToString("0") + " graceMs=" + leaderFlatCleanupGraceMs);
            foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
            {
                Account? account = profile.Enabled && !IsQuantowerLeaderProfile(profile) ? ResolveAccount(profile.AccountID) : null;
                if (account != null)
                {
                    FlattenFollowerAccount(account, profile.AccountID, "leader_flat_cleanup");
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref quantowerLeaderFlatCleanupInFlight, 0);
        }
    }
}
