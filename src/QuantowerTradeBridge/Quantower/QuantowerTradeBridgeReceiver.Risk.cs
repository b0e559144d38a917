using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private const int RiskLoopIntervalMs = 1000;
    private const int RiskPersistIntervalMs = 5000;
    private const int RiskAuditRepeatMs = 60000;
    private const int NetLiquidationFallbackLogMs = 600000;
    // Lock reasons start with these, so a pass can tell its own locks from those of alerts.
    private const string RiskLimitPrefix = "Risk limit: ";
    private const string NearLimitPrefix = "Near risk limit: ";
    private const string NewsLockPrefix = "News filter: ";

    /// <summary>
    /// One risk pass a second. A pass that throws sets riskLoopFailing, which holds back every
    /// order message until a pass succeeds again. The state is saved once more on the way out.
    /// </summary>
    private void RiskLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                RunRiskPass();
                if (riskLoopFailing)
                {
                    riskLoopFailing = false;
                    long lastSuccess = Interlocked.Read(ref lastRiskSuccessTicks);
                    Audit("RISK_LOOP_RECOVERED pausedMs=" + (lastSuccess > 0 ? ((DateTime.UtcNow.Ticks - lastSuccess) / TimeSpan.TicksPerMillisecond).ToString(CultureInfo.InvariantCulture) : "unknown"));
                }

                Interlocked.Exchange(ref lastRiskSuccessTicks, DateTime.UtcNow.Ticks);
            }
            catch (Exception ex)
            {
                if (!riskLoopFailing)
                {
                    riskLoopFailing = true;
                    Audit("RISK_LOOP_ERROR error=" + ex.Message);
                    RaiseAlert(BridgeAlertSeverity.Critical, "RISK_LOOP_FAILED", string.Empty, string.Empty, "Risk checks failed, so copying is paused until they pass again: " + ex.Message, false);
                }
            }

            token.WaitHandle.WaitOne(RiskLoopIntervalMs);
        }

        PersistRiskStateIfDue(true);
    }

    private void RunRiskPass()
    {
        FollowerAccountProfile[] profiles = GetProfilesSnapshot();
        if (profiles.Any(p => p.Enabled && p.NewsFilterEnabled))
        {
            RefreshNewsEvents();
        }

        foreach (FollowerAccountProfile profile in profiles)
        {
            Account? account = !profile.Enabled || IsQuantowerLeaderProfile(profile) ? null : ResolveAccount(profile.AccountID);
            if (account != null)
            {
                CheckAccountRisk(profile, account);
            }
        }

        // Metric texts whose size the parser could not be sure of are audited once each, so a
        // misread balance can be traced.
        int ambiguous = ambiguousMetricTextLogged.Count;
        if (ambiguous > ambiguousMetricTextsAudited)
        {
            ambiguousMetricTextsAudited = ambiguous;
            Audit("RISK_METRIC_TEXT_AMBIGUOUS count=" + ambiguous + " texts=" + string.Join("; ", ambiguousMetricTextLogged.Keys.OrderBy(k => k, StringComparer.Ordinal)));
        }

        PersistRiskStateIfDue(false);
    }

    /// <summary>A news file that cannot be read is reported once; the events read before it stay in force.</summary>
    private void RefreshNewsEvents()
    {
        string error = newsEventCache.Refresh(TradeBridgePaths.NewsEventsPath);
        if (error == lastNewsFilterError)
        {
            return;
        }

        lastNewsFilterError = error;
        if (error.Length == 0)
        {
            Audit("NEWS_FILTER_OK events=" + newsEventCache.Count);
            return;
        }

        Audit("NEWS_FILTER_ERROR path=" + TradeBridgePaths.NewsEventsPath + " error=" + error);
        RaiseAlert(BridgeAlertSeverity.Warning, "NEWS_FILTER_ERROR", string.Empty, string.Empty, "The news events file could not be read; the events read before stay in force: " + error, false);
    }

    /// <summary>
    /// One account's pass: the period reset, the news filter, then the figures. The baseline is
    /// the first good reading of the period, the high watermark only rises and the trailing floor
    /// follows it up. A limit reached locks the account and takes HardLimitAction once; within
    /// RiskWarningBuffer of a stop level the status turns Warning, or with AutoDisableNearLimit
    /// the account is locked and NearLimitAction taken. After a manual unlock the pass locks no
    /// more in this period.
    /// </summary>
    private void CheckAccountRisk(FollowerAccountProfile profile, Account account)
    {
        AccountRiskState state = GetRiskState(profile, account);
        ResetRiskStateIfNeeded(state, account, profile);
        ApplyNewsFilter(profile, state);

        RiskFigures figures = ReadRiskFigures(account);
        long nowTicks = DateTime.UtcNow.Ticks;
        if (!figures.Valid)
        {
            // Without a usable net liquidation no limit can be judged; the pass skips the account
            // rather than lock it on a bad reading.
            int reads;
            bool audit;
            lock (state.Sync)
            {
                reads = ++state.InvalidNetLiquidationReads;
                audit = nowTicks - state.LastInvalidNetLiquidationAuditTicks >= RiskAuditRepeatMs * TimeSpan.TicksPerMillisecond;
                if (audit)
                {
                    state.LastInvalidNetLiquidationAuditTicks = nowTicks;
                }
            }

            if (audit)
            {
                Audit("RISK_METRICS_INVALID account=" + profile.AccountID + " reads=" + reads + " balance=" + Money(figures.Balance) + " netLiquidation=" + Money(figures.NetLiquidation));
            }

            return;
        }

        if (figures.UsedFallback && (!NetLiquidationFallbackLogTicks.TryGetValue(profile.AccountID, out long lastLog) || nowTicks - lastLog >= NetLiquidationFallbackLogMs * TimeSpan.TicksPerMillisecond))
        {
            NetLiquidationFallbackLogTicks[profile.AccountID] = nowTicks;
            Audit("RISK_NETLIQ_FALLBACK account=" + profile.AccountID + " balance=" + Money(figures.Balance) + " openPnl=" + Money(figures.OpenPnl) + " netLiquidation=" + Money(figures.NetLiquidation));
        }

        string? lockReason = null;
        string? action = null;
        string? warning = null;
        string? skipped = null;
        bool baselineSet = false;
        double equity = figures.NetLiquidation;
        lock (state.Sync)
        {
            state.InvalidNetLiquidationReads = 0;
            if (state.BaselineBalance <= 0)
            {
                state.BaselineBalance = equity;
                baselineSet = true;
            }

            state.HighWatermark = Math.Max(state.HighWatermark, equity);
            if (profile.TrailingDrawdownLimit > 0)
            {
                state.TrailingDrawdownFloor = Math.Max(state.TrailingDrawdownFloor, state.HighWatermark - profile.TrailingDrawdownLimit);
            }

            double stopLevel = GetStopLevels(profile, state, out _, out _);
            state.DistanceToRiskLimit = stopLevel > 0 ? equity - stopLevel : 0;
            string? breach = FindRiskBreach(profile, state, equity);
            string? near = breach == null && stopLevel > 0 && profile.RiskWarningBuffer > 0 && state.DistanceToRiskLimit <= profile.RiskWarningBuffer
                ? Money(state.DistanceToRiskLimit) + " above the stop level " + Money(stopLevel)
                : null;
            bool autoNear = near != null && profile.AutoDisableNearLimit;
            if ((breach != null || autoNear) && state.IsManuallyUnlocked)
            {
                if (nowTicks - state.LastSkipRelockAuditTicks >= RiskAuditRepeatMs * TimeSpan.TicksPerMillisecond)
                {
                    state.LastSkipRelockAuditTicks = nowTicks;
                    skipped = breach ?? near;
                }
            }
            else if (breach != null && !(state.Disabled && state.DisableReason.StartsWith(RiskLimitPrefix, StringComparison.Ordinal)))
            {
                lockReason = RiskLimitPrefix + breach;
                action = profile.HardLimitAction;
            }
            else if (breach == null && autoNear && !(state.Disabled && (state.DisableReason.StartsWith(RiskLimitPrefix, StringComparison.Ordinal) || state.DisableReason.StartsWith(NearLimitPrefix, StringComparison.Ordinal))))
            {
                lockReason = NearLimitPrefix + near;
                action = profile.NearLimitAction;
            }

            if (lockReason != null)
            {
                state.Disabled = true;
                state.DisableReason = lockReason;
                state.RiskStatus = "Locked";
                state.RiskReason = lockReason;
            }
            else if (!state.Disabled)
            {
                string? contractWarning = profile.ContractLimit > 0 && profile.ContractWarningBuffer > 0 && figures.CurrentMiniContracts >= profile.ContractLimit - profile.ContractWarningBuffer
                    ? figures.CurrentMiniContracts.ToString("0.##", CultureInfo.InvariantCulture) + " mini contracts of the limit " + profile.ContractLimit.ToString("0.##", CultureInfo.InvariantCulture)
                    : null;
                string? current = near != null ? "Near the risk limit: " + near : contractWarning;
                if (current != null)
                {
                    warning = state.RiskStatus == "Warning" ? null : current;
                    state.RiskStatus = "Warning";
                    state.RiskReason = current;
                }
                else if (state.RiskStatus != "Safe")
                {
                    state.RiskStatus = "Safe";
                    state.RiskReason = string.Empty;
                }
            }
        }

        if (baselineSet)
        {
            MarkRiskStateDirty();
            Audit("RISK_BASELINE account=" + profile.AccountID + " baseline=" + Money(equity));
        }

        if (skipped != null)
        {
            Audit("RISK_RELOCK_SKIPPED account=" + profile.AccountID + " reason=manual_unlock breach=" + skipped);
        }

        if (warning != null)
        {
            Audit("RISK_WARNING account=" + profile.AccountID + " reason=" + warning);
            RaiseAlert(BridgeAlertSeverity.Warning, "RISK_NEAR_LIMIT", profile.AccountID, string.Empty, warning, false);
        }

        if (lockReason != null)
        {
            bool hard = lockReason.StartsWith(RiskLimitPrefix, StringComparison.Ordinal);
            MarkRiskStateDirty();
            Audit("RISK_LOCK account=" + profile.AccountID + " netLiquidation=" + Money(equity) + " action=" + RiskActionName(action) + " reason=" + lockReason);
            RaiseAlert(hard ? BridgeAlertSeverity.Critical : BridgeAlertSeverity.Warning, hard ? "RISK_LIMIT_LOCK" : "RISK_NEAR_LIMIT_LOCK", profile.AccountID, string.Empty, "Account locked. " + lockReason + ". Action: " + RiskActionName(action) + ".", false);
            TakeRiskAction(profile, account, action, hard ? "risk_hard_limit" : "risk_near_limit");
        }
    }

    /// <summary>
    /// The lock actions: DisableCopy (also when blank or unknown) only locks; CancelOrders also
    /// cancels the account's working orders; Flatten also closes its positions.
    /// </summary>
    private void TakeRiskAction(FollowerAccountProfile profile, Account account, string? action, string reason)
    {
        string name = RiskActionName(action);
        if (name.Equals("Flatten", StringComparison.OrdinalIgnoreCase))
        {
            FlattenFollowerAccount(account, profile.AccountID, reason);
        }
        else if (name.Equals("CancelOrders", StringComparison.OrdinalIgnoreCase))
        {
            CancelAccountOrders(account, profile.AccountID, reason);
        }
    }

    private static string RiskActionName(string? action)
    {
        return string.IsNullOrWhiteSpace(action) ? "DisableCopy" : action.Trim();
    }

    /// <summary>
    /// While a listed event's window is open, a profile with the news filter is locked; the lock
    /// is lifted when the window closes, unless another lock has taken its place.
    /// </summary>
    private void ApplyNewsFilter(FollowerAccountProfile profile, AccountRiskState state)
    {
        NewsEvent? active = profile.NewsFilterEnabled ? newsEventCache.FindActive(DateTime.UtcNow, profile.NewsMinutesBefore, profile.NewsMinutesAfter) : null;
        string? change = null;
        lock (state.Sync)
        {
            if (active != null && !state.Disabled && !state.IsManuallyUnlocked)
            {
                state.Disabled = true;
                state.WasNewsDisabled = true;
                state.DisableReason = NewsLockPrefix + active.Title + " at " + active.TimeUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
                state.RiskStatus = "Locked";
                state.RiskReason = state.DisableReason;
                change = "RISK_NEWS_LOCK account=" + profile.AccountID + " event=" + active.Title;
            }
            else if (active == null && state.WasNewsDisabled)
            {
                state.WasNewsDisabled = false;
                if (state.Disabled && state.DisableReason.StartsWith(NewsLockPrefix, StringComparison.Ordinal))
                {
                    state.Disabled = false;
                    state.DisableReason = string.Empty;
                    state.RiskStatus = "Safe";
                    state.RiskReason = string.Empty;
                }

                change = "RISK_NEWS_UNLOCK account=" + profile.AccountID;
            }
        }

        if (change != null)
        {
            MarkRiskStateDirty();
            Audit(change);
            if (active != null)
            {
                RaiseAlert(BridgeAlertSeverity.Warning, "NEWS_FILTER_PAUSE", profile.AccountID, string.Empty, "Copying paused around the news event " + active.Title + ".", false);
            }
        }
    }

    /// <summary>
    /// The account's figures as the broker reports them. NetLiquidation is the equity every limit
    /// is judged on; where the broker reports none it is the balance plus the open P&L.
    /// </summary>
    private static RiskFigures ReadRiskFigures(Account account)
    {
        var figures = new RiskFigures();
        TryReadAccountMetric(account, out double balance, "Balance", "AccountBalance");
        TryReadAccountMetric(account, out double cash, "CashValue", "Cash");
        TryReadAccountMetric(account, out double netLiquidation, "NetLiquidation", "NetLiquidationValue", "NetLiq");
        TryReadAccountMetric(account, out double buyingPower, "BuyingPower", "AvailableBuyingPower");
        Position[] positions = GetOpenPositions(account).ToArray();
        figures.Balance = SafeNumber(balance);
        figures.CashValue = SafeNumber(cash);
        figures.BuyingPower = SafeNumber(buyingPower);
        figures.OpenPnl = positions.Sum(GetPositionUnrealizedPnl);
        figures.CurrentMiniContracts = positions.Sum(p => ToMiniContracts(SafeSymbolName(GetSymbol(p)), p.Quantity));
        figures.NetLiquidation = SafeNumber(netLiquidation);
        if (figures.NetLiquidation <= 0 && figures.Balance > 0)
        {
            figures.NetLiquidation = figures.Balance + figures.OpenPnl;
            figures.UsedFallback = true;
        }

        figures.Valid = figures.NetLiquidation > 0;
        return figures;
    }

    /// <summary>
    /// The intraday stop (baseline less DailyMaxLoss) and the stop-drawdown balance (the higher of
    /// the trailing floor and AccountBalanceFloor); 0 where no limit is set. Returns the higher.
    /// </summary>
    private static double GetStopLevels(FollowerAccountProfile profile, AccountRiskState state, out double intraday, out double stopDrawdown)
    {
        intraday = profile.DailyMaxLoss > 0 && state.BaselineBalance > 0 ? state.BaselineBalance - profile.DailyMaxLoss : 0;
        stopDrawdown = Math.Max(profile.TrailingDrawdownLimit > 0 ? state.TrailingDrawdownFloor : 0, Math.Max(0, profile.AccountBalanceFloor));
        return Math.Max(intraday, stopDrawdown);
    }

    /// <summary>The first limit the equity has reached, or null. The floors are not daily; the others are.</summary>
    private static string? FindRiskBreach(FollowerAccountProfile profile, AccountRiskState state, double equity)
    {
        double dailyPnl = state.BaselineBalance > 0 ? equity - state.BaselineBalance : 0;
        if (profile.DailyMaxLoss > 0 && dailyPnl <= -profile.DailyMaxLoss)
        {
            return "daily loss " + Money(dailyPnl) + " reached DailyMaxLoss " + Money(profile.DailyMaxLoss);
        }

        if (profile.DailyProfitTarget > 0 && dailyPnl >= profile.DailyProfitTarget)
        {
            return "daily profit " + Money(dailyPnl) + " reached DailyProfitTarget " + Money(profile.DailyProfitTarget);
        }

        return FindFloorBreach(profile, state, equity);
    }

    private static string? FindFloorBreach(FollowerAccountProfile profile, AccountRiskState state, double equity)
    {
        if (profile.TrailingDrawdownLimit > 0 && state.TrailingDrawdownFloor > 0 && equity <= state.TrailingDrawdownFloor)
        {
            return "net liquidation " + Money(equity) + " reached the trailing drawdown floor " + Money(state.TrailingDrawdownFloor);
        }

        if (profile.AccountBalanceFloor > 0 && equity <= profile.AccountBalanceFloor)
        {
            return "net liquidation " + Money(equity) + " reached AccountBalanceFloor " + Money(profile.AccountBalanceFloor);
        }

        return null;
    }

    private static string Money(double value)
    {
        return value.ToString("0.00", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// UnlockAccount command: lifts the account's risk lock by hand. IsManuallyUnlocked keeps the
    /// risk pass from locking it again in this period; the next period clears it.
    /// </summary>
    private void UnlockAccountRisk(FollowerAccountProfile profile, string reason)
    {
        AccountRiskState state = RiskStates.GetOrAdd(profile.AccountID, _ => new AccountRiskState
        {
            RiskPeriodStart = GetRiskPeriodStart(DateTime.Now, profile.DailyLossResetTime)
        });
        lock (state.Sync)
        {
            state.Disabled = false;
            state.IsManuallyUnlocked = true;
            state.WasNewsDisabled = false;
            state.DisableReason = string.Empty;
            state.RiskStatus = "Safe";
            state.RiskReason = "Unlocked manually: " + reason;
        }

        MarkRiskStateDirty();
        Audit("RISK_UNLOCK account=" + profile.AccountID + " reason=" + reason);
    }

    /// <summary>Fills the risk limits, the lock state and the risk pass's figures of a status-file account entry.</summary>
    private void FillAccountRiskStatus(AccountRuntimeStatus status, FollowerAccountProfile profile, Account account)
    {
        status.DailyProfitTarget = profile.DailyProfitTarget;
        status.DailyMaxLoss = profile.DailyMaxLoss;
        status.TrailingDrawdownLimit = profile.TrailingDrawdownLimit;
        status.AccountBalanceFloor = profile.AccountBalanceFloor;
        status.DailyLossResetTime = profile.DailyLossResetTime;
        status.RiskWarningBuffer = profile.RiskWarningBuffer;
        status.ContractLimit = profile.ContractLimit;
        status.ContractWarningBuffer = profile.ContractWarningBuffer;
        status.MaxOpenPositions = profile.MaxOpenPositions;
        status.MaxOpenContracts = profile.MaxOpenContracts;
        status.AutoDisableNearLimit = profile.AutoDisableNearLimit;
        status.NearLimitAction = profile.NearLimitAction;
        status.HardLimitAction = profile.HardLimitAction;
        status.RiskStatus = "Safe";
        RiskFigures? figures = account != null ? ReadRiskFigures(account) : null;
        if (figures != null)
        {
            status.Balance = figures.Balance;
            status.CashValue = figures.CashValue;
            status.NetLiquidation = figures.NetLiquidation;
            status.BuyingPower = figures.BuyingPower;
            status.CurrentMiniContracts = figures.CurrentMiniContracts;
        }

        if (RiskStates.TryGetValue(profile.AccountID, out AccountRiskState state))
        {
            lock (state.Sync)
            {
                status.IsDisabled = state.Disabled;
                status.DisableReason = state.DisableReason;
                status.RiskStatus = state.RiskStatus;
                status.RiskReason = state.RiskReason;
                status.TrailingDrawdownFloor = state.TrailingDrawdownFloor;
                status.DistanceToRiskLimit = state.DistanceToRiskLimit;
                GetStopLevels(profile, state, out double intraday, out double stopDrawdown);
                status.IntradayStopDrawdownBalance = intraday;
                status.StopDrawdownBalance = stopDrawdown;
                status.DailyPnl = figures != null && figures.Valid && state.BaselineBalance > 0 ? figures.NetLiquidation - state.BaselineBalance : 0;
            }
        }
    }

    /// <summary>
    /// Decides whether a copied leg may go to the account and how much of it. A leg that only
    /// reduces the position always goes. A locked account takes nothing else; a new position is
    /// refused at MaxOpenPositions; and the quantity is capped so the account's mini-equivalent
    /// contracts, with pendingMini of this message's earlier legs, stay within ContractLimit and
    /// MaxOpenContracts. The part of a reversal that closes the position uses no room.
    /// </summary>
    private bool CanSubmitByRisk(FollowerAccountProfile profile, Account account, Symbol symbol, string side, double qty, string instrument, string leaderOrderId, out double allowedQty, double pendingMini)
    {
        allowedQty = qty;
        double net = GetNetPosition(account, symbol);
        bool isBuy = IsBuySide(side);
        if (RiskReduction.IsRiskReducing(net, isBuy, qty))
        {
            return true;
        }

        string? blocked = null;
        Position[] positions = GetOpenPositions(account).ToArray();
        double closing = (isBuy ? net < 0 : net > 0) ? Math.Abs(net) : 0;
        double limit = new[] { profile.ContractLimit, profile.MaxOpenContracts }.Where(l => l > 0).DefaultIfEmpty(0).Min();
        if (IsAccountLocked(profile))
        {
            blocked = "Account is risk locked: " + GetRiskReason(profile.AccountID);
        }
        else if (profile.MaxOpenPositions > 0 && Math.Abs(net) <= 1e-7 && positions.Length >= profile.MaxOpenPositions)
        {
            blocked = "MaxOpenPositions " + profile.MaxOpenPositions + " reached with " + positions.Length + " open position(s)";
        }
        else if (limit > 0)
        {
            string symbolName = SafeSymbolName(symbol);
            double currentMini = positions.Sum(p => ToMiniContracts(SafeSymbolName(GetSymbol(p)), p.Quantity));
            double room = limit - (currentMini - ToMiniContracts(symbolName, closing)) - pendingMini;
            double allowed = Math.Min(qty, closing + Math.Max(0, Math.Floor(room / ToMiniContracts(symbolName, 1) + 1e-7)));
            if (allowed <= 1e-7)
            {
                blocked = "contract limit " + limit.ToString("0.##", CultureInfo.InvariantCulture) + " reached (open " + currentMini.ToString("0.##", CultureInfo.InvariantCulture) + ", pending " + pendingMini.ToString("0.##", CultureInfo.InvariantCulture) + " mini)";
            }
            else if (allowed < qty - 1e-7)
            {
                allowedQty = allowed;
                Audit("RISK_CONTRACT_CAP account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " symbol=" + instrument + " limit=" + limit.ToString("0.##", CultureInfo.InvariantCulture) + " openMini=" + currentMini.ToString("0.##", CultureInfo.InvariantCulture) + " pendingMini=" + pendingMini.ToString("0.##", CultureInfo.InvariantCulture) + " requested=" + qty + " allowed=" + allowed);
            }
        }

        if (blocked == null)
        {
            return true;
        }

        allowedQty = 0;
        Audit("RISK_BLOCK account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " symbol=" + instrument + " reason=" + blocked);
        RaiseAlert(BridgeAlertSeverity.Warning, "RISK_SUBMIT_BLOCKED", profile.AccountID, instrument, blocked, false);
        return false;
    }

    /// <summary>Mini-equivalent contracts: a micro counts as 1/MicroPerMini of its mini; other symbols count one for one.</summary>
    private static double ToMiniContracts(string symbol, double qty)
    {
        return TryGetContractFamily(ExtractRootSymbol(symbol), out ContractFamily family, out bool isMicro) && isMicro
            ? Math.Abs(qty) / family.MicroPerMini
            : Math.Abs(qty);
    }

    /// <summary>Locked by the risk pass, the news filter or an alert; a manual unlock clears Disabled itself.</summary>
    private bool IsAccountLocked(FollowerAccountProfile profile)
    {
        if (profile == null || !RiskStates.TryGetValue(profile.AccountID, out AccountRiskState state))
        {
            return false;
        }

        lock (state.Sync)
        {
            return state.Disabled;
        }
    }

    private string GetRiskReason(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId) || !RiskStates.TryGetValue(accountId, out AccountRiskState state))
        {
            return string.Empty;
        }

        lock (state.Sync)
        {
            return !string.IsNullOrWhiteSpace(state.RiskReason) ? state.RiskReason : state.DisableReason;
        }
    }

    private AccountRiskState GetRiskState(FollowerAccountProfile profile, Account account)
    {
        return RiskStates.GetOrAdd(profile.AccountID, _ => new AccountRiskState
        {
            RiskPeriodStart = GetRiskPeriodStart(DateTime.Now, profile.DailyLossResetTime),
            RiskStatus = "Safe"
        });
    }

    /// <summary>
    /// A new risk period begins at the profile's reset time: the baseline is taken again, the
    /// trade count starts again, a manual unlock ends, and the old period's lock is lifted unless
    /// a floor (trailing drawdown or AccountBalanceFloor), which is not daily, is still breached.
    /// </summary>
    private void ResetRiskStateIfNeeded(AccountRiskState state, Account account, FollowerAccountProfile profile)
    {
        DateTime periodStart = GetRiskPeriodStart(DateTime.Now, profile.DailyLossResetTime);
        lock (state.Sync)
        {
            if (state.RiskPeriodStart >= periodStart)
            {
                return;
            }
        }

        RiskFigures? figures = account != null ? ReadRiskFigures(account) : null;
        string? stillBreached = null;
        bool lifted = false;
        lock (state.Sync)
        {
            if (state.RiskPeriodStart >= periodStart)
            {
                return;
            }

            state.RiskPeriodStart = periodStart;
            state.TradingDay = periodStart.Date;
            state.DailyTradesCount = 0;
            state.IsManuallyUnlocked = false;
            state.BaselineBalance = figures != null && figures.Valid ? figures.NetLiquidation : 0;
            if (state.Disabled)
            {
                stillBreached = figures != null && figures.Valid ? FindFloorBreach(profile, state, figures.NetLiquidation) : null;
                if (stillBreached == null)
                {
                    state.Disabled = false;
                    state.WasNewsDisabled = false;
                    state.DisableReason = string.Empty;
                    state.RiskStatus = "Safe";
                    state.RiskReason = string.Empty;
                    lifted = true;
                }
                else
                {
                    state.DisableReason = RiskLimitPrefix + stillBreached;
                    state.RiskReason = state.DisableReason;
                }
            }
        }

        MarkRiskStateDirty();
        Audit("RISK_PERIOD_RESET account=" + profile.AccountID + " periodStart=" + periodStart.ToString("o", CultureInfo.InvariantCulture)
            + " baseline=" + Money(figures != null && figures.Valid ? figures.NetLiquidation : 0) + (lifted ? " lockLifted=true" : string.Empty)
            + (stillBreached != null ? " lockKept=" + stillBreached : string.Empty));
    }

    /// <summary>
    /// The start of the risk period that holds the local time: the latest reset time ("HH:mm",
    /// 17:00 when blank or unreadable) at or before it. At 16:00 with a 17:00 reset the period began
    /// yesterday at 17:00.
    /// </summary>
    private static DateTime GetRiskPeriodStart(DateTime localNow, string resetTime)
    {
        if (!TimeSpan.TryParseExact((resetTime ?? string.Empty).Trim(), new[] { @"h\:mm", @"hh\:mm", @"h\:mm\:ss", @"hh\:mm\:ss" }, CultureInfo.InvariantCulture, out TimeSpan reset)
            || reset < TimeSpan.Zero || reset >= TimeSpan.FromDays(1))
        {
            reset = new TimeSpan(17, 0, 0);
        }

        DateTime start = localNow.Date + reset;
        return start <= localNow ? start : start.AddDays(-1);
    }

    /// <summary>A changed risk state is written at the risk loop's next pass instead of waiting for the persist interval.</summary>
    private void MarkRiskStateDirty()
    {
        Interlocked.Exchange(ref lastRiskPersistTicks, 0);
    }

    /// <summary>
    /// A reload keeps the risk state of accounts that are still configured and drops the others.
    /// At start (no workers yet) the saved state is read back first, so a lock of this period is
    /// in force before the first message; a state of an older period is reset by the first pass.
    /// </summary>
    private void ReconcileRiskLocksAfterConfigLoad(List<FollowerAccountProfile> profiles)
    {
        if (cts == null)
        {
            LoadPersistedRiskState();
            Dictionary<string, RiskStateRecord> records;
            lock (riskPersistLock)
            {
                records = persistedRiskRecords;
            }

            foreach (FollowerAccountProfile profile in profiles)
            {
                if (records.TryGetValue(profile.AccountID, out RiskStateRecord record) && RiskStates.TryAdd(profile.AccountID, FromRiskRecord(record)))
                {
                    Audit("RISK_STATE_RESTORED account=" + profile.AccountID + " locked=" + record.Disabled + " periodStart=" + record.RiskPeriodStart.ToString("o", CultureInfo.InvariantCulture) + " reason=" + record.DisableReason);
                }
            }
        }

        var configured = new HashSet<string>(profiles.Select(p => p.AccountID), StringComparer.OrdinalIgnoreCase);
        foreach (string accountId in RiskStates.Keys.ToArray())
        {
            if (!configured.Contains(accountId) && RiskStates.TryRemove(accountId, out _))
            {
                MarkRiskStateDirty();
                Audit("RISK_STATE_DROPPED account=" + accountId + " reason=not_configured");
            }
        }
    }

    private void LoadPersistedRiskState()
    {
        string path = TradeBridgePaths.QuantowerRiskStatePath;
        lock (riskPersistLock)
        {
            if (!File.Exists(path))
            {
                return;
            }

            try
            {
                persistedRiskRecords = (JsonSerializer.Deserialize<List<RiskStateRecord>>(File.ReadAllText(path), ControlCenterJson.Options) ?? new List<RiskStateRecord>())
                    .Where(r => r != null && !string.IsNullOrWhiteSpace(r.AccountID))
                    .GroupBy(r => r.AccountID, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last(), StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is UnauthorizedAccessException)
            {
                Audit("RISK_STATE_LOAD_ERROR path=" + path + " error=" + ex.Message);
                RaiseAlert(BridgeAlertSeverity.Warning, "RISK_STATE_LOAD_FAILED", string.Empty, string.Empty, "The saved risk state could not be read, so locks from before the restart are not restored: " + ex.Message, false);
            }
        }
    }

    /// <summary>
    /// Writes every account's risk state when it differs from what was written last, at most once
    /// per RiskPersistIntervalMs unless MarkRiskStateDirty asked for the next pass. A failed write
    /// is audited and tried again later; it does not stop the risk pass.
    /// </summary>
    private void PersistRiskStateIfDue(bool force)
    {
        long now = DateTime.UtcNow.Ticks;
        long last = Interlocked.Read(ref lastRiskPersistTicks);
        if (!force && last != 0 && now - last < RiskPersistIntervalMs * TimeSpan.TicksPerMillisecond)
        {
            return;
        }

        lock (riskPersistLock)
        {
            // Stamped before the snapshot, so a change marked dirty while writing is written next pass.
            Interlocked.Exchange(ref lastRiskPersistTicks, now);
            List<RiskStateRecord> records = RiskStates.OrderBy(pair => pair.Key, StringComparer.OrdinalIgnoreCase).Select(pair => ToRiskRecord(pair.Key, pair.Value)).ToList();
            string fingerprint = JsonSerializer.Serialize(records, ControlCenterJson.Options);
            if (fingerprint == lastPersistedRiskFingerprint)
            {
                return;
            }

            try
            {
                AtomicWriteJson(TradeBridgePaths.QuantowerRiskStatePath, records);
                lastPersistedRiskFingerprint = fingerprint;
                persistedRiskRecords = records.ToDictionary(r => r.AccountID, StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                Audit("RISK_STATE_SAVE_ERROR path=" + TradeBridgePaths.QuantowerRiskStatePath + " error=" + ex.Message);
            }
        }
    }

    private static RiskStateRecord ToRiskRecord(string accountId, AccountRiskState state)
    {
        lock (state.Sync)
        {
            return new RiskStateRecord
            {
                AccountID = accountId,
                RiskPeriodStart = state.RiskPeriodStart,
                BaselineBalance = state.BaselineBalance,
                HighWatermark = state.HighWatermark,
                TrailingDrawdownFloor = state.TrailingDrawdownFloor,
                Disabled = state.Disabled,
                IsManuallyUnlocked = state.IsManuallyUnlocked,
                WasNewsDisabled = state.WasNewsDisabled,
                DisableReason = state.DisableReason,
                RiskStatus = state.RiskStatus,
                RiskReason = state.RiskReason,
                DailyTradesCount = state.DailyTradesCount
            };
        }
    }

    private static AccountRiskState FromRiskRecord(RiskStateRecord record)
    {
        return new AccountRiskState
        {
            RiskPeriodStart = record.RiskPeriodStart,
            TradingDay = record.RiskPeriodStart.Date,
            BaselineBalance = record.BaselineBalance,
            HighWatermark = record.HighWatermark,
            TrailingDrawdownFloor = record.TrailingDrawdownFloor,
            Disabled = record.Disabled,
            IsManuallyUnlocked = record.IsManuallyUnlocked,
            WasNewsDisabled = record.WasNewsDisabled,
            DisableReason = record.DisableReason ?? string.Empty,
            RiskStatus = string.IsNullOrWhiteSpace(record.RiskStatus) ? "Safe" : record.RiskStatus,
            RiskReason = record.RiskReason ?? string.Empty,
            DailyTradesCount = record.DailyTradesCount
        };
    }

    /// <summary>An account's figures as one risk pass reads them.</summary>
    private sealed class RiskFigures
    {
        public double Balance { get; set; }
        public double CashValue { get; set; }
        public double NetLiquidation { get; set; }
        public double BuyingPower { get; set; }
        public double OpenPnl { get; set; }
        public double CurrentMiniContracts { get; set; }
        public bool UsedFallback { get; set; }
        public bool Valid { get; set; }
    }
}
