/*
 * Copies orders from a leader onto follower accounts and runs as a platform strategy. On Run it
 * takes a machine-wide named mutex so only one receiver is active. It then loads follower profiles
 * and settings, subscribes follower events and starts long-running background loops that share one
 * cancellation token source. The leader feed is chosen by the configured leader platform: either
 * an inbound named-pipe server, or subscriptions to a local leader account plus an outbound
 * reverse pipe. The concurrent dictionaries below hold per-order, per-account and per-instrument
 * state shared by those loops and the event handlers. ReconfigureLeaderRuntime switches the feed
 * while running, and Stop and Remove tear everything down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TradingPlatform.BusinessLayer;
using TradeBridge.Shared;

namespace QuantowerTradeBridge.Quantower
{
    public sealed partial class QuantowerTradeBridgeReceiver : Strategy
    {
        /// <summary>
        /// Inbound and outbound pipe names; both are written into the START audit record so a run's
        /// pipe endpoints can be read from the log.
        /// </summary>
        private const string PipeName = "QuantowerTradeBridgePipe";
        private const string ReversePipeName = "QuantowerTradeBridgeReversePipe";
        /// <summary>
        /// Overwritten from config by LoadFollowerProfiles; volatile so background loops read the
        /// latest value without taking a lock.
        /// </summary>
        private volatile bool parallelSubmitEnabled = false;
        private volatile bool nativeOcoEnabled = false;
        private const string MapSource = "QTB";
        /// <summary>
        /// Non-null once OnRun has got past the mutex check. A second Run on the same instance is
        /// refused while it is set, ReconfigureLeaderRuntime does nothing without it, and every
        /// background task is started with its token.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// Of serverTask and reverseBridgePipeTask, OnRun starts only the one matching the leader
        /// platform. ReconfigureLeaderRuntime restarts either one only when it is null or already
        /// completed, so a running loop is never duplicated.
        /// </summary>
        private Task serverTask;
        private Task watchdogTask;
        private Task reconciliationTask;
        private Task riskTask;
        private bool lastCcActiveState = false;
        private bool isControlCenterActive = false;
        private Task controlTask;
        private Task fallbackOcoWatchdogTask;
        private Task reverseBridgePipeTask;
        /// <summary>
        /// Ordinal keys are case-sensitive, unlike the OrdinalIgnoreCase maps keyed by account or
        /// instrument further down.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> OrderIdMap = new ConcurrentDictionary<string, string>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, PendingBracket> PendingBrackets = new ConcurrentDictionary<string, PendingBracket>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, FallbackOcoGroup> FallbackOcoGroups = new ConcurrentDictionary<string, FallbackOcoGroup>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, string> RemovedOrderStatuses = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, ExpectedOrderState> ExpectedOrderStates = new ConcurrentDictionary<string, ExpectedOrderState>(StringComparer.Ordinal);
        /// <summary>
        /// The mutex is created in OnRun. receiverMutexHeld records whether the non-blocking
        /// WaitOne succeeded, because the handle exists even when another receiver owns it.
        /// </summary>
        private Mutex receiverMutex;
        private bool receiverMutexHeld;
        /// <summary>
        /// Holds Stopwatch.GetTimestamp values, which are in Stopwatch.Frequency units rather than
        /// DateTime ticks. OnRun seeds it with the current timestamp so age is measured from start
        /// rather than from zero.
        /// </summary>
        private long lastMessageStopwatchTicks;
        private long lastLeaderActivityStopwatchTicks;
        private long suppressReconciliationUntilTicks;
        private readonly ConcurrentDictionary<string, long> EmergencySlInFlight = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> EmergencySlFirstSeen = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte>> activeEmergencyStopOrders = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte>>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> lastEmergencyCancelTicks = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> NetLiquidationFallbackLogTicks = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, AccountRiskState> RiskStates = new ConcurrentDictionary<string, AccountRiskState>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> ActiveFlattenVerifications = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, FollowerPositionJournalState> followerPositionJournalStates = new ConcurrentDictionary<string, FollowerPositionJournalState>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, QuantowerLeaderOrderSnapshot> quantowerLeaderSnapshots = new ConcurrentDictionary<string, QuantowerLeaderOrderSnapshot>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, byte> submittedQuantowerLeaderOrders = new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, QuantowerLeaderEntryCoverage> quantowerLeaderEntryCoverageByOrder = new ConcurrentDictionary<string, QuantowerLeaderEntryCoverage>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, double> quantowerLeaderCopiedNetByInstrument = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, double> localSubmitMsByOrderId = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> recentFollowerPositionTicks = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentQueue<TradeMessage> reverseBridgeQueue = new ConcurrentQueue<TradeMessage>();
        private readonly ConcurrentDictionary<string, byte> SymbolResolveLogKeys = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly List<BridgeAlert> recentAlerts = new List<BridgeAlert>();
        /// <summary>
        /// Guards the swap of followerProfiles in LoadFollowerProfiles; the list is replaced as a
        /// whole reference, not edited in place.
        /// </summary>
        private readonly object profileLock = new object();
        private readonly HashSet<string> loggedTradeIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly object loggedTradeIdsLock = new object();
        private readonly ConcurrentDictionary<string, long> positionEntryTimes = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> positionEntrySides = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> positionEntrySignalIds = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, double> positionEntryPrices = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, DateTime> pendingSyncs = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly object auditLock = new object();
        private readonly object alertLock = new object();
        private readonly object commandAckLock = new object();
        private readonly object leaderRuntimeLock = new object();
        private readonly object quantowerLeaderPositionCopyLock = new object();
        private readonly List<ControlCommandAck> recentCommandAcks = new List<ControlCommandAck>();
        /// <summary>
        /// Starts as an empty array so code that reads profiles before the first config load sees
        /// no followers instead of null.
        /// </summary>
        private IReadOnlyList<FollowerAccountProfile> followerProfiles = Array.Empty<FollowerAccountProfile>();
        private volatile bool quantowerRuntimeEnabled = true;
        private volatile bool optimizeMiniMicroContracts = true;
        /// <summary>
        /// Set only through NormalizeParallelSubmitTimeoutMs when config is loaded; 1000 applies
        /// until then.
        /// </summary>
        private volatile int parallelSubmitTimeoutMs = 1000;
        private volatile bool cleanupFollowersWhenLeaderFlat = true;
        /// <summary>
        /// A config value of zero or below falls back to 5000, for example 0 gives 5000 and 2500
        /// stays 2500.
        /// </summary>
        private volatile int leaderFlatCleanupGraceMs = 5000;
        private readonly ConcurrentDictionary<string, byte> subscribedSymbols = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, double> leaderNetPositionsByInstrument = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, double> ignoredMismatches = new ConcurrentDictionary<string, double>();
        private readonly ConcurrentDictionary<string, DateTime> pendingMismatchAlerts = new ConcurrentDictionary<string, DateTime>();
        private volatile string quantowerLeaderAccount = string.Empty;
        /// <summary>
        /// Defaults to NT8 but is replaced from config before OnRun picks a feed, so the default
        /// matters only if config loading does not set it.
        /// </summary>
        private volatile BridgeLeaderPlatform leaderPlatform = BridgeLeaderPlatform.NT8;
        private volatile bool quantowerLeaderEventsSubscribed = false;
        private int messageProcessingDepth = 0;
        private int emergencyFlattenInFlight = 0;
        /// <summary>
        /// An int flag; OnRun rearms it to 1 with Volatile.Write on every start.
        /// </summary>
        private volatile int panicArmed = 1;
        private int cancelAllInFlight = 0;
        private int quantowerLeaderHadExposure = 0;
        private int quantowerLeaderFlatCleanupSent = 0;
        private int quantowerLeaderFlatCleanupInFlight = 0;
        private long quantowerLeaderFlatSinceTicks = 0;
        private volatile bool riskLoopFailing = false;
        private long lastRiskSuccessTicks = 0;
        /// <summary>
        /// Public settings on the strategy instance; the *Ms values are milliseconds and the path
        /// defaults come from TradeBridgePaths.
        /// </summary>
        public string FollowerConfigPath = TradeBridgePaths.QuantowerConfigPath;
        public int DeadManTimeoutMs = 5000;
        public int MaxInboundMessageAgeMs = 5000;
        public int ReconcileIntervalMs = 1500;
        public int ReconcileGraceMs = 2000;
        public int ReconcileQuietMs = 3000;
        public int OrderVerifyGraceMs = 1500;
        public int MaxSlippageTicks = 2;
        public bool CrossedLimitToMarket = true;
        public bool EnableLimitChaseProtection;
        public bool FlattenOnHeartbeatLoss = true;
        public bool EnableAutoReconciliation = true;
        public string AuditLogPath = TradeBridgePaths.QuantowerLogPath;
        public string ControlStatusPath = TradeBridgePaths.QuantowerStatusPath;
        public string AlertOutputPath = TradeBridgePaths.QuantowerAlertsPath;
        public string ControlCommandDirectory = TradeBridgePaths.QuantowerCommandDirectory;
        /// <summary>
        /// Both windows are in seconds, unlike the millisecond settings above.
        /// </summary>
        private const int NewPositionCountWindowSeconds = 30;
        private const int NewPositionCountStartupGraceSeconds = 15;
        private long followerEventsSubscribedUtcTicks = 0;
        private readonly ConcurrentDictionary<string, string> lastCountedPositionIdByKey = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, int> tradeLogFailureCounts = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private const int MaxTradeLogRetries = 3;
        private readonly ConcurrentDictionary<string, double> lastFollowerExitCandidatePrice = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> lastFollowerExitCandidateSide = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> lastFollowerExitCandidateOrderType = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> lastFollowerExitCandidateSignalId = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, long> lastFollowerExitCandidateTicks = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> lastFollowerSignalId = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, string> lastFollowerFilledSignalId = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, double> lastMarkedFollowerPositionQty = new ConcurrentDictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, PendingBracketExecution> pendingBracketExecutions = new ConcurrentDictionary<string, PendingBracketExecution>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, PendingBracketExecution> activeBracketPlacements = new ConcurrentDictionary<string, PendingBracketExecution>(StringComparer.Ordinal);
        private readonly ConcurrentDictionary<string, PendingBracket> placedSingleBracketLegs = new ConcurrentDictionary<string, PendingBracket>(StringComparer.Ordinal);
        private const int BracketExecutionMaxWaitMs = 5000;
        private const int IncompleteBracketMaxWaitMs = 2000;
        private const int FallbackOcoMaxCancelAttempts = 20;
        private readonly ExecutedCommandRegistry executedCommands = new ExecutedCommandRegistry();
        private readonly object riskPersistLock = new object();
        private int heartbeatTransientFailures = 0;
        private int ambiguousMetricTextsAudited = 0;
        private long lastRiskPersistTicks = 0;
        private long lastStaleCleanupStopwatchTicks = 0;
        private string lastPersistedRiskFingerprint = string.Empty;
        private Dictionary<string, RiskStateRecord> persistedRiskRecords = new Dictionary<string, RiskStateRecord>();
        private readonly NewsEventCache newsEventCache = new NewsEventCache();
        private string lastNewsFilterError = string.Empty;
        private readonly ConcurrentDictionary<string, long> lastReconcileSubmitTicks = new ConcurrentDictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, byte> quantowerLeaderDetachedInstruments = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Prefix for group identifiers of orders submitted by reconciliation;
        /// ReconcileResubmitGuardMs is a millisecond window.
        /// </summary>
        private const string ReconcileGroupPrefix = "QTB-RECON-";
        private const int ReconcileResubmitGuardMs = 2000;
        private readonly ConcurrentDictionary<string, byte> SymbolFallbackAlertKeys = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        private const int EmergencySlPlacementDelayMs = 5000;
        private const int QuantowerLeaderEntryCoverageCancelHoldMs = 3000;
        private const int RecentFollowerPositionGraceMs = 8000;
        private const int TradeHistorySyncDelayMs = 5000;
        private const int TradeHistoryLookbackMinutes = 10;
        /// <summary>
        /// Static, so the cached license result is shared by every receiver instance in the
        /// process. A valid result is reused for 60 seconds and an invalid one for 5, so a failed
        /// check is retried sooner.
        /// </summary>
        private static TradeBridgeLicenseStatus cachedLicenseStatus = null;
        private static long cachedLicenseTimeTicks = 0;
        private const int LicenseValidCacheSeconds = 60;
        private const int LicenseInvalidCacheSeconds = 5;
        private int panicBeepActive = 0;

        /// <summary>
        /// Sets the display name and description shown before the platform calls OnCreated, which
        /// sets the same values again.
        /// </summary>
        public QuantowerTradeBridgeReceiver()
        {
            Name = "Quantower Trade Bridge Receiver";
            Description = "Named-pipe trade copier receiver with multi-account scaling, watchdog flatten, OCO brackets, and position reconciliation.";
        }

        /// <summary>
        /// Only announces the instance; no pipe, subscription or task exists until the user presses
        /// Run.
        /// </summary>
        protected override void OnCreated()
        {
            Name = "Quantower Trade Bridge Receiver";
            Description = "Named-pipe trade copier receiver with multi-account scaling, watchdog flatten, OCO brackets, and position reconciliation.";
            Audit("CREATED receiver instance");
            Log("QuantowerTradeBridgeReceiver instance created. Press Run in Strategies manager to start the pipe server.", StrategyLoggingLevel.Info);
        }

        protected override void OnRun()
        {
            // Stops a repeated Run on an already started instance from creating a second set of
            // loops over the same state.
            if (cts != null)
            {
                Log("QuantowerTradeBridgeReceiver is already running in this strategy instance.", StrategyLoggingLevel.Trading);
                Audit("START_SKIPPED already_running_instance");
                return;
            }

            // The Global\ prefix makes the mutex visible across user sessions on the machine.
            // WaitOne(0) tests ownership without waiting.
            receiverMutex = new Mutex(false, "Global\\QuantowerTradeBridgeReceiver");
            receiverMutexHeld = receiverMutex.WaitOne(0);
            // Returning here happens before config load and before cts is created, so nothing is
            // started and a later Run can try again once the other receiver is gone.
            if (!receiverMutexHeld)
            {
                Log("Another Quantower Trade Bridge Receiver instance is already running. Stop/remove the other instance before starting this one.", StrategyLoggingLevel.Error);
                Audit("START_REJECTED duplicate_receiver_instance");
                return;
            }

            // Config must load first because it sets leaderPlatform, which decides below which
            // feed to start, and it publishes the profiles that follower setup works from.
            LoadFollowerProfiles();
            SubscribeFollowerEvents();
            PrewarmFollowerSymbols();
            LoadLoggedTradeIdsOnStartup();

            // Created only after setup succeeds; every task below uses this token, and cancelling
            // it is how the loops are told to end.
            cts = new CancellationTokenSource();
            // Marks the start as the last message time so the first message age is counted from
            // now.
            Interlocked.Exchange(ref lastMessageStopwatchTicks, System.Diagnostics.Stopwatch.GetTimestamp());
            Volatile.Write(ref panicArmed, 1);

            // Orders arrive either over the inbound pipe for an NT8 leader or from a local
            // Quantower leader account; exactly one of the two feeds is started, and the reverse
            // pipe runs only with the local leader.
            if (leaderPlatform == BridgeLeaderPlatform.NT8)
            {
                // LongRunning hints that the loop should get its own thread instead of occupying a
                // thread-pool worker. Passing the token to StartNew only stops the task from
                // starting if it is already cancelled.
                serverTask = Task.Factory.StartNew(() => ServerLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            else
            {
                // Leader events are subscribed before the reverse pipe starts, for the local
                // leader account read from config.
                SubscribeQuantowerLeaderEvents();
                reverseBridgePipeTask = Task.Factory.StartNew(() => ReverseBridgePipeLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            }
            // These five loops run whatever the leader platform is.
            watchdogTask = Task.Factory.StartNew(() => WatchdogLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            reconciliationTask = Task.Factory.StartNew(() => ReconciliationLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            riskTask = Task.Factory.StartNew(() => RiskLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            controlTask = Task.Factory.StartNew(() => ControlLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            fallbackOcoWatchdogTask = Task.Factory.StartNew(() => FallbackOcoWatchdogLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
            Log("QuantowerTradeBridgeReceiver v" + TradeBridgeInfo.Version + " running. LeaderPlatform=" + leaderPlatform + ".", StrategyLoggingLevel.Info);
            Audit("START receiver version=" + TradeBridgeInfo.Version + " leaderPlatform=" + leaderPlatform + " inboundPipe=" + PipeName + " outboundPipe=" + ReversePipeName + " config=" + FollowerConfigPath + " limitChaseProtection=" + EnableLimitChaseProtection + " crossedLimitToMarket=" + CrossedLimitToMarket + " maxSlippageTicks=" + MaxSlippageTicks);
        }

        protected override void OnStop()
        {
            // Leader events are dropped first, then follower events and quotes, and only then are
            // the workers stopped.
            UnsubscribeQuantowerLeaderEvents();
            UnsubscribeFollowerEvents();
            UnsubscribeAllQuotes();
            StopBackgroundWorkers();
            // Flush errors are swallowed so that Stop still logs and audits its completion.
            try { ExecutionLogger.Flush(); } catch { }
            Log("QuantowerTradeBridgeReceiver stopped.", StrategyLoggingLevel.Info);
            Audit("STOP receiver");
        }

        /// <summary>
        /// Same teardown as OnStop, without the log flush or messages.
        /// </summary>
        protected override void OnRemove()
        {
            UnsubscribeQuantowerLeaderEvents();
            UnsubscribeFollowerEvents();
            UnsubscribeAllQuotes();
            StopBackgroundWorkers();
        }

        /// <summary>
        /// Reads the follower config file and publishes it into the receiver's fields. Called from
        /// OnRun, and its result feeds ReconfigureLeaderRuntime through the leader fields it sets.
        /// </summary>
        private void LoadFollowerProfiles()
        {
            QuantowerFollowerConfig config = FollowerProfileLoader.LoadConfig(FollowerConfigPath);
            List<FollowerAccountProfile> profiles = config.Followers;
            // Only the profile list is assigned under the lock; the settings below are separate
            // volatile writes.
            lock (profileLock) { followerProfiles = profiles; }
            quantowerRuntimeEnabled = config.Enabled;
            leaderPlatform = config.LeaderPlatform;
            // A missing leader account becomes an empty string, which the comparisons in
            // ReconfigureLeaderRuntime also treat null as.
            quantowerLeaderAccount = config.LeaderAccount ?? string.Empty;
            optimizeMiniMicroContracts = config.OptimizeMiniMicroContracts;
            parallelSubmitEnabled = config.ParallelSubmitEnabled;
            parallelSubmitTimeoutMs = NormalizeParallelSubmitTimeoutMs(config.ParallelSubmitTimeoutMs);
            nativeOcoEnabled = config.NativeOcoEnabled;
            cleanupFollowersWhenLeaderFlat = config.CleanupFollowersWhenLeaderFlat;
            leaderFlatCleanupGraceMs = config.LeaderFlatCleanupGraceMs > 0 ? config.LeaderFlatCleanupGraceMs : 5000;
            // When the runtime is disabled, leader positions, entry coverage, copied net amounts,
            // mismatch state and flat-cleanup state are cleared so that old values do not carry
            // over into a later enable.
            if (!quantowerRuntimeEnabled)
            {
                leaderNetPositionsByInstrument.Clear();
                quantowerLeaderEntryCoverageByOrder.Clear();
                quantowerLeaderCopiedNetByInstrument.Clear();
                ignoredMismatches.Clear();
                pendingMismatchAlerts.Clear();
                ResetQuantowerLeaderFlatCleanupState();
            }
            // Receives the new profile list so that risk locks can be matched to the accounts now
            // configured.
            ReconcileRiskLocksAfterConfigLoad(profiles);
            Log("Loaded " + profiles.Count + " follower account profile(s). RuntimeEnabled=" + quantowerRuntimeEnabled + ".", StrategyLoggingLevel.Info);
            Audit("CONFIG loaded runtimeEnabled=" + quantowerRuntimeEnabled + " accounts=" + profiles.Count + " optimizeMiniMicro=" + optimizeMiniMicroContracts + " parallelSubmit=" + parallelSubmitEnabled + " parallelTimeoutMs=" + parallelSubmitTimeoutMs + " nativeOco=" + nativeOcoEnabled + " cleanupLeaderFlat=" + cleanupFollowersWhenLeaderFlat + " leaderFlatGraceMs=" + leaderFlatCleanupGraceMs);
        }

        /// <summary>
        /// Applies a change of leader platform or leader account while running. The caller passes
        /// the values from before the reload, and they are compared with the current fields.
        /// </summary>
        private void ReconfigureLeaderRuntime(BridgeLeaderPlatform oldLeaderPlatform, string oldQuantowerLeaderAccount)
        {
            // Without a running, uncancelled token source there are no loops to switch, and no
            // task should be started.
            if (cts == null || cts.IsCancellationRequested)
                return;

            // Serialises reconfigurations so that two concurrent calls cannot both see a task as
            // missing and start it twice.
            lock (leaderRuntimeLock)
            {
                // The account comparison ignores case and treats null as empty, so a change from
                // "Sim1" to "SIM1" on the same platform counts as unchanged.
                bool leaderChanged = oldLeaderPlatform != leaderPlatform
                    || !string.Equals(oldQuantowerLeaderAccount ?? string.Empty, quantowerLeaderAccount ?? string.Empty, StringComparison.OrdinalIgnoreCase);
                // A different leader makes the coverage and copied-net records of the old leader
                // meaningless, so they are cleared and flat-cleanup state is reset.
                if (leaderChanged)
                {
                    ResetQuantowerLeaderFlatCleanupState();
                    quantowerLeaderEntryCoverageByOrder.Clear();
                    quantowerLeaderCopiedNetByInstrument.Clear();
                    Audit("LEADER_RUNTIME_RECONFIG oldPlatform=" + oldLeaderPlatform
                        + " oldAccount=" + oldQuantowerLeaderAccount
                        + " newPlatform=" + leaderPlatform
                        + " newAccount=" + quantowerLeaderAccount);
                }
                else
                {
                    Audit("LEADER_RUNTIME_RECONFIG unchanged leaderPlatform=" + leaderPlatform + " account=" + quantowerLeaderAccount);
                }

                if (leaderPlatform == BridgeLeaderPlatform.Quantower)
                {
                    // When the runtime is disabled, leader events are removed and the reverse pipe
                    // is not started, even though the platform is the local leader.
                    if (!quantowerRuntimeEnabled)
                    {
                        UnsubscribeQuantowerLeaderEvents();
                        Audit("LEADER_RUNTIME_RECONFIG quantower_runtime_disabled leader subscription skipped");
                        return;
                    }

                    SubscribeQuantowerLeaderEvents();
                    // The pipe loop is started only when there is none or the previous one has
                    // finished.
                    if (reverseBridgePipeTask == null || reverseBridgePipeTask.IsCompleted)
                    {
                        reverseBridgePipeTask = Task.Factory.StartNew(() => ReverseBridgePipeLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }
                else
                {
                    // With a pipe-fed leader, local leader events are dropped so that only the
                    // inbound server supplies orders.
                    UnsubscribeQuantowerLeaderEvents();
                    if (serverTask == null || serverTask.IsCompleted)
                    {
                        serverTask = Task.Factory.StartNew(() => ServerLoop(cts.Token), cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
                    }
                }
            }
        }
    }
}
