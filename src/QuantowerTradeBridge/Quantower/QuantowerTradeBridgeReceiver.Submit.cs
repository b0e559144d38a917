/*
 * Carries trades in two directions. When the Quantower account is the leader, its order events are
 * filtered, checked against entry coverage, processed locally and queued in reverseBridgeQueue.
 * OutboundBridgePipeLoop drains that queue on a background thread and writes each message as one
 * JSON line to a named pipe, sending heartbeats when the queue is idle. As a follower,
 * SubmitForAllFollowers sends each copied leg to every eligible follower account, after license,
 * risk and duplicate checks, with limited retries when placing the order fails. Per-order entry
 * coverage is kept in quantowerLeaderEntryCoverageByOrder, and the license result is cached in
 * static fields.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Runs a leader message through a chain of gates in this order: null or non-Quantower leader,
    /// detached instrument, inactive control center, disabled runtime. A message that passes is
    /// marked received, audited, tracked for coverage, processed locally unless it is a heartbeat,
    /// and then queued for the reverse pipe.
    /// </summary>
    private void PublishQuantowerLeaderMessage(TradeMessage message)
    {
        if (message == null || leaderPlatform != BridgeLeaderPlatform.Quantower)
        {
            return;
        }

        // Only SUBMIT and MODIFY are blocked for a detached instrument, so cancels and other
        // actions on that instrument still go through.
        if ((message.Action == OrderAction.SUBMIT || message.Action == OrderAction.MODIFY) &&
            IsQuantowerLeaderInstrumentDetached(message.Instrument))
        {
            Audit("Q_LEADER_SKIP detached_after_flatten action=" + message.Action + " leaderOrder=" + message.LeaderOrderID + " instrument=" + message.Instrument);
            return;
        }

        if (!isControlCenterActive)
        {
            // Heartbeats are dropped here without an audit line, so the log shows only skipped
            // order actions.
            if (message.Action != OrderAction.HEARTBEAT)
            {
                Audit("Q_LEADER_SKIP control_center_inactive action=" + message.Action + " leaderOrder=" + message.LeaderOrderID);
            }
            return;
        }

        if (!quantowerRuntimeEnabled)
        {
            if (message.Action != OrderAction.HEARTBEAT)
            {
                Audit("Q_LEADER_SKIP quantower_runtime_disabled action=" + message.Action + " leaderOrder=" + message.LeaderOrderID);
            }
            return;
        }

        MarkMessageReceived(message);
        Audit("Q_LEADER_TX action=" + message.Action + " leaderOrder=" + message.LeaderOrderID + " symbol=" + message.Instrument + " qty=" + message.Quantity.ToString(CultureInfo.InvariantCulture));
        TrackQuantowerLeaderEntryCoverage(message);
        // Heartbeats still reach the queue and the pipe, but they are not handled locally.
        if (message.Action != OrderAction.HEARTBEAT)
        {
            ProcessMessage(message);
        }
        // When the pipe reader falls behind, the oldest entries are discarded first, which keeps
        // the queue at about 50000 messages.
        while (reverseBridgeQueue.Count > 50000 && reverseBridgeQueue.TryDequeue(out _))
        {
        }

        reverseBridgeQueue.Enqueue(message);
    }

    /// <summary>
    /// Records the signed quantity of each leader entry order so that later position changes can be
    /// matched against it. Bracket legs, synthetic QPOSMKT- orders and messages without an ID or
    /// instrument are ignored.
    /// </summary>
    private void TrackQuantowerLeaderEntryCoverage(TradeMessage message)
    {
        if (message == null ||
            string.IsNullOrWhiteSpace(message.LeaderOrderID) ||
            string.IsNullOrWhiteSpace(message.Instrument) ||
            IsBracketLeg(message) ||
            IsSyntheticQuantowerLeaderPositionOrder(message.LeaderOrderID))
        {
            return;
        }

        // Buy-side orders are stored as positive and sell-side as negative: buy 2 gives +2, sell 3
        // gives -3. A second SUBMIT with the same leader order ID replaces the earlier entry,
        // which resets its remaining quantity and clears any cancel hold.
        if (message.Action == OrderAction.SUBMIT && message.Quantity > 1e-7)
        {
            double signedQuantity = IsBuySide(message.Side) ? Math.Abs(message.Quantity) : -Math.Abs(message.Quantity);
            quantowerLeaderEntryCoverageByOrder[message.LeaderOrderID] = new QuantowerLeaderEntryCoverage(message.Instrument, signedQuantity);
            Audit("Q_LEADER_ENTRY_COVERAGE_ADD leaderOrder=" + message.LeaderOrderID + " instrument=" + message.Instrument + " signedQty=" + signedQuantity.ToString("0.########", CultureInfo.InvariantCulture));
        }
        else if (message.Action == OrderAction.CANCEL &&
                 quantowerLeaderEntryCoverageByOrder.TryGetValue(message.LeaderOrderID, out QuantowerLeaderEntryCoverage? coverage))
        {
            // A cancel does not remove the entry at once. The entry can still be consumed until
            // PruneExpiredQuantowerLeaderEntryCoverage removes it after
            // QuantowerLeaderEntryCoverageCancelHoldMs.
            coverage.CancelPendingUntilUtcTicks = DateTime.UtcNow.AddMilliseconds(QuantowerLeaderEntryCoverageCancelHoldMs).Ticks;
            Audit("Q_LEADER_ENTRY_COVERAGE_CANCEL_PENDING leaderOrder=" + message.LeaderOrderID + " instrument=" + coverage.Instrument + " holdMs=" + QuantowerLeaderEntryCoverageCancelHoldMs.ToString(CultureInfo.InvariantCulture));
        }
    }

    /// <summary>
    /// Returns the part of a signed position change on an instrument that outstanding
    /// same-direction entries account for, and draws those entries down. A delta of zero returns 0
    /// without pruning. A sell delta against buy-only entries returns 0.
    /// </summary>
    private double ConsumeQuantowerLeaderEntryCoverage(string instrument, double signedDelta)
    {
        double unexplainedSigned = signedDelta;
        int direction = Math.Sign(signedDelta);
        if (direction == 0)
        {
            return 0;
        }

        // Expired cancel holds are pruned first, so they cannot absorb the delta.
        PruneExpiredQuantowerLeaderEntryCoverage(DateTime.UtcNow.Ticks);
        // The loop runs over a snapshot of the dictionary, which allows removal inside it. Entries
        // are drawn down in the dictionary's enumeration order, which is not submission order.
        foreach (KeyValuePair<string, QuantowerLeaderEntryCoverage> pair in quantowerLeaderEntryCoverageByOrder.ToArray())
        {
            if (Math.Abs(unexplainedSigned) < 1e-7)
            {
                break;
            }

            QuantowerLeaderEntryCoverage? coverage = pair.Value;
            if (coverage == null ||
                !coverage.Instrument.Equals(instrument, StringComparison.OrdinalIgnoreCase) ||
                Math.Sign(coverage.RemainingSignedQuantity) != direction)
            {
                continue;
            }

            // Worked example: entries A=+1 and B=+2 on one instrument, delta +2.5. A gives 1 and
            // is removed, leaving 1.5 unexplained. B gives 1.5 and keeps +0.5. The method returns
            // +2.5.
            double coveredMagnitude = Math.Min(Math.Abs(unexplainedSigned), Math.Abs(coverage.RemainingSignedQuantity));
            double covered = coveredMagnitude * direction;
            coverage.RemainingSignedQuantity -= covered;
            unexplainedSigned -= covered;
            if (Math.Abs(coverage.RemainingSignedQuantity) < 1e-7)
            {
                quantowerLeaderEntryCoverageByOrder.TryRemove(pair.Key, out _);
            }
        }

        // The result has the same sign as signedDelta and its magnitude is at most |signedDelta|.
        return signedDelta - unexplainedSigned;
    }

    /// <summary>
    /// Removes every coverage entry for the instrument, compared without regard to case, whether or
    /// not a cancel hold is pending.
    /// </summary>
    private void ClearQuantowerLeaderEntryCoverage(string instrument)
    {
        foreach (KeyValuePair<string, QuantowerLeaderEntryCoverage> pair in quantowerLeaderEntryCoverageByOrder.ToArray())
        {
            if (pair.Value != null && pair.Value.Instrument.Equals(instrument, StringComparison.OrdinalIgnoreCase))
            {
                quantowerLeaderEntryCoverageByOrder.TryRemove(pair.Key, out _);
            }
        }
    }

    /// <summary>
    /// Removes entries whose cancel-hold deadline has passed. Entries with a zero deadline were
    /// never cancelled and are kept. The audit line is written only when this call's own TryRemove
    /// succeeds, so an entry removed elsewhere at the same time is not logged.
    /// </summary>
    private void PruneExpiredQuantowerLeaderEntryCoverage(long nowUtcTicks)
    {
        foreach (KeyValuePair<string, QuantowerLeaderEntryCoverage> pair in quantowerLeaderEntryCoverageByOrder.ToArray())
        {
            QuantowerLeaderEntryCoverage? coverage = pair.Value;
            if (coverage != null &&
                coverage.CancelPendingUntilUtcTicks > 0 &&
                coverage.CancelPendingUntilUtcTicks <= nowUtcTicks &&
                quantowerLeaderEntryCoverageByOrder.TryRemove(pair.Key, out _))
            {
                Audit("Q_LEADER_ENTRY_COVERAGE_EXPIRE leaderOrder=" + pair.Key + " instrument=" + coverage.Instrument);
            }
        }
    }

    private static bool IsSyntheticQuantowerLeaderPositionOrder(string leaderOrderId)
    {
        // The prefix match is ordinal, so it is case-sensitive.
        return !string.IsNullOrWhiteSpace(leaderOrderId) &&
               leaderOrderId.StartsWith("QPOSMKT-", StringComparison.Ordinal);
    }

    /// <summary>
    /// When no snapshot is given, one is read from the order. PositionSizeSync carries the leader
    /// account's current net position on the symbol, or 0 when the symbol cannot be resolved. Each
    /// call creates a new message ID.
    /// </summary>
    private TradeMessage BuildQuantowerLeaderMessage(OrderAction action, object order, QuantowerLeaderOrderSnapshot snapshot)
    {
        Symbol? symbol = GetSymbol(order);
        QuantowerLeaderOrderSnapshot resolvedSnapshot = snapshot ?? QuantowerLeaderOrderSnapshot.FromOrder(order);
        double positionSize = symbol == null ? 0 : GetQuantowerLeaderNetPosition(symbol);

        return new TradeMessage
        {
            MessageID = Guid.NewGuid().ToString("N"),
            Action = action,
            LeaderOrderID = resolvedSnapshot.OrderID,
            Instrument = SafeSymbolName(symbol),
            Side = resolvedSnapshot.Side,
            Quantity = resolvedSnapshot.Quantity,
            OrderType = resolvedSnapshot.OrderType,
            LimitPrice = resolvedSnapshot.LimitPrice,
            StopPrice = resolvedSnapshot.StopPrice,
            ParentLeaderOrderID = resolvedSnapshot.ParentLeaderOrderID,
            PositionSizeSync = positionSize,
            TimestampTicks = DateTime.UtcNow.Ticks
        };
    }

    /// <summary>
    /// Picks the first positive value in this order: Price, LimitPrice, TriggerPrice, StopPrice,
    /// AveragePrice, then the snapshot's limit or stop price. For example, a filled market order
    /// with Price 0 and AveragePrice 4500.25 gives 4500.25.
    /// </summary>
    private static double ReadQuantowerLeaderDisplayPrice(object order, QuantowerLeaderOrderSnapshot snapshot)
    {
        double displayPrice = SafeNumber(ReadProperty<double>(order, "Price"));
        if (displayPrice <= 0)
        {
            displayPrice = SafeNumber(ReadProperty<double>(order, "LimitPrice"));
        }
        if (displayPrice <= 0)
        {
            displayPrice = SafeNumber(ReadProperty<double>(order, "TriggerPrice"));
        }
        if (displayPrice <= 0)
        {
            displayPrice = SafeNumber(ReadProperty<double>(order, "StopPrice"));
        }
        if (displayPrice <= 0)
        {
            displayPrice = SafeNumber(ReadProperty<double>(order, "AveragePrice"));
        }
        if (displayPrice <= 0 && snapshot != null)
        {
            displayPrice = snapshot.LimitPrice > 0 ? snapshot.LimitPrice : snapshot.StopPrice;
        }

        return displayPrice;
    }

    /// <summary>
    /// An order counts as a leader order only when Quantower is the leader platform and a leader
    /// account is configured. Its Comment must not start with MapSource followed by '|', and its
    /// account must match the resolved leader account.
    /// </summary>
    private bool IsQuantowerLeaderOrder(object? order)
    {
        if (order == null || leaderPlatform != BridgeLeaderPlatform.Quantower || string.IsNullOrWhiteSpace(quantowerLeaderAccount))
        {
            return false;
        }

        string comment = ReadProperty<string>(order, "Comment") ?? string.Empty;
        // Orders tagged with the MapSource prefix are rejected even on the leader account, so they
        // are never published again as leader activity.
        if (comment.StartsWith(MapSource + "|", StringComparison.Ordinal))
        {
            return false;
        }

        return SameAccount(GetAccount(order), ResolveAccount(quantowerLeaderAccount));
    }

    /// <summary>
    /// Applies the same account test as IsQuantowerLeaderOrder, without the comment filter, because
    /// positions are not tagged.
    /// </summary>
    private bool IsQuantowerLeaderPosition(Position? position)
    {
        if (position == null || leaderPlatform != BridgeLeaderPlatform.Quantower || string.IsNullOrWhiteSpace(quantowerLeaderAccount))
        {
            return false;
        }

        return SameAccount(GetAccount(position), ResolveAccount(quantowerLeaderAccount));
    }

    private double GetQuantowerLeaderNetPosition(Symbol symbol)
    {
        Account? leaderAccount = ResolveAccount(quantowerLeaderAccount);
        // Returns 0 when the leader account or the symbol cannot be resolved.
        return leaderAccount != null && symbol != null ? GetNetPosition(leaderAccount, symbol) : 0;
    }

    private void ReverseBridgePipeLoop(CancellationToken token)
    {
        OutboundBridgePipeLoop(token, ReversePipeName, reverseBridgeQueue, "REVERSE");
    }

    /// <summary>
    /// Connects as a client to a named pipe on the local machine and writes queued messages as
    /// UTF-8 JSON lines, without a BOM and flushed after each line. It polls every 5 ms while the
    /// queue is empty. After a pipe or timeout error it waits 250 ms and reconnects, and it repeats
    /// until the token is cancelled.
    /// </summary>
    private void OutboundBridgePipeLoop(CancellationToken token, string pipeName, ConcurrentQueue<TradeMessage> queue, string auditPrefix)
    {
        long lastErrorTicks = 0;
        // A message whose write failed is kept here and written first on the next connection.
        TradeMessage? message = null;
        while (!token.IsCancellationRequested)
        {
            // The reverse direction only runs while Quantower is the leader. Until then it checks
            // again every 250 ms without opening a pipe.
            if (auditPrefix == "REVERSE" && leaderPlatform != BridgeLeaderPlatform.Quantower)
            {
                Thread.Sleep(250);
                continue;
            }
            try
            {
                using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out, PipeOptions.Asynchronous);
                // If no server accepts the connection within one second, this throws
                // TimeoutException, which the filter below catches.
                client.Connect(1000);
                using var writer = new StreamWriter(client, new UTF8Encoding(false)) { AutoFlush = true };
                Audit(auditPrefix + "_PIPE_CONNECTED name=" + pipeName);
                // lastActivity is reset only here and after each heartbeat. An idle queue
                // therefore produces a heartbeat 250 ms after the previous heartbeat or connect,
                // whatever order messages were written in between.
                long lastActivity = Stopwatch.GetTimestamp();
                while (!token.IsCancellationRequested && client.IsConnected)
                {
                    // Breaking out disposes the writer and the pipe. The outer loop then finds the
                    // leader changed and goes back to its 250 ms wait.
                    if (auditPrefix == "REVERSE" && leaderPlatform != BridgeLeaderPlatform.Quantower)
                    {
                        break;
                    }
                    // While a message is held over from a failed write, TryDequeue is skipped. The
                    // message is set back to null only after WriteLine returns, so a write that
                    // throws keeps it for the next connection.
                    if (message != null || queue.TryDequeue(out message))
                    {
                        writer.WriteLine(TradeMessageJson.Serialize(message));
                        message = null;
                    }
                    else
                    {
                        if (StopwatchTicksToMilliseconds(Stopwatch.GetTimestamp() - lastActivity) >= 250)
                        {
                            writer.WriteLine(TradeMessageJson.Serialize(new TradeMessage
                            {
                                MessageID = Guid.NewGuid().ToString("N"),
                                Action = OrderAction.HEARTBEAT,
                                LeaderOrderID = "Q_HEARTBEAT",
                                Instrument = string.Empty,
                                Side = string.Empty,
                                Quantity = 0,
                                OrderType = TargetOrderType.MARKET,
                                PositionSizeSync = 0,
                                TimestampTicks = DateTime.UtcNow.Ticks
                            }));
                            lastActivity = Stopwatch.GetTimestamp();
                        }
                        Thread.Sleep(5);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is TimeoutException || exception is ObjectDisposedException || exception is UnauthorizedAccessException || exception is InvalidOperationException)
            {
                long now = Stopwatch.GetTimestamp();
                // Errors during reconnect are audited at most once every two seconds, so a missing
                // server does not flood the log every 250 ms.
                if (StopwatchTicksToMilliseconds(now - lastErrorTicks) > 2000)
                {
                    Audit(auditPrefix + "_PIPE_WAIT name=" + pipeName + " error=" + exception.GetType().Name + ":" + exception.Message);
                    lastErrorTicks = now;
                }
                Thread.Sleep(250);
            }
        }
    }

    /// <summary>
    /// Blocks copying when the license is invalid or the Quantower runtime is disabled, and
    /// otherwise hands the message to the parallel or the sequential path according to
    /// parallelSubmitEnabled.
    /// </summary>
    private void SubmitForAllFollowers(TradeMessage message)
    {
        if (!IsLicensedForCopy("quantower_submit", message.Instrument))
        {
            return;
        }

        if (!quantowerRuntimeEnabled)
        {
            Audit("SKIP quantower_runtime_disabled action=" + message.Action + " leaderOrder=" + message.LeaderOrderID);
            return;
        }

        if (parallelSubmitEnabled)
        {
            SubmitForAllFollowersParallel(message);
            return;
        }

        SubmitForAllFollowersSequential(message);
    }

    /// <summary>
    /// Goes through the profiles one at a time. It skips the leader's own profile, disabled
    /// profiles and accounts that cannot be resolved. For every other profile it builds scaled
    /// legs, then checks symbol, risk, quantity and duplicates for each leg before placing it.
    /// </summary>
    private void SubmitForAllFollowersSequential(TradeMessage message)
    {
        foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
        {
            if (IsQuantowerLeaderProfile(profile))
            {
                Audit("SKIP quantower_leader_account account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                continue;
            }

            if (!profile.Enabled)
            {
                Audit("SKIP account_copy_disabled account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                continue;
            }

            Account? account = ResolveAccount(profile.AccountID);
            if (account == null)
            {
                Log("Account not found: " + profile.AccountID, StrategyLoggingLevel.Error);
                continue;
            }

            // A risk-locked account that still holds an open position continues to receive orders.
            // Only a locked, flat account is blocked.
            if (IsAccountLocked(profile) && !HasOpenPosition(account))
            {
                Audit("SKIP locked account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID);
                RaiseAlert(BridgeAlertSeverity.Warning, "RISK_SUBMIT_BLOCKED", profile.AccountID, message.Instrument, "Account is risk locked: " + GetRiskReason(profile.AccountID), false);
                continue;
            }

            // Adds up, in mini-contract terms, the legs of this message already accepted for this
            // account. CanSubmitByRisk therefore judges each later leg together with the earlier
            // ones. The total is increased before the duplicate check, so skipped duplicates are
            // counted as well.
            double pendingMiniOnAccount = 0;
            foreach (ScaledTradeLeg leg in BuildScaledLegs(message, profile))
            {
                Symbol? symbol = ResolveSymbol(leg.Message.Instrument, account);
                if (symbol == null)
                {
                    Log("Symbol not found: " + leg.Message.Instrument + " for account " + profile.AccountID, StrategyLoggingLevel.Error);
                    Audit("REJECT symbol_not_found account=" + profile.AccountID + " symbol=" + leg.Message.Instrument);
                    RaiseAlert(BridgeAlertSeverity.Critical, "SYMBOL_NOT_FOUND", profile.AccountID, leg.Message.Instrument, "Cannot resolve symbol for copied order " + message.LeaderOrderID + ".", true);
                    continue;
                }

                if (!CanSubmitByRisk(profile, account, symbol, leg.Message.Side, leg.Message.Quantity, leg.Message.Instrument, message.LeaderOrderID, out double allowedQuantity, pendingMiniOnAccount))
                {
                    continue;
                }
                // The risk cap changes the leg's message in place. A leg of 5 with 3 allowed is
                // placed as 3, and an allowed quantity of 0 skips the leg.
                if (Math.Abs(allowedQuantity - leg.Message.Quantity) > 1e-7)
                {
                    Audit("RISK_QTY_CAP account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " originalQty=" + leg.Message.Quantity.ToString("0.########") + " adjustedQty=" + allowedQuantity.ToString("0.########") + " symbol=" + symbol.Name);
                    leg.Message.Quantity = allowedQuantity;
                }
                if (leg.Message.Quantity <= 1e-7)
                {
                    continue;
                }

                pendingMiniOnAccount += ToMiniContracts(symbol.Name, leg.Message.Quantity);
                if (IsLegAlreadyPlaced(leg))
                {
                    Audit("SUBMIT_DUPLICATE_SKIPPED account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " key=" + leg.MapKey);
                    continue;
                }

                // Bracket legs are staged or placed as a group, not sent as single orders.
                if (IsBracketLeg(leg.Message))
                {
                    StageOrPlaceBracket(leg, profile, account, symbol);
                    continue;
                }

                PlaceSingleOrder(leg, profile, account, symbol);
            }
        }
    }

    /// <summary>
    /// The cache is static and shared. A valid result is reused for LicenseValidCacheSeconds and an
    /// invalid one for 5 seconds. A negative age, for example after the clock moves back, forces a
    /// new check. Threads that race here may each validate, and the last write wins.
    /// </summary>
    private static TradeBridgeLicenseStatus GetLicenseStatusCached()
    {
        long now = DateTime.UtcNow.Ticks;
        TradeBridgeLicenseStatus? cached = Volatile.Read(ref cachedLicenseStatus);
        double age = TimeSpan.FromTicks(now - Volatile.Read(ref cachedLicenseTimeTicks)).TotalSeconds;
        if (cached == null || age < 0 || age > (cached.IsValid ? LicenseValidCacheSeconds : 5))
        {
            cached = TradeBridgeLicense.Validate();
            Volatile.Write(ref cachedLicenseTimeTicks, now);
            Volatile.Write(ref cachedLicenseStatus, cached);
        }
        return cached;
    }

    private bool IsLicensedForCopy(string context, string instrument)
    {
        TradeBridgeLicenseStatus status = GetLicenseStatusCached();
        if (status.IsValid)
        {
            return true;
        }

        Audit("LICENSE_BLOCK context=" + context + " instrument=" + instrument + " reason=" + status.Reason);
        RaiseAlert(BridgeAlertSeverity.Critical, "LICENSE_INVALID", string.Empty, instrument, "Copying is disabled: " + status.Reason, false);
        return false;
    }

    /// <summary>
    /// Maps a timeout of zero or less to 1000 ms and clamps any other value to the range 100 to
    /// 10000: 50 becomes 100, 20000 becomes 10000 and 2500 stays 2500.
    /// </summary>
    private static int NormalizeParallelSubmitTimeoutMs(int timeoutMs)
    {
        if (timeoutMs <= 0)
        {
            return 1000;
        }

        return Math.Max(100, Math.Min(timeoutMs, 10000));
    }


    /// <summary>
    /// Places one follower order and returns its ID, or null on failure or abort. On success it
    /// stores the leg-to-order mapping and the expected order state, and logs Submitted and
    /// Accepted latency records. localDispatchMsOverride replaces the measured dispatch time when
    /// it is zero or more.
    /// </summary>
    private string? PlaceSingleOrder(ScaledTradeLeg leg, FollowerAccountProfile profile, Account account, Symbol symbol, double localDispatchMsOverride = -1)
    {
        TradeMessage message = leg.Message;
        PlaceOrderRequestParameters? request = BuildOrderRequest(message, account, symbol, leg.MapKey, null);
        if (request == null)
        {
            Audit("ORDER_BUILD_REJECT account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " symbol=" + symbol.Name + " type=" + message.OrderType);
            RaiseAlert(BridgeAlertSeverity.Critical, "ORDER_BUILD_REJECT", profile.AccountID, symbol.Name, "Cannot build order request for leader order " + message.LeaderOrderID + ".", true);
            return null;
        }

        if (account != null && symbol != null)
        {
            EnsureSymbolSubscribed(symbol);
            string followerPositionKey = FollowerPositionJournalKey(account, symbol);
            // The new signal is recorded as the latest for this follower position before the order
            // goes out, and any filled-signal marker left from an earlier signal is cleared.
            lastFollowerSignalId[followerPositionKey] = leg.MapKey;
            lastFollowerFilledSignalId.TryRemove(followerPositionKey, out _);
        }

        long submittedAt = DateTime.UtcNow.Ticks;
        Stopwatch dispatchStopwatch = Stopwatch.StartNew();
        // The stopwatch covers only the first PlaceOrder call, so retry waits and later attempts
        // are not part of the measured dispatch time.
        TradingOperationResult result = Core.Instance.PlaceOrder(request);
        dispatchStopwatch.Stop();
        string outcomeText = ResultText(result);

        // Retry only rejections the retry policy allows, and only when the failed
        // result did not reveal an existing live bridge order.
        int placeRetry = 0;
        string? recoveredOrderId = null;
        bool isMarketRequest = string.Equals(request.OrderTypeId, OrderType.Market, StringComparison.OrdinalIgnoreCase);
        // Allows at most two retries, so three attempts in all.
        while (!IsSuccess(result) && placeRetry < 2)
        {
            PlaceRetryPolicy.Decision retryDecision = PlaceRetryPolicy.Decide(outcomeText, isMarketRequest);
            if (retryDecision == PlaceRetryPolicy.Decision.DoNotRetry)
            {
                break;
            }
            // An emergency flatten or suppressed reconciliation aborts at once with null, without
            // the PLACE audit line or an alert. It is checked again after the wait.
            if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
            {
                return null;
            }
            placeRetry++;
            Audit("PLACE_RETRY_WAIT account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " attempt=" + placeRetry + " prevResult=" + outcomeText);
            // The wait grows linearly with the attempt number: 30 ms before the first retry, 60 ms
            // before the second.
            Thread.Sleep(30 * placeRetry);
            if (Volatile.Read(ref emergencyFlattenInFlight) == 1 || IsReconciliationSuppressed())
            {
                return null;
            }
            // Ambiguous timeout outcomes need an existing-order check; do not
            // repeat the same request without that broker-side check.
            if (retryDecision == PlaceRetryPolicy.Decision.CheckExistingThenRetry)
            {
                string recoveredId = FindLiveOrderIdForRequest(request);
                if (recoveredId != null)
                {
                    // The earlier failed attempt reached the broker and only its
                    // result was lost; retrying would now add a duplicate order.
                    recoveredOrderId = recoveredId;
                    Audit("PLACE_RETRY_FOUND_EXISTING account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " order=" + recoveredId + " prevResult=" + outcomeText);
                    break;
                }
            }
            result = Core.Instance.PlaceOrder(request);
            outcomeText = ResultText(result);
            if (IsSuccess(result))
            {
                Audit("PLACE_RETRY_SUCCESS account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " attempts=" + (placeRetry + 1));
                break;
            }
        }

        // An override is floored at 0.001 ms. The default of -1 falls back to the measured first
        // attempt.
        double localDispatchMs = localDispatchMsOverride >= 0 ? Math.Max(0.001, localDispatchMsOverride) : dispatchStopwatch.Elapsed.TotalMilliseconds;
        Audit("PLACE account=" + profile.AccountID + " leaderOrder=" + message.LeaderOrderID + " symbol=" + symbol.Name + " side=" + message.Side + " qty=" + message.Quantity + " type=" + message.OrderType + " result=" + outcomeText);
        // An order found on the broker side through recovery counts as placed, even though the
        // final result was a failure.
        if (!IsSuccess(result) && recoveredOrderId == null)
        {
            Log("PlaceOrder failed for " + message.LeaderOrderID + " / " + profile.AccountID + ": " + outcomeText, StrategyLoggingLevel.Error);
            RaiseAlert(BridgeAlertSeverity.Critical, "PLACE_FAILED", profile.AccountID, symbol.Name, "PlaceOrder failed for leader order " + message.LeaderOrderID + ": " + outcomeText + (PlaceRetryPolicy.IsAmbiguous(outcomeText) ? " (timeout: the result is unknown - the order may still have reached the broker; it was not re-sent to avoid a duplicate. Check the account.)" : string.Empty), true);
            return null;
        }

        // The recovered ID takes precedence over the OrderId read from the result.
        string? followerOrderId = recoveredOrderId ?? ReadProperty<string>(result, "OrderId");
        RememberLocalSubmitMs(followerOrderId, localDispatchMs);
        StoreFollowerOrderId(leg.MapKey, followerOrderId, "result.OrderId");
        // When no mapping was stored from the result, for example because the ID was empty, the
        // follower order is looked up through the request's group ID.
        if (!OrderIdMap.ContainsKey(leg.MapKey))
        {
            ResolveAndStoreFollowerOrderId(leg.MapKey, request.GroupId);
        }

        StoreExpectedOrderState(leg.MapKey, profile.AccountID, symbol.Name, request);
        // Latency records are written only when an order ID is known. Submitted uses the time
        // before the first attempt. Accepted uses the time after retries and mapping, so the gap
        // between them includes both.
        if (!string.IsNullOrEmpty(followerOrderId))
        {
            double profileMultiplier = profile.Multiplier;
            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = followerOrderId,
                ParentLeaderOrderId = message.LeaderOrderID,
                AccountID = profile.AccountID,
                Instrument = symbol?.Name ?? message.Instrument,
                Platform = "Quantower",
                State = "Submitted",
                TimestampUtcTicks = submittedAt,
                Quantity = request.Quantity,
                Price = request.Price > 0 ? request.Price : request.TriggerPrice,
                Multiplier = profileMultiplier,
                LocalDispatchMs = localDispatchMs
            });
            ExecutionLogger.LogLatency(new OrderLatencyRecord
            {
                OrderId = followerOrderId,
                ParentLeaderOrderId = message.LeaderOrderID,
                AccountID = profile.AccountID,
                Instrument = symbol?.Name ?? message.Instrument,
                Platform = "Quantower",
                State = "Accepted",
                TimestampUtcTicks = DateTime.UtcNow.Ticks,
                Quantity = request.Quantity,
                Price = request.Price > 0 ? request.Price : request.TriggerPrice,
                Multiplier = profileMultiplier,
                LocalDispatchMs = localDispatchMs
            });
        }

        return followerOrderId;
    }
}
