using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private void RiskLoop(CancellationToken token)
    {
        throw new NotImplementedException("issue 6");
    }

    /// <summary>
    /// UnlockAccount command: lifts the account's risk lock by hand. IsManuallyUnlocked keeps the
    /// risk pass from locking it again for the same breach in this period.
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
            state.DisableReason = string.Empty;
            state.RiskStatus = "Safe";
            state.RiskReason = "Unlocked manually: " + reason;
        }

        MarkRiskStateDirty();
        Audit("RISK_UNLOCK account=" + profile.AccountID + " reason=" + reason);
    }

    /// <summary>Fills the risk limits and the lock state of a status-file account entry.</summary>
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
        if (RiskStates.TryGetValue(profile.AccountID, out AccountRiskState state))
        {
            lock (state.Sync)
            {
                status.IsDisabled = state.Disabled && !state.IsManuallyUnlocked;
                status.DisableReason = state.DisableReason;
                status.RiskStatus = state.RiskStatus;
                status.RiskReason = state.RiskReason;
                status.TrailingDrawdownFloor = state.TrailingDrawdownFloor;
                status.DistanceToRiskLimit = state.DistanceToRiskLimit;
            }
        }
    }

    /// <summary>
    /// Decides whether a copied leg may go to the account and how much of it. A locked account only
    /// takes legs that reduce its position.
    /// </summary>
    private bool CanSubmitByRisk(FollowerAccountProfile profile, Account account, Symbol symbol, string side, double qty, string instrument, string leaderOrderId, out double allowedQty, double pendingMini)
    {
        allowedQty = qty;
        if (IsAccountLocked(profile) && !RiskReduction.IsRiskReducing(GetNetPosition(account, symbol), IsBuySide(side), qty))
        {
            allowedQty = 0;
            Audit("RISK_BLOCK account=" + profile.AccountID + " leaderOrder=" + leaderOrderId + " symbol=" + instrument + " reason=" + GetRiskReason(profile.AccountID));
            RaiseAlert(BridgeAlertSeverity.Warning, "RISK_SUBMIT_BLOCKED", profile.AccountID, instrument, "Account is risk locked: " + GetRiskReason(profile.AccountID), false);
            return false;
        }

        return true;
    }

    /// <summary>Mini-equivalent contracts: a micro counts as 1/MicroPerMini of its mini; other symbols count one for one.</summary>
    private static double ToMiniContracts(string symbol, double qty)
    {
        return TryGetContractFamily(ExtractRootSymbol(symbol), out ContractFamily family, out bool isMicro) && isMicro
            ? Math.Abs(qty) / family.MicroPerMini
            : Math.Abs(qty);
    }

    private bool IsAccountLocked(FollowerAccountProfile profile)
    {
        if (profile == null || !RiskStates.TryGetValue(profile.AccountID, out AccountRiskState state))
        {
            return false;
        }

        lock (state.Sync)
        {
            return state.Disabled && !state.IsManuallyUnlocked;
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

    /// <summary>A new risk period begins at the profile's reset time: the trade count starts again.</summary>
    private void ResetRiskStateIfNeeded(AccountRiskState state, Account account, FollowerAccountProfile profile)
    {
        DateTime periodStart = GetRiskPeriodStart(DateTime.Now, profile.DailyLossResetTime);
        lock (state.Sync)
        {
            if (state.RiskPeriodStart >= periodStart)
            {
                return;
            }

            state.RiskPeriodStart = periodStart;
            state.DailyTradesCount = 0;
        }

        MarkRiskStateDirty();
        Audit("RISK_PERIOD_RESET account=" + profile.AccountID + " periodStart=" + periodStart.ToString("o", CultureInfo.InvariantCulture));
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

    /// <summary>A reload keeps the risk state of accounts that are still configured and drops the others.</summary>
    private void ReconcileRiskLocksAfterConfigLoad(List<FollowerAccountProfile> profiles)
    {
        var configured = new HashSet<string>(profiles.Select(p => p.AccountID), StringComparer.OrdinalIgnoreCase);
        foreach (string accountId in RiskStates.Keys.ToArray())
        {
            if (!configured.Contains(accountId) && RiskStates.TryRemove(accountId, out _))
            {
                Audit("RISK_STATE_DROPPED account=" + accountId + " reason=not_configured");
            }
        }
    }
}
