/*
 * Receives leader trade messages over a named pipe, filters them, and dispatches them to follower
 * handling. It also wires Quantower platform events for the leader and follower accounts.
 * ServerLoop reads newline-delimited text while the leader is NT8 and passes each line to
 * ProcessRawMessage. That method applies control-center, risk-loop and message-age gates, records
 * receipt in Interlocked tick fields and leader position state, and then dispatches through
 * ProcessMessage. Follower position events update per account/symbol journal dictionaries keyed by
 * FollowerPositionJournalKey, count daily trades, and queue delayed trade-history syncs that
 * dedupe execution IDs through loggedTradeIds. The current month's journal can seed that set, and
 * a trade that fails processing has its ID released for retry until a failure cap is passed.
 */
namespace QuantowerTradeBridge.Quantower
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.IO.Pipes;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using TradeBridge.Shared;
    using TradingPlatform.BusinessLayer;

    public sealed partial class QuantowerTradeBridgeReceiver : Strategy
    {
        /// <summary>
        /// Runs until the token is cancelled. Each outer pass creates one pipe server, blocks until
        /// a client connects, and reads lines until EOF, disconnect, cancellation or a leader
        /// change. Leaving the pass disposes the server, and the next pass listens again with a
        /// fresh one. IO errors are logged at most once per 30 s and the loop retries, while
        /// cancellation in any form ends the loop.
        /// </summary>
        private void ServerLoop(CancellationToken token)
        {
            // Zero means no pipe IO error has been logged yet, so the first error is always
            // logged.
            var lastPipeErrorLogTicks = 0L;
            while (!token.IsCancellationRequested)
            {
                // Pipe input is accepted only while NT8 is the leader. For any other leader
                // the loop idles and checks again every 250 ms.
                if (leaderPlatform != BridgeLeaderPlatform.NT8)
                {
                    Thread.Sleep(250);
                    continue;
                }

                try
                {
                    // One server instance allows a single connected client. The using declaration
                    // disposes the pipe at the end of each outer pass. PipeOptions.Asynchronous
                    // lets WaitForConnectionAsync observe the token.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // Blocks this thread until a client connects. Cancellation throws
                    // OperationCanceledException, which is caught below and ends the loop.
                    server.WaitForConnectionAsync(token).GetAwaiter().GetResult();

                    // ReadLine is synchronous and ignores the token, so disposing the server on
                    // cancellation is what unblocks a pending read. The resulting
                    // ObjectDisposedException or IOException is handled below. Dispose errors are
                    // swallowed because this callback runs inside whoever calls Cancel.
                    using var reg = token.Register(() =>
                    {
                        try
                        {
                            server.Dispose();
                        }
                        catch
                        {
                        }
                    });

                    // Each message is one UTF-8 line, so ReadLine frames the messages.
                    using var reader = new StreamReader(server, new UTF8Encoding(false));
                    while (!token.IsCancellationRequested && server.IsConnected)
                    {
                        // A leader change during a connection drops the client, because leaving
                        // the using scope disposes the pipe. The outer loop then idles in its 250
                        // ms check.
                        if (leaderPlatform != BridgeLeaderPlatform.NT8)
                        {
                            break;
                        }

                        var line = reader.ReadLine();
                        // Null means the client closed its end. Breaking out disposes this server
                        // so the outer loop can accept the next connection.
                        if (line == null)
                        {
                            break;
                        }

                        // Messages are handled on this pipe thread in arrival order, so a slow
                        // handler delays reading of the next line.
                        ProcessRawMessage(line);
                    }
                }
                catch (IOException ex)
                {
                    var now = Stopwatch.GetTimestamp();
                    // Throttles the log to one entry per 30 s. For example, errors at 0 s, 10 s
                    // and 35 s log only at 0 s and 35 s, but every error still sleeps below.
                    if (lastPipeErrorLogTicks == 0L || StopwatchTicksToMilliseconds(now - lastPipeErrorLogTicks) >= 30000)
                    {
                        Log("Pipe IO cycle ended: " + ex.Message, StrategyLoggingLevel.Trading);
                        Audit("PIPE_IO " + ex.Message);
                        lastPipeErrorLogTicks = now;
                    }
                    // Waits 1 s before recreating the pipe so a persistent IO error does not spin
                    // the loop.
                    Thread.Sleep(1000);
                }
                catch (ObjectDisposedException)
                {
                    // Disposal is expected when the cancellation callback closed the server.
                    // Otherwise the pipe was disposed for another reason, and the loop retries
                    // after 100 ms.
                    if (token.IsCancellationRequested)
                    {
                        break;
                    }
                    Thread.Sleep(100);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    Log("Pipe server error: " + ex, StrategyLoggingLevel.Error);
                    Thread.Sleep(250);
                }
            }
        }

        /// <summary>
        /// A line that does not deserialize is logged and dropped. The gates then run in order.
        /// With the control center off, only heartbeats pass. While the risk loop is failing, only
        /// heartbeats and STATE_SYNC pass. Stale messages are dropped, and only non-heartbeats are
        /// audited and alerted. A message that passes every gate updates receipt state and is
        /// dispatched, and a dispatch exception is logged rather than rethrown to the pipe loop.
        /// </summary>
        private void ProcessRawMessage(string line)
        {
            TradeMessage message;
            try
            {
                message = TradeMessageJson.Deserialize(line);
            }
            catch (Exception ex)
            {
                Log("Rejected invalid payload: " + ex.Message, StrategyLoggingLevel.Error);
                return;
            }

            // Do not allow orders/flatten when the Control Center is disabled.
            if (!isControlCenterActive && message.Action != OrderAction.HEARTBEAT)
            {
                return;
            }

            // STATE_SYNC still passes while the risk loop fails, so leader position tracking stays
            // current while SUBMIT, MODIFY, CANCEL and FLATTEN are blocked.
            if (riskLoopFailing && message.Action != OrderAction.HEARTBEAT && message.Action != OrderAction.STATE_SYNC)
            {
                Audit("RISK_FAIL_BLOCK action=" + message.Action + " leaderOrder=" + message.LeaderOrderID + " reason=risk_loop_failing");
                return;
            }

            // The age check runs after the earlier gates, so a message rejected above never
            // produces a STALE_DROP audit or alert.
            if (IsInboundMessageStale(message, out var inboundAgeMs))
            {
                if (message.Action != OrderAction.HEARTBEAT)
                {
                    Audit("STALE_DROP action=" + message.Action + " leaderOrder=" + message.LeaderOrderID + " ageMs=" + inboundAgeMs.ToString("0") + " maxAgeMs=" + MaxInboundMessageAgeMs);
                    RaiseAlert(BridgeAlertSeverity.Warning, "STALE_DROP", string.Empty, message.Instrument, "Dropped stale " + message.Action + " for leader order " + message.LeaderOrderID + " ageMs=" + inboundAgeMs.ToString("0") + ".", false);
                }
                return;
            }

            // Receipt is marked before dispatch, so the leader net position from PositionSizeSync
            // is already stored when order handling runs. Heartbeats also refresh
            // lastMessageStopwatchTicks here.
            MarkMessageReceived(message);
            if (message.Action != OrderAction.HEARTBEAT)
            {
                Audit("RX " + TradeMessageJson.Serialize(message));
            }

            try
            {
                // The depth counter is nonzero while ProcessMessage runs. The finally block lowers
                // it even when the handler throws, so the count cannot drift.
                Interlocked.Increment(ref messageProcessingDepth);
                ProcessMessage(message);
            }
            catch (Exception ex)
            {
                Log("Failed to process message " + message.MessageID + ": " + ex, StrategyLoggingLevel.Error);
            }
            finally
            {
                // The receipt time is stamped again after processing, so a long handler leaves the
                // time at its end rather than its start.
                Interlocked.Exchange(ref lastMessageStopwatchTicks, Stopwatch.GetTimestamp());
                Interlocked.Decrement(ref messageProcessingDepth);
            }
        }

        private void MarkMessageReceived(TradeMessage message)
        {
            Interlocked.Exchange(ref lastMessageStopwatchTicks, Stopwatch.GetTimestamp());

            if (ShouldTrackLeaderState(message) && !string.IsNullOrWhiteSpace(message.Instrument))
            {
                SetLeaderNetPosition(message.Instrument, message.PositionSizeSync);
            }

            if (message.Action != OrderAction.HEARTBEAT)
            {
                Interlocked.Exchange(ref lastLeaderActivityStopwatchTicks, Stopwatch.GetTimestamp());
                // Any non-heartbeat leader message sets panicArmed to 1. Heartbeats alone never
                // arm it.
                Interlocked.Exchange(ref panicArmed, 1);
            }
        }

        /// <summary>
        /// Returns true only for a non-null, non-heartbeat message while both
        /// quantowerRuntimeEnabled and isControlCenterActive are set.
        /// </summary>
        private bool ShouldTrackLeaderState(TradeMessage message)
        {
            if (message == null || message.Action == OrderAction.HEARTBEAT)
            {
                return false;
            }

            if (!quantowerRuntimeEnabled || !isControlCenterActive)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A missing timestamp (zero or less) or a limit of zero or less disables the check, so the
        /// method returns false with an age of 0. The timestamp is compared with
        /// DateTime.UtcNow.Ticks, so the sender must stamp UTC ticks. With a 2000 ms limit, a
        /// message 2500 ms old is stale. A timestamp ahead of this clock gives a negative age and
        /// is never stale.
        /// </summary>
        private bool IsInboundMessageStale(TradeMessage message, out double ageMs)
        {
            ageMs = 0;
            if (message == null || message.TimestampTicks <= 0 || MaxInboundMessageAgeMs <= 0)
            {
                return false;
            }

            ageMs = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - message.TimestampTicks).TotalMilliseconds;
            return ageMs > MaxInboundMessageAgeMs;
        }

        /// <summary>
        /// Heartbeats do nothing here because MarkMessageReceived already handled them. STATE_SYNC
        /// and FLATTEN are audited and skipped when quantowerRuntimeEnabled is false. SUBMIT,
        /// MODIFY and CANCEL go to the follower fan-out methods with no such check at this point.
        /// </summary>
        private void ProcessMessage(TradeMessage message)
        {
            switch (message.Action)
            {
                case OrderAction.HEARTBEAT:
                    break;
                case OrderAction.STATE_SYNC:
                    if (!quantowerRuntimeEnabled)
                    {
                        Audit("SKIP state_sync quantower_runtime_disabled instrument=" + message.Instrument + " position=" + message.PositionSizeSync.ToString("0.########", CultureInfo.InvariantCulture));
                        break;
                    }

                    SetLeaderNetPosition(message.Instrument, message.PositionSizeSync);
                    break;
                case OrderAction.SUBMIT:
                    SubmitForAllFollowers(message);
                    break;
                case OrderAction.MODIFY:
                    ModifyForAllFollowers(message);
                    break;
                case OrderAction.CANCEL:
                    CancelForAllFollowers(message);
                    break;
                case OrderAction.FLATTEN:
                    if (!quantowerRuntimeEnabled)
                    {
                        Audit("SKIP flatten quantower_runtime_disabled reason=Leader requested FLATTEN.");
                        break;
                    }
                    EmergencyFlatten("Leader requested FLATTEN.");
                    break;
                default:
                    // Unknown actions are logged and ignored. Exceptions from the handlers above
                    // propagate to ProcessRawMessage, which logs them.
                    Log("Unsupported action " + message.Action + " in message " + message.MessageID + ".", StrategyLoggingLevel.Error);
                    break;
            }
        }

        /// <summary>
        /// Calling again while already subscribed first unsubscribes, which also clears the leader
        /// snapshot and coverage caches, so each call starts from empty leader state. The
        /// Core-level Added and Removed events catch new objects, while existing orders and
        /// positions get their Updated handlers attached here. Removing a handler before adding it
        /// keeps one handler per object.
        /// </summary>
        private void SubscribeQuantowerLeaderEvents()
        {
            try
            {
                if (quantowerLeaderEventsSubscribed)
                {
                    UnsubscribeQuantowerLeaderEvents();
                }

                Core.Instance.OrderAdded += OnQuantowerOrderAdded;
                Core.Instance.OrderRemoved += OnQuantowerOrderRemoved;
                Core.Instance.PositionAdded += OnQuantowerPositionAdded;
                Core.Instance.PositionRemoved += OnQuantowerPositionRemoved;
                // ToArray takes a snapshot so the loop is not iterating a collection the platform
                // may change meanwhile.
                foreach (var order in Core.Instance.Orders.ToArray())
                {
                    order.Updated -= OnQuantowerOrderUpdated;
                    order.Updated += OnQuantowerOrderUpdated;
                }

                foreach (var position in Core.Instance.Positions.ToArray())
                {
                    position.Updated -= OnQuantowerPositionUpdated;
                    position.Updated += OnQuantowerPositionUpdated;
                }

                // The flag is set only after every attach succeeds. On an exception it keeps its
                // old value, and a critical alert is raised with the leader account.
                quantowerLeaderEventsSubscribed = true;
                Audit("Q_LEADER_SUBSCRIBE account=" + quantowerLeaderAccount);
            }
            catch (Exception ex)
            {
                Audit("Q_LEADER_SUBSCRIBE_ERROR error=" + ex.Message);
                RaiseAlert(BridgeAlertSeverity.Critical, "Q_LEADER_SUBSCRIBE_ERROR", quantowerLeaderAccount, string.Empty, "Cannot subscribe to Quantower leader events: " + ex.Message, false);
            }
        }

        /// <summary>
        /// Does nothing unless the leader flag is set. Every exception is swallowed, so a detach
        /// that throws leaves the flag and the leader caches as they were.
        /// </summary>
        private void UnsubscribeQuantowerLeaderEvents()
        {
            try
            {
                if (!quantowerLeaderEventsSubscribed)
                {
                    return;
                }

                Core.Instance.OrderAdded -= OnQuantowerOrderAdded;
                Core.Instance.OrderRemoved -= OnQuantowerOrderRemoved;
                Core.Instance.PositionAdded -= OnQuantowerPositionAdded;
                Core.Instance.PositionRemoved -= OnQuantowerPositionRemoved;
                foreach (var order in Core.Instance.Orders.ToArray())
                {
                    order.Updated -= OnQuantowerOrderUpdated;
                }

                foreach (var position in Core.Instance.Positions.ToArray())
                {
                    position.Updated -= OnQuantowerPositionUpdated;
                }

                quantowerLeaderEventsSubscribed = false;
                quantowerLeaderSnapshots.Clear();
                submittedQuantowerLeaderOrders.Clear();
                quantowerLeaderEntryCoverageByOrder.Clear();
                quantowerLeaderCopiedNetByInstrument.Clear();
                Audit("Q_LEADER_UNSUBSCRIBE");
            }
            catch
            {
            }
        }

        /// <summary>
        /// The subscription time is stored first. CountDailyTradeForNewPosition reads it to measure
        /// how long ago follower events began, which it uses for its startup grace.
        /// </summary>
        private void SubscribeFollowerEvents()
        {
            try
            {
                Interlocked.Exchange(ref followerEventsSubscribedUtcTicks, DateTime.UtcNow.Ticks);
                Core.Instance.PositionAdded += OnFollowerPositionAdded;
                Core.Instance.PositionRemoved += OnFollowerPositionRemoved;
                foreach (var position in Core.Instance.Positions.ToArray())
                {
                    position.Updated -= OnFollowerPositionUpdated;
                    position.Updated += OnFollowerPositionUpdated;
                }
                Core.Instance.OrderAdded += OnFollowerOrderAdded;
                Core.Instance.OrderRemoved += OnFollowerOrderRemoved;
                foreach (var order in Core.Instance.Orders.ToArray())
                {
                    order.Updated -= OnFollowerOrderUpdated;
                    order.Updated += OnFollowerOrderUpdated;
                }
                Audit("FOLLOWER_SUBSCRIBE");
            }
            catch (Exception ex)
            {
                Audit("FOLLOWER_SUBSCRIBE_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// Detaches the same handlers SubscribeFollowerEvents attached.
        /// followerEventsSubscribedUtcTicks is left unchanged.
        /// </summary>
        private void UnsubscribeFollowerEvents()
        {
            try
            {
                Core.Instance.PositionAdded -= OnFollowerPositionAdded;
                Core.Instance.PositionRemoved -= OnFollowerPositionRemoved;
                foreach (var position in Core.Instance.Positions.ToArray())
                {
                    position.Updated -= OnFollowerPositionUpdated;
                }
                Core.Instance.OrderAdded -= OnFollowerOrderAdded;
                Core.Instance.OrderRemoved -= OnFollowerOrderRemoved;
                foreach (var order in Core.Instance.Orders.ToArray())
                {
                    order.Updated -= OnFollowerOrderUpdated;
                }
                Audit("FOLLOWER_UNSUBSCRIBE");
            }
            catch (Exception ex)
            {
                Audit("FOLLOWER_UNSUBSCRIBE_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// subscribedSymbols.TryAdd is the guard, so each symbol ID gets its quote and last
        /// handlers once. If attaching throws, the ID is removed so a later call can try again.
        /// </summary>
        private void EnsureSymbolSubscribed(Symbol symbol)
        {
            if (symbol == null)
            {
                return;
            }

            var symbolId = symbol.Id;
            if (subscribedSymbols.TryAdd(symbolId, 0))
            {
                try
                {
                    symbol.NewQuote += Symbol_NewQuote;
                    symbol.NewLast += Symbol_NewLast;
                    Audit("SUBSCRIBED_QUOTES symbol=" + symbol.Name);
                }
                catch (Exception ex)
                {
                    subscribedSymbols.TryRemove(symbolId, out _);
                    Audit("ERROR_SUBSCRIBING_QUOTES symbol=" + symbol.Name + " error=" + ex.Message);
                }
            }
        }

        /// <summary>
        /// For each enabled profile whose account resolves, the listed roots are resolved against
        /// that account and subscribed. Repeats across profiles are absorbed by
        /// EnsureSymbolSubscribed. One exception ends the whole pass with a single audit line.
        /// </summary>
        private void PrewarmFollowerSymbols()
        {
            try
            {
                foreach (var profile in GetProfilesSnapshot())
                {
                    if (profile == null || !profile.Enabled)
                    {
                        continue;
                    }
                    var account = ResolveAccount(profile.AccountID);
                    if (account == null)
                    {
                        continue;
                    }
                    // Subscribe the common futures we know about.
                    var symbols = new[] { "NQ", "MNQ", "ES", "MES", "YM", "MYM", "RTY", "M2K" };
                    foreach (var sym in symbols)
                    {
                        var symbol = ResolveSymbol(sym, account);
                        if (symbol != null)
                        {
                            EnsureSymbolSubscribed(symbol);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Audit("PREWARM_SYMBOLS_ERROR error=" + ex.Message);
            }
        }

        private void Symbol_NewQuote(Symbol sender, Quote quote)
        {
        }

        private void Symbol_NewLast(Symbol sender, Last last)
        {
        }

        /// <summary>
        /// The keys are copied before iterating because the set is cleared afterwards. A symbol ID
        /// no longer found in Core.Instance.Symbols has nothing detached, but it is still cleared
        /// from the set.
        /// </summary>
        private void UnsubscribeAllQuotes()
        {
            var symbolIds = new List<string>(subscribedSymbols.Keys);
            foreach (var symbolId in symbolIds)
            {
                var symbol = Core.Instance.Symbols.FirstOrDefault(s => s.Id == symbolId);
                if (symbol != null)
                {
                    try
                    {
                        symbol.NewQuote -= Symbol_NewQuote;
                        symbol.NewLast -= Symbol_NewLast;
                        Audit("UNSUBSCRIBED_QUOTES symbol=" + symbol.Name);
                    }
                    catch
                    {
                    }
                }
            }
            subscribedSymbols.Clear();
        }

        /// <summary>
        /// Only follower accounts are handled. The new position gets its Updated handler, and the
        /// emergency stop check runs before the journal entry is written. The recorded entry time
        /// is the local receipt time in UTC ticks, not the position's OpenTime.
        /// </summary>
        private void OnFollowerPositionAdded(Position position)
        {
            if (position == null) return;
            var account = GetAccount(position);
            if (!IsFollowerAccount(account)) return;
            try
            {
                position.Updated -= OnFollowerPositionUpdated;
                position.Updated += OnFollowerPositionUpdated;
                var symbol = GetSymbol(position);
                MarkFollowerPositionChanged(account, symbol);
                CheckAndPlaceEmergencySl(position);
                // Record entry time and side.
                if (symbol != null)
                {
                    var entryKey = FollowerPositionJournalKey(account, symbol);
                    positionEntryTimes[entryKey] = DateTime.UtcNow.Ticks;
                    positionEntrySides[entryKey] = position.Side == Side.Buy ? "Buy" : "Sell";
                    // The open position is kept whole for the exit-fill capture and exit candidates.
                    followerPositionJournalStates[entryKey] = new FollowerPositionJournalState(positionEntrySides[entryKey], Math.Abs(position.Quantity), ReadPositionAveragePrice(position), positionEntryTimes[entryKey]);
                }
                QueueTradeHistorySync(account, symbol);
                CountDailyTradeForNewPosition(position, account, symbol);
            }
            catch (Exception ex)
            {
                Audit("FOLLOWER_POSITION_ADDED_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// Needs a position, account and symbol. DailyTradeCounting decides from OpenTime, the
        /// count window and the startup grace whether the position is new. subscribedSeconds is 0
        /// when follower events were never subscribed. A non-empty position ID is counted once per
        /// journal key. Only the last counted ID is kept, so IDs A, B, A on one key count three
        /// times. An empty ID is always counted.
        /// </summary>
        private void CountDailyTradeForNewPosition(Position position, Account account, Symbol symbol)
        {
            try
            {
                if (position == null || account == null || symbol == null) return;
                var positionId = position.Id ?? string.Empty;
                var journalKey = FollowerPositionJournalKey(account, symbol);
                var subscribedUtcTicks = Interlocked.Read(ref followerEventsSubscribedUtcTicks);
                // For example, subscribing 45 s ago gives subscribedSeconds = 45.
                var subscribedSeconds = subscribedUtcTicks <= 0
                    ? 0
                    : TimeSpan.FromTicks(DateTime.UtcNow.Ticks - subscribedUtcTicks).TotalSeconds;
                if (!DailyTradeCounting.ShouldCountNewPosition(position.OpenTime, DateTime.UtcNow, DateTime.Now, NewPositionCountWindowSeconds, subscribedSeconds, NewPositionCountStartupGraceSeconds))
                {
                    Audit("RISK_TRADE_NOT_COUNTED account=" + account.Name + " symbol=" + symbol.Name + " reason=position_not_new openTime=" + position.OpenTime.ToString("o", CultureInfo.InvariantCulture));
                    return;
                }
                if (!string.IsNullOrEmpty(positionId))
                {
                    string lastCounted;
                    if (lastCountedPositionIdByKey.TryGetValue(journalKey, out lastCounted)
                        && string.Equals(lastCounted, positionId, StringComparison.Ordinal))
                    {
                        return; // Already counted.
                    }
                    lastCountedPositionIdByKey[journalKey] = positionId;
                }
                CountDailyTrade(account, symbol);
            }
            catch (Exception ex)
            {
                Audit("RISK_TRADE_COUNT_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// Detaches Updated before anything else, so no further updates arrive for the removed
        /// object. For a follower, it marks the position changed with the flag set, cancels the
        /// emergency stop and queues a history sync. Journal state for the key is cleared only
        /// after a 6 s delay, and only if the net position is still flat.
        /// </summary>
        private void OnFollowerPositionRemoved(Position position)
        {
            if (position == null) return;
            try
            {
                position.Updated -= OnFollowerPositionUpdated;
                var account = GetAccount(position);
                var symbol = GetSymbol(position);
                if (account != null && symbol != null && IsFollowerAccount(account))
                {
                    MarkFollowerPositionChanged(account, symbol, true);
                    CancelEmergencyStopLoss(account, symbol);
                    QueueTradeHistorySync(account, symbol);
                    Task.Run(async () =>
                    {
                        // This delay takes no token, so the cleanup still runs after the
                        // strategy's cancellation source fires.
                        await Task.Delay(6000);
                        var followerPositionKey = FollowerPositionJournalKey(account, symbol);
                        try
                        {
                            var netAfterDelay = GetNetPosition(account, symbol);
                            // The 1e-7 tolerance treats floating residue as flat. A position
                            // reopened within the 6 s keeps its journal state, and the cleanup is
                            // skipped.
                            if (Math.Abs(netAfterDelay) > 0.0000001)
                            {
                                Audit("FOLLOWER_POSITION_CLEANUP_SKIPPED account=" + account.Name + " symbol=" + symbol.Name + " reason=position_reopened");
                                return;
                            }
                        }
                        catch
                        {
                        }
                        // If the net-position check threw, the code falls through to here, so a
                        // failed check still clears the state.
                        followerPositionJournalStates.TryRemove(followerPositionKey, out _);
                        positionEntryTimes.TryRemove(followerPositionKey, out _);
                        positionEntrySides.TryRemove(followerPositionKey, out _);
                        positionEntrySignalIds.TryRemove(followerPositionKey, out _);
                        positionEntryPrices.TryRemove(followerPositionKey, out _);
                        // Removing the pending-sync marker here means the next
                        // QueueTradeHistorySync for this key is not blocked by an unexpired
                        // marker.
                        pendingSyncs.TryRemove(followerPositionKey, out _);
                        lastFollowerExitCandidatePrice.TryRemove(followerPositionKey, out _);
                        lastFollowerExitCandidateSide.TryRemove(followerPositionKey, out _);
                        lastFollowerExitCandidateOrderType.TryRemove(followerPositionKey, out _);
                        lastFollowerExitCandidateSignalId.TryRemove(followerPositionKey, out _);
                        lastFollowerExitCandidateTicks.TryRemove(followerPositionKey, out _);
                        lastFollowerSignalId.TryRemove(followerPositionKey, out _);
                        lastFollowerFilledSignalId.TryRemove(followerPositionKey, out _);
                    });
                }
            }
            catch (Exception ex)
            {
                Audit("FOLLOWER_POSITION_REMOVED_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// The emergency stop check runs before the symbol lookup. When the net position reads
        /// flat, the journal is kept and no sync is queued. Cleanup for a flat position is left to
        /// the delayed path in OnFollowerPositionRemoved.
        /// </summary>
        private void OnFollowerPositionUpdated(Position position)
        {
            if (position == null) return;
            var account = GetAccount(position);
            if (!IsFollowerAccount(account)) return;
            try
            {
                CheckAndPlaceEmergencySl(position);

                var symbol = GetSymbol(position);
                MarkFollowerPositionChanged(account, symbol);
                if (symbol != null && Math.Abs(GetNetPosition(account, symbol)) < 0.0000001)
                {
                    Audit("FOLLOWER_POSITION_FLAT_UPDATE_KEEP_JOURNAL account=" + account.Name + " symbol=" + symbol.Name);
                    return;
                }
                QueueTradeHistorySync(account, symbol);
            }
            catch (Exception ex)
            {
                Audit("FOLLOWER_POSITION_UPDATED_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// Loads already-logged trade IDs from the current month's journal file on strategy startup.
        /// This prevents re-logging trades that were logged in a previous session.
        /// </summary>
        private void LoadLoggedTradeIdsOnStartup()
        {
            try
            {
                var now = DateTime.UtcNow;
                // The file name comes from the UTC month, so only the current UTC month's file is
                // read. IDs logged in an earlier month's file are not loaded.
                var monthCode = now.ToString("yyyy-MM");
                var journalFile = "executions-" + monthCode + ".jsonl";
                var journalPath = Path.Combine(TradeBridgePaths.JournalDirectory, journalFile);
                if (!File.Exists(journalPath))
                {
                    return;
                }

                var lines = SharedFileReader.ReadAllLines(journalPath);
                var count = 0;
                foreach (var line in lines)
                {
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    string execId = ExtractJsonField(line, "ExecutionId");
                    // Only IDs with this prefix are loaded. ReleaseTradeIdForRetry builds the same
                    // prefix onto a trade ID, so the set holds execution IDs rather than raw trade
                    // IDs.
                    if (!string.IsNullOrWhiteSpace(execId) && execId.StartsWith("QTB_QT_", StringComparison.OrdinalIgnoreCase))
                    {
                        lock (loggedTradeIdsLock)
                        {
                            loggedTradeIds.Add(execId);
                        }
                        count++;
                    }
                }

                if (count > 0)
                {
                    Audit("TRADE_HISTORY_CACHE_LOADED count=" + count + " file=" + journalFile);
                }
            }
            catch (Exception ex)
            {
                Audit("TRADE_HISTORY_CACHE_LOAD_ERROR error=" + ex.Message);
            }
        }

        /// <summary>
        /// Debounces history syncs per account/symbol key. Nothing is queued when cts is null. A
        /// marker holds the scheduled time, and a second call before that time is dropped. With a
        /// 2000 ms delay, events at 0 ms and 500 ms give one sync at about 2000 ms, while an event
        /// at 2100 ms schedules another.
        /// </summary>
        private void QueueTradeHistorySync(Account account, Symbol symbol)
        {
            if (account == null || symbol == null || cts == null)
            {
                return;
            }

            var key = FollowerPositionJournalKey(account, symbol);
            var nowUtc = DateTime.UtcNow;
            var scheduledUtc = nowUtc.AddMilliseconds(TradeHistorySyncDelayMs);
            // The lock makes the check and the set of the marker atomic across event threads. The
            // TryRemove calls in the task and in the removal cleanup do not take this lock.
            lock (pendingSyncs)
            {
                DateTime pendingUntil;
                if (pendingSyncs.TryGetValue(key, out pendingUntil) && pendingUntil > nowUtc)
                {
                    return; // Already scheduled, don't re-query.
                }
                pendingSyncs[key] = scheduledUtc;
            }

            var accountName = account.Name ?? string.Empty;
            var symbolName = symbol.Name ?? string.Empty;
            // The names and connection ID are read before the delay. An empty connection ID makes
            // SyncTradeHistory pass null to GetTrades.
            var connectionId = ReadProperty<string>(account, "ConnectionId") ?? string.Empty;
            var token = cts.Token;
            Task.Run(async () =>
            {
                try
                {
                    // The delay matches scheduledUtc, so the marker expires at about the
                    // moment the sync fires. Cancelling cts ends the wait with
                    // OperationCanceledException, which is swallowed below.
                    await Task.Delay(TradeHistorySyncDelayMs, token);
                    if (token.IsCancellationRequested)
                    {
                        return;
                    }
                    // The marker is removed just before the sync runs, so an event that arrives
                    // during the sync schedules a fresh one.
                    pendingSyncs.TryRemove(key, out _);
                    SyncTradeHistory(account, symbol, connectionId);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception ex)
                {
                    Audit("TRADE_HISTORY_SYNC_ERROR account=" + accountName + " symbol=" + symbolName + " error=" + ex.Message);
                }
            }, token);
        }

        /// <summary>
        /// Requests trades for this symbol over the last TradeHistoryLookbackMinutes. The request
        /// filters only by symbol and time, and the account is passed on to ProcessHistoricalTrade.
        /// A trade counts as processed when that call returns true. A trade that throws is audited,
        /// and its ID is released so a later sync can retry it.
        /// </summary>
        private void SyncTradeHistory(Account account, Symbol symbol, string connectionId)
        {
            if (account == null || symbol == null)
            {
                return;
            }

            try
            {
                var now = DateTime.UtcNow;
                var from = now.AddMinutes(-TradeHistoryLookbackMinutes);
                var to = now;

                var requestParams = new TradesHistoryRequestParameters
                {
                    From = from,
                    To = to,
                    SymbolIds = new[] { symbol.Id }
                };

                IList<Trade> trades;
                if (!string.IsNullOrWhiteSpace(connectionId))
                {
                    trades = Core.Instance.GetTrades(requestParams, connectionId);
                }
                else
                {
                    trades = Core.Instance.GetTrades(requestParams, null);
                }

                if (trades == null || trades.Count == 0)
                {
                    // An empty result is audited on every sync that finds nothing, with the
                    // queried window in round-trip format.
                    Audit("TRADE_HISTORY_SYNC_EMPTY account=" + account.Name + " symbol=" + symbol.Name + " from=" + from.ToString("o") + " to=" + to.ToString("o"));
                    return;
                }

                var processed = 0;
                foreach (var trade in trades)
                {
                    try
                    {
                        if (ProcessHistoricalTrade(trade, account, symbol))
                        {
                            processed++;
                        }
                    }
                    catch (Exception ex)
                    {
                        Audit("TRADE_HISTORY_PROCESS_ERROR tradeId=" + GetId(trade) + " error=" + ex.Message);
                        // Remove from dedup set so it can be retried on next sync.
                        ReleaseTradeIdForRetry(GetId(trade));
                    }
                }

                if (processed > 0)
                {
                    Audit("TRADE_HISTORY_SYNC_DONE account=" + account.Name + " symbol=" + symbol.Name + " total=" + trades.Count + " processed=" + processed);
                }
            }
            catch (Exception ex)
            {
                Audit("TRADE_HISTORY_SYNC_EXCEPTION account=" + account.Name + " symbol=" + symbol.Name + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Each call adds one failure for the prefixed execution ID and, while the count is within
        /// MaxTradeLogRetries, removes that ID from loggedTradeIds so a later sync can log it
        /// again. With a cap of 3, failures 1 to 3 release the ID, and from the 4th on the ID stays
        /// in the set. Failure counts are not reset in this method.
        /// </summary>
        private void ReleaseTradeIdForRetry(string tradeId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(tradeId))
                {
                    return;
                }

                var executionId = "QTB_QT_" + tradeId;
                var failures = tradeLogFailureCounts.AddOrUpdate(executionId, 1, (_, count) => count + 1);
                if (failures > MaxTradeLogRetries)
                {
                    return;
                }

                lock (loggedTradeIdsLock)
                {
                    loggedTradeIds.Remove(executionId);
                }
            }
            catch
            {
            }
        }
    }
}
