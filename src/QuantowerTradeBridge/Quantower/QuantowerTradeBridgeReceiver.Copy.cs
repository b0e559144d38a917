using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Map keys are MapKey(leader order, account) plus "|" and the leg symbol, so the keys of one
    /// leader order on one account are the exact key and those that extend it with "|".
    /// </summary>
    private List<string> ResolveMappedOrderKeys(string leaderOrderId, string accountId)
    {
        string prefix = MapKey(leaderOrderId, accountId);
        return OrderIdMap.Keys
            .Where(key => key.Equals(prefix, StringComparison.Ordinal) || key.StartsWith(prefix + "|", StringComparison.Ordinal))
            .ToList();
    }

    private IEnumerable<Order> ResolveMappedOrders(string leaderOrderId, string accountId)
    {
        return ResolveMappedOrderKeys(leaderOrderId, accountId)
            .Select(ResolveMappedOrder)
            .Where(order => order != null)
            .ToList();
    }

    /// <summary>The platform order whose id is stored under the map key, or null once it has left the order list.</summary>
    private Order? ResolveMappedOrder(string mapKey)
    {
        return OrderIdMap.TryGetValue(mapKey, out string orderId) ? FindOrderById(orderId) : null;
    }

    private void ModifyForAllFollowers(TradeMessage message)
    {
        throw new NotImplementedException("issue 3");
    }

    private void CancelForAllFollowers(TradeMessage message)
    {
        throw new NotImplementedException("issue 3");
    }

    private void RegisterNativeOcoMap(PendingBracket pending, string accountId, string symbol, string groupId, string stopId, string takeId)
    {
        throw new NotImplementedException("issue 3");
    }

    private bool IsNativeOcoOwnershipReleased(string mapKey)
    {
        throw new NotImplementedException("issue 3");
    }

    /// <summary>
    /// While an emergency flatten runs, and for a quiet period after it, reconciliation and
    /// placement retries stand aside so they cannot re-open what the flatten closes.
    /// </summary>
    private bool IsReconciliationSuppressed()
    {
        return DateTime.UtcNow.Ticks < Interlocked.Read(ref suppressReconciliationUntilTicks);
    }

    private void SuppressReconciliation()
    {
        Interlocked.Exchange(ref suppressReconciliationUntilTicks, DateTime.UtcNow.AddMilliseconds(ReconcileGraceMs + ReconcileQuietMs).Ticks);
    }

    /// <summary>
    /// Cancels every follower's working orders and closes every follower position. Only one flatten
    /// runs at a time; a second request while one is in flight is audited and dropped.
    /// </summary>
    private void EmergencyFlatten(string reason)
    {
        if (Interlocked.CompareExchange(ref emergencyFlattenInFlight, 1, 0) != 0)
        {
            Audit("EMERGENCY_FLATTEN_SKIPPED reason=" + reason + " already_in_flight");
            return;
        }

        try
        {
            SuppressReconciliation();
            Audit("EMERGENCY_FLATTEN_START reason=" + reason);
            DetachQuantowerLeaderInstruments(reason);
            // Staged and queued brackets go first, so none of them is placed onto a position that
            // is being closed.
            RemovePendingBracketsForAccount(null, "emergency_flatten");
            CancelAllFollowerOrders(reason);
            foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
            {
                Account? account = IsQuantowerLeaderProfile(profile) ? null : ResolveAccount(profile.AccountID);
                if (account != null)
                {
                    CloseAccountPositions(account, profile.AccountID, reason);
                    VerifyAccountFlat(account, profile.AccountID, reason);
                }
            }
            // The quiet period restarts once the closing orders are out.
            SuppressReconciliation();
            Audit("EMERGENCY_FLATTEN_DONE reason=" + reason);
            RaiseAlert(BridgeAlertSeverity.Critical, "EMERGENCY_FLATTEN", string.Empty, string.Empty, "All follower accounts were flattened: " + reason, false);
        }
        finally
        {
            Interlocked.Exchange(ref emergencyFlattenInFlight, 0);
        }
    }

    /// <summary>Cancels the working orders of every follower account; one pass at a time.</summary>
    private void CancelAllFollowerOrders(string reason)
    {
        if (Interlocked.CompareExchange(ref cancelAllInFlight, 1, 0) != 0)
        {
            Audit("CANCEL_ALL_SKIPPED reason=" + reason + " already_in_flight");
            return;
        }

        try
        {
            foreach (FollowerAccountProfile profile in GetProfilesSnapshot())
            {
                Account? account = IsQuantowerLeaderProfile(profile) ? null : ResolveAccount(profile.AccountID);
                if (account != null)
                {
                    CancelAccountOrders(account, profile.AccountID, reason);
                }
            }
        }
        finally
        {
            Interlocked.Exchange(ref cancelAllInFlight, 0);
        }
    }

    /// <summary>Cancels each working order of the account; each cancel gets its own try.</summary>
    private int CancelAccountOrders(Account account, string accountId, string reason)
    {
        int cancelled = 0;
        foreach (Order order in Core.Instance.Orders.ToArray())
        {
            if (!SameAccount(GetAccount(order), account) || !IsWorkingOrder(order))
            {
                continue;
            }

            try
            {
                TradingOperationResult result = Core.Instance.CancelOrder(order);
                Audit("CANCEL_ORDER account=" + accountId + " order=" + GetId(order) + " reason=" + reason + " result=" + ResultText(result));
                if (IsSuccess(result))
                {
                    cancelled++;
                }
            }
            catch (Exception ex)
            {
                Audit("CANCEL_ORDER_ERROR account=" + accountId + " order=" + GetId(order) + " error=" + ex.Message);
            }
        }

        return cancelled;
    }

    /// <summary>Closes each open position of the account at market; a failed close is alerted.</summary>
    private void CloseAccountPositions(Account account, string accountId, string reason)
    {
        foreach (Position position in GetOpenPositions(account))
        {
            string symbolName = SafeSymbolName(GetSymbol(position));
            try
            {
                TradingOperationResult result = Core.Instance.ClosePosition(position);
                Audit("CLOSE_POSITION account=" + accountId + " symbol=" + symbolName + " qty=" + SignedPositionSize(position) + " reason=" + reason + " result=" + ResultText(result));
                if (!IsSuccess(result))
                {
                    RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_CLOSE_FAILED", accountId, symbolName, "Could not close the position: " + ResultText(result) + ". Close it manually.", false);
                }
            }
            catch (Exception ex)
            {
                Audit("CLOSE_POSITION_ERROR account=" + accountId + " symbol=" + symbolName + " error=" + ex.Message);
                RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_CLOSE_FAILED", accountId, symbolName, "Could not close the position: " + ex.Message + ". Close it manually.", false);
            }
        }
    }

    /// <summary>
    /// Flattens one follower account: its staged brackets dropped, working orders cancelled and
    /// positions closed, then checked.
    /// </summary>
    private void FlattenFollowerAccount(Account account, string accountId, string reason)
    {
        RemovePendingBracketsForAccount(accountId, reason);
        CancelAccountOrders(account, accountId, reason);
        CloseAccountPositions(account, accountId, reason);
        VerifyAccountFlat(account, accountId, reason);
    }

    /// <summary>
    /// A second later the account must hold no position and no working order; what is left is
    /// alerted. One check per account runs at a time.
    /// </summary>
    private void VerifyAccountFlat(Account account, string accountId, string reason)
    {
        if (!ActiveFlattenVerifications.TryAdd(accountId, 0))
        {
            return;
        }

        Task.Run(async () =>
        {
            try
            {
                await Task.Delay(1000).ConfigureAwait(false);
                int positions = GetOpenPositions(account).Count();
                int orders = Core.Instance.Orders.Count(o => SameAccount(GetAccount(o), account) && IsWorkingOrder(o));
                if (positions == 0 && orders == 0)
                {
                    Audit("FLATTEN_VERIFIED account=" + accountId + " reason=" + reason);
                    return;
                }

                Audit("FLATTEN_INCOMPLETE account=" + accountId + " positions=" + positions + " orders=" + orders + " reason=" + reason);
                RaiseAlert(BridgeAlertSeverity.Critical, "FLATTEN_INCOMPLETE", accountId, string.Empty, "After the flatten the account still has " + positions + " position(s) and " + orders + " working order(s). Check it.", false);
            }
            catch (Exception ex)
            {
                Audit("FLATTEN_VERIFY_ERROR account=" + accountId + " error=" + ex.Message);
            }
            finally
            {
                ActiveFlattenVerifications.TryRemove(accountId, out _);
            }
        });
    }

    /// <summary>Keeps the last dotted part of a platform order type and drops an "OrderType" suffix: "X.LimitOrderType" gives "Limit".</summary>
    private static string GetCleanOrderTypeName(object orderType)
    {
        string text = orderType?.ToString() ?? string.Empty;
        if (text.Contains('.'))
        {
            text = text.Split('.').Last();
        }
        return text.EndsWith("OrderType", StringComparison.OrdinalIgnoreCase) ? text.Substring(0, text.Length - "OrderType".Length) : text;
    }
}
