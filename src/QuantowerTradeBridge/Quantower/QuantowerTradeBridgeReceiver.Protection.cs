using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// The dead-man switch for the pipe leader: silence longer than DeadManTimeoutMs while panic is
    /// armed alerts and, with FlattenOnHeartbeatLoss, flattens every follower once; the next accepted
    /// message arms it again.
    /// </summary>
    private void WatchdogLoop(CancellationToken token)
    {
        // The wait returns at once on stop, so shutdown does not sit out a pass.
        while (!token.WaitHandle.WaitOne(250))
        {
            try
            {
                long now = Stopwatch.GetTimestamp();
                // A local Quantower leader sends no heartbeats, so its quiet spells are not
                // silence. The last-message time is kept current instead, so a switch back to the
                // pipe leader gets a full timeout window, as a start does.
                if (leaderPlatform != BridgeLeaderPlatform.NT8)
                {
                    Interlocked.Exchange(ref lastMessageStopwatchTicks, now);
                    // Its counterpart for the local leader: followers still holding positions or
                    // orders after the leader has stayed flat are cleaned up once.
                    CheckQuantowerLeaderFlatCleanup();
                    continue;
                }

                long lastMessage = Interlocked.Read(ref lastMessageStopwatchTicks);
                double silentMs = StopwatchTicksToMilliseconds(now - lastMessage);
                if (silentMs <= DeadManTimeoutMs)
                {
                    if (heartbeatTransientFailures > 0)
                    {
                        Audit("HEARTBEAT_RESTORED failedChecks=" + heartbeatTransientFailures);
                        heartbeatTransientFailures = 0;
                    }
                    continue;
                }

                // A message still being processed is the leader talking, however long it takes.
                if (Volatile.Read(ref messageProcessingDepth) > 0)
                {
                    continue;
                }

                // Failed checks are counted for the whole silent spell, so it is audited once when
                // it begins and once when messages return.
                heartbeatTransientFailures++;
                if (heartbeatTransientFailures == 1)
                {
                    long lastActivity = Interlocked.Read(ref lastLeaderActivityStopwatchTicks);
                    Audit("HEARTBEAT_LOST silentMs=" + silentMs.ToString("0", CultureInfo.InvariantCulture)
                        + " timeoutMs=" + DeadManTimeoutMs
                        + " lastActivityMs=" + (lastActivity == 0 ? "none" : StopwatchTicksToMilliseconds(now - lastActivity).ToString("0", CultureInfo.InvariantCulture))
                        + " armed=" + (panicArmed == 1)
                        + " flattenOnLoss=" + FlattenOnHeartbeatLoss);
                }

                // The leader no longer vouches for the positions it last reported. They are dropped
                // once per silent spell, as a disabled runtime drops them, so reconciliation cannot
                // rebuild what a flatten just closed, and the follower positions that nothing covers
                // now fall to the emergency stop.
                if (Interlocked.Read(ref lastStaleCleanupStopwatchTicks) < lastMessage)
                {
                    Interlocked.Exchange(ref lastStaleCleanupStopwatchTicks, now);
                    Audit("LEADER_STATE_STALE_CLEARED instruments=" + string.Join(",", leaderNetPositionsByInstrument.Keys));
                    leaderNetPositionsByInstrument.Clear();
                    ignoredMismatches.Clear();
                    pendingMismatchAlerts.Clear();
                }

                // The exchange disarms and tells whether this spell found panic armed, so the
                // flatten runs once until an accepted message arms it again.
                if (Interlocked.Exchange(ref panicArmed, 0) == 1)
                {
                    string reason = "Leader silent for " + silentMs.ToString("0", CultureInfo.InvariantCulture) + " ms (DeadManTimeoutMs " + DeadManTimeoutMs + ").";
                    RaiseAlert(BridgeAlertSeverity.Critical, "HEARTBEAT_LOST", string.Empty, string.Empty,
                        reason + (FlattenOnHeartbeatLoss ? " All followers are flattened." : " Followers are left as they are (FlattenOnHeartbeatLoss is off)."), false);
                    if (FlattenOnHeartbeatLoss)
                    {
                        EmergencyFlatten(reason);
                    }
                }
            }
            catch (Exception ex)
            {
                Audit("WATCHDOG_ERROR error=" + ex.Message);
            }
        }
    }

    private void ReconciliationLoop(CancellationToken token)
    {
        while (!token.WaitHandle.WaitOne(Math.Max(50, ReconcileIntervalMs)))
        {
            try
            {
                // Position events start the emergency stop's debounce, but a position that does not
                // change raises no second event; each pass looks at every follower position again,
                // to finish the wait and to drop a stop the leader now covers.
                foreach (Position position in Core.Instance.Positions.ToArray())
                {
                    if (IsFollowerAccount(GetAccount(position)))
                    {
                        CheckAndPlaceEmergencySl(position);
                    }
                }

                ReconcileFollowerPositions();
            }
            catch (Exception ex)
            {
                Audit("RECONCILE_ERROR error=" + ex.Message);
            }
        }
    }

    private void ReconcileFollowerPositions()
    {
        // A flatten and its quiet period move the follower positions on purpose.
        if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
        {
            return;
        }

        foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
        {
            if (!profile.Enabled || IsQuantowerLeaderProfile(profile))
            {
                continue;
            }

            Account? account = ResolveAccount(profile.AccountID);
            if (account == null)
            {
                continue;
            }

            foreach (ReconcileDifference difference in GetReconcileDifferences(profile, account))
            {
                if (Math.Abs(difference.Delta) < 1e-7)
                {
                    pendingMismatchAlerts.TryRemove(difference.Key, out _);
                    continue;
                }

                if (ignoredMismatches.TryGetValue(difference.Key, out double ignoredLeaderNet))
                {
                    if (Math.Abs(ignoredLeaderNet - difference.LeaderNet) < 1e-7)
                    {
                        continue;
                    }

                    // The ignore holds only for the leader position it was given for.
                    ignoredMismatches.TryRemove(difference.Key, out _);
                    Audit("RECONCILE_IGNORE_LAPSED account=" + profile.AccountID + " symbol=" + difference.Symbol.Name + " leader=" + difference.Instrument + " leaderNet=" + FormatQty(difference.LeaderNet));
                }

                // A follower that just moved, or still has an entry or bracket on its way, is
                // catching up with the leader rather than drifting from it.
                if (difference.FamilySymbols.Any(s => IsFollowerPositionRecentlyChanged(account.Name, s.Name) || HasWorkingEntryOrStagedBracket(profile, account, s)))
                {
                    continue;
                }

                // The first sighting is stored; DateTime.MinValue marks a mismatch already alerted,
                // and as the oldest time it also stays past the grace.
                DateTime now = DateTime.UtcNow;
                DateTime firstSeen = pendingMismatchAlerts.GetOrAdd(difference.Key, now);
                if ((now - firstSeen).TotalMilliseconds < ReconcileGraceMs)
                {
                    continue;
                }

                if (firstSeen != DateTime.MinValue)
                {
                    pendingMismatchAlerts[difference.Key] = DateTime.MinValue;
                    Audit("RECONCILE_MISMATCH account=" + profile.AccountID + " symbol=" + difference.Symbol.Name + " target=" + FormatQty(difference.Target) + " actual=" + FormatQty(difference.Actual) + " leader=" + difference.Instrument + " leaderNet=" + FormatQty(difference.LeaderNet));
                    RaiseAlert(BridgeAlertSeverity.Warning, "POSITION_MISMATCH", profile.AccountID, difference.Symbol.Name,
                        "Follower holds the equivalent of " + FormatQty(difference.Actual) + " " + difference.Symbol.Name + " where the leader's position scales to " + FormatQty(difference.Target) + ".", false);
                }

                if (EnableAutoReconciliation)
                {
                    SubmitReconcileOrder(profile, account, difference, "quantower_reconcile", "auto_reconcile");
                }
            }
        }
    }

    /// <summary>
    /// The leader's positions scaled to the profile, each against the account's holding. With
    /// mini/micro optimisation a contract family is compared as a whole in micros, as
    /// BuildReconciliationTargets repairs it: its targets may name both the mini and the micro, so
    /// they are summed, and the follower's mini and micro holdings are summed the same way.
    /// </summary>
    private List<ReconcileDifference> GetReconcileDifferences(FollowerAccountProfile profile, Account account)
    {
        var differences = new List<ReconcileDifference>();
        foreach (KeyValuePair<string, double> leader in GetReconcileLeaderNets())
        {
            IReadOnlyList<PositionTarget> targets = BuildReconciliationTargets(leader.Key, leader.Value, profile, optimizeMiniMicroContracts);
            string root = ExtractRootSymbol(leader.Key);
            if (!optimizeMiniMicroContracts || !TryGetContractFamily(root, out ContractFamily family, out _))
            {
                foreach (PositionTarget target in targets)
                {
                    Symbol? symbol = ResolveSymbol(target.Symbol, account);
                    if (symbol != null)
                    {
                        differences.Add(new ReconcileDifference(profile.AccountID + "|" + symbol.Name, leader.Key, leader.Value, symbol, new[] { symbol }, target.Quantity, GetNetPosition(account, symbol)));
                    }
                }
                continue;
            }

            Symbol? mini = ResolveSymbol(ReplaceRootSymbol(leader.Key, root, family.MiniSymbol), account);
            Symbol? micro = ResolveSymbol(ReplaceRootSymbol(leader.Key, root, family.MicroSymbol), account);
            double targetMicros = targets.Sum(t => TryGetContractFamily(ExtractRootSymbol(t.Symbol), out _, out bool isMicro) && isMicro ? t.Quantity : t.Quantity * family.MicroPerMini);
            double actualMicros = (mini == null ? 0 : GetNetPosition(account, mini) * family.MicroPerMini) + (micro == null ? 0 : GetNetPosition(account, micro));
            // The correction goes in micros, like the reconciliation targets, and in minis only when
            // the profile wants no mixed contracts (or has no micro) and the gap is whole minis.
            Symbol? correction = micro;
            double unit = 1;
            double gapMinis = (targetMicros - actualMicros) / family.MicroPerMini;
            if ((profile.NoMixedContracts || micro == null) && mini != null && Math.Abs(gapMinis - Math.Round(gapMinis)) < 1e-7)
            {
                correction = mini;
                unit = family.MicroPerMini;
            }
            if (correction == null)
            {
                continue;
            }

            differences.Add(new ReconcileDifference(profile.AccountID + "|" + leader.Key, leader.Key, leader.Value, correction,
                new[] { mini, micro }.Where(s => s != null).ToArray(), targetMicros / unit, actualMicros / unit));
        }

        return differences;
    }

    /// <summary>
    /// With mini/micro optimisation, leader entries of one contract family are summed in micros
    /// under one instrument: the follower's family is compared as a whole, so an ES and an MES entry
    /// must not each pull it toward their own size.
    /// </summary>
    private Dictionary<string, double> GetReconcileLeaderNets()
    {
        var nets = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        foreach (KeyValuePair<string, double> pair in leaderNetPositionsByInstrument.ToArray())
        {
            string root = ExtractRootSymbol(pair.Key);
            if (!optimizeMiniMicroContracts || !TryGetContractFamily(root, out ContractFamily family, out bool isMicro))
            {
                nets[pair.Key] = pair.Value;
                continue;
            }

            string instrument = nets.Keys.FirstOrDefault(k => SameContractFamily(k, pair.Key)) ?? ReplaceRootSymbol(pair.Key, root, family.MicroSymbol);
            nets[instrument] = (nets.TryGetValue(instrument, out double sum) ? sum : 0) + (isMicro ? pair.Value : pair.Value * family.MicroPerMini);
        }

        return nets;
    }

    /// <summary>
    /// A corrective order copies the leader's exposure, so it passes the licence check first, under
    /// its own context. Attempts on one account and symbol are spaced by ReconcileResubmitGuardMs,
    /// so a correction still filling is not sent twice. Returns a short outcome for the ack.
    /// </summary>
    private string SubmitReconcileOrder(FollowerAccountProfile profile, Account account, ReconcileDifference difference, string context, string reason)
    {
        long nowTicks = DateTime.UtcNow.Ticks;
        if (lastReconcileSubmitTicks.TryGetValue(difference.Key, out long lastTicks) && TimeSpan.FromTicks(nowTicks - lastTicks).TotalMilliseconds < ReconcileResubmitGuardMs)
        {
            return difference.Symbol.Name + ": a correction was tried moments ago and is not repeated yet";
        }

        lastReconcileSubmitTicks[difference.Key] = nowTicks;
        if (!IsLicensedForCopy(context, difference.Symbol.Name))
        {
            return difference.Symbol.Name + ": blocked by the licence check";
        }

        return difference.Symbol.Name + (PlaceReconcileOrder(profile, account, difference.Symbol, difference.Delta, reason) ? ": corrective order placed" : ": corrective order not placed");
    }

    /// <summary>
    /// Places the market order that moves the account's holding on the symbol by the signed
    /// quantity, built like a copied order. Its group id carries ReconcileGroupPrefix and its comment
    /// ends in "|RECONCILE", so HasWorkingEntryOrStagedBracket does not take it for a new entry.
    /// </summary>
    private bool PlaceReconcileOrder(FollowerAccountProfile profile, Account account, Symbol symbol, double delta, string reason)
    {
        string side = delta > 0 ? "BUY" : "SELL";
        string reconcileId = ReconcileGroupPrefix + Guid.NewGuid().ToString("N");
        // The risk rules hold for corrections as for copies, so a locked account is not rebuilt.
        if (!CanSubmitByRisk(profile, account, symbol, side, Math.Abs(delta), symbol.Name, reconcileId, out double allowedQuantity, 0))
        {
            return false;
        }

        var message = new TradeMessage
        {
            MessageID = Guid.NewGuid().ToString("N"),
            Action = OrderAction.SUBMIT,
            LeaderOrderID = reconcileId,
            Instrument = symbol.Name,
            Side = side,
            Quantity = allowedQuantity,
            OrderType = TargetOrderType.MARKET,
            TimestampTicks = DateTime.UtcNow.Ticks
        };
        PlaceOrderRequestParameters? request = BuildOrderRequest(message, account, symbol, MapKey(reconcileId, profile.AccountID) + "|" + symbol.Name + "|RECONCILE", reconcileId);
        if (request == null)
        {
            return false;
        }

        TradingOperationResult result = Core.Instance.PlaceOrder(request);
        Audit("RECONCILE_PLACE account=" + profile.AccountID + " symbol=" + symbol.Name + " side=" + side + " qty=" + FormatQty(allowedQuantity) + " group=" + reconcileId + " reason=" + reason + " result=" + ResultText(result));
        if (!IsSuccess(result))
        {
            RaiseAlert(BridgeAlertSeverity.Critical, "RECONCILE_FAILED", profile.AccountID, symbol.Name, "Corrective order failed: " + ResultText(result) + ". Check the account.", false);
            return false;
        }

        return true;
    }

    /// <summary>
    /// IgnoreMismatch command: the account's current reconciliation mismatches are ignored until
    /// the leader's position changes. Returns the text for the command's acknowledgement.
    /// </summary>
    private string IgnoreAccountMismatches(FollowerAccountProfile profile, Account account, string reason)
    {
        var ignored = new List<string>();
        foreach (ReconcileDifference difference in GetReconcileDifferences(profile, account))
        {
            if (Math.Abs(difference.Delta) < 1e-7)
            {
                continue;
            }

            // The leader's net is kept, so the ignore lapses as soon as the leader moves.
            ignoredMismatches[difference.Key] = difference.LeaderNet;
            pendingMismatchAlerts.TryRemove(difference.Key, out _);
            ignored.Add(difference.Symbol.Name);
            Audit("RECONCILE_IGNORE account=" + profile.AccountID + " symbol=" + difference.Symbol.Name + " target=" + FormatQty(difference.Target) + " actual=" + FormatQty(difference.Actual) + " leaderNet=" + FormatQty(difference.LeaderNet) + " reason=" + reason);
        }

        return ignored.Count == 0
            ? "No position mismatch on " + profile.AccountID + "."
            : "Ignoring the mismatch on " + string.Join(", ", ignored) + " until the leader's position changes.";
    }

    /// <summary>
    /// SynchronizeMismatch command: corrective orders now bring the account to the leader's scaled
    /// position, through the reconciliation code and behind its licence check. Returns the text for
    /// the command's acknowledgement.
    /// </summary>
    private string SynchronizeAccountMismatches(FollowerAccountProfile profile, Account account, string reason)
    {
        var outcomes = new List<string>();
        foreach (ReconcileDifference difference in GetReconcileDifferences(profile, account))
        {
            if (Math.Abs(difference.Delta) < 1e-7)
            {
                continue;
            }

            // An explicit synchronize overrides an earlier ignore and needs no grace.
            ignoredMismatches.TryRemove(difference.Key, out _);
            outcomes.Add(SubmitReconcileOrder(profile, account, difference, "quantower_synchronize", "synchronize " + reason));
        }

        return outcomes.Count == 0
            ? "No position mismatch on " + profile.AccountID + "."
            : string.Join("; ", outcomes) + ".";
    }

    private static string FormatQty(double quantity)
    {
        return quantity.ToString("0.########", CultureInfo.InvariantCulture);
    }

    private sealed class ReconcileDifference
    {
        public ReconcileDifference(string key, string instrument, double leaderNet, Symbol symbol, Symbol[] familySymbols, double target, double actual)
        {
            Key = key;
            Instrument = instrument;
            LeaderNet = leaderNet;
            Symbol = symbol;
            FamilySymbols = familySymbols;
            Target = target;
            Actual = actual;
        }

        public string Key { get; }
        public string Instrument { get; }
        public double LeaderNet { get; }
        public Symbol Symbol { get; }
        public Symbol[] FamilySymbols { get; }
        public double Target { get; }
        public double Actual { get; }
        public double Delta => Target - Actual;
    }
}
