/*
 * Defines the data holders the follower trade receiver uses, plus the routine that checks whether
 * a native OCO bracket's stop and target legs received local order ids.
 * ResolveBracketOcoMappingAsync polls OrderIdMap for both leg keys. If the keys never map, it
 * counts live orders in the group and reads the follower's net position. It replaces the bracket
 * only when no group orders remain yet a position is still open: it cancels the group, rebuilds
 * both legs under a new group id and arms a local OCO watchdog. The two static dictionaries are
 * shared by every receiver instance.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using TradingPlatform.BusinessLayer;
using TradeBridge.Shared;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// Being static, this cache is shared by all instances of the strategy. Keys compare
    /// case-insensitively, so names that differ only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Func<object, double>> MetricCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set: the byte value carries nothing. Unlike MetricCache, keys compare
    /// ordinally, so letter case matters.
    /// </summary>
    private static readonly ConcurrentDictionary<string, byte> ambiguousMetricTextLogged = new(StringComparer.Ordinal);

    /// <summary>
    /// Expects a complete bracket, because both legs are dereferenced without null checks. The
    /// method returns after whichever outcome it reaches first: mapping resolved, native orders
    /// still visible, position already flat, fallback rejected, or fallback armed.
    /// </summary>
    private async Task ResolveBracketOcoMappingAsync(
        PendingBracket pending,
        string groupId,
        string accountId,
        string symbolName,
        Account account,
        Symbol symbol,
        FollowerAccountProfile profile)
    {
        // Polls up to 20 times at 250 ms each, so the timeout path runs after about 5 seconds.
        for (int attempt = 0; attempt < 20; attempt++)
        {
            await Task.Delay(250);
            // The cheap map lookup runs first, and ResolveAndStoreFollowerOrderId is called only
            // when the key is not yet present. A leg mapped on an earlier pass is found again
            // through ContainsKey.
            bool stopMapped = OrderIdMap.ContainsKey(pending.StopLeg!.MapKey)
                              || ResolveAndStoreFollowerOrderId(pending.StopLeg!.MapKey, groupId, 100, false);
            bool targetMapped = OrderIdMap.ContainsKey(pending.TargetLeg!.MapKey)
                                || ResolveAndStoreFollowerOrderId(pending.TargetLeg!.MapKey, groupId, 100, false);
            // Both legs must be mapped. The reported attempt is 1-based, so success on the first
            // 250 ms pass logs attempt=1.
            if (stopMapped && targetMapped)
            {
                Audit("BRACKET_OCO_MAP_RESOLVED account=" + accountId
                      + " parent=" + pending.ParentLeaderOrderId
                      + " symbol=" + symbolName
                      + " attempt=" + (attempt + 1).ToString(CultureInfo.InvariantCulture));
                return;
            }
        }

        // Counts every order in the platform's order list whose GroupId equals the bracket group
        // exactly (ordinal comparison), regardless of account.
        int openGroupOrders = Core.Instance.Orders.Count(o => string.Equals(o.GroupId, groupId, StringComparison.Ordinal));
        Audit("BRACKET_OCO_MAP_TIMEOUT account=" + accountId
              + " parent=" + pending.ParentLeaderOrderId
              + " symbol=" + symbolName
              + " group=" + groupId
              + " openGroupOrders=" + openGroupOrders.ToString(CultureInfo.InvariantCulture));
        // Native bracket orders still exist, so the method only warns and does not place
        // replacements. Placing replacements here would put a second set of exit orders beside the
        // live ones.
        if (openGroupOrders > 0)
        {
            RaiseAlert(BridgeAlertSeverity.Warning, "BRACKET_OCO_MAP_TIMEOUT", accountId, symbolName,
                "Native OCO bracket is visible, but local order id mapping was not resolved yet for parent " + pending.ParentLeaderOrderId + ".", false);
            return;
        }

        // A null account or symbol is treated as a zero position. The method then ends on the
        // flat-position warning instead of building a fallback.
        double netPosition = account is not null && symbol is not null ? GetNetPosition(account, symbol) : 0d;
        // Positions within 1e-7 of zero count as flat, so floating-point residue such as
        // 0.00000005 does not trigger a fallback bracket.
        if (Math.Abs(netPosition) <= 0.0000001d)
        {
            RaiseAlert(BridgeAlertSeverity.Warning, "BRACKET_OCO_MAP_TIMEOUT", accountId, symbolName,
                "Native OCO mapping was not resolved, but follower position is already flat for parent " + pending.ParentLeaderOrderId + ".", false);
            return;
        }

        Audit("BRACKET_OCO_MAP_TIMEOUT_FALLBACK account=" + accountId
              + " parent=" + pending.ParentLeaderOrderId
              + " symbol=" + symbolName
              + " net=" + netPosition.ToString("0.########", CultureInfo.InvariantCulture));
        // The group is cancelled before the rebuild so that any half-placed native leg does not
        // remain beside the fallback pair.
        CancelPossiblyPartialBracket(groupId, accountId, pending.ParentLeaderOrderId);

        // The rebuilt requests reuse the same map keys, so the old entries are cleared first.
        OrderIdMap.TryRemove(pending.StopLeg!.MapKey, out _);
        OrderIdMap.TryRemove(pending.TargetLeg!.MapKey, out _);
        // A 32-hex-digit GUID ("N" format, no hyphens) makes the group id unique even if the same
        // parent and account fall back more than once. An example shape is
        // QTB-FB-<parent>-<account>-<32 hex digits>.
        string fallbackGroupId = "QTB-FB-" + pending.ParentLeaderOrderId + "-" + accountId + "-" + Guid.NewGuid().ToString("N");
        PlaceOrderRequestParameters? stopRequest = BuildOrderRequest(pending.StopLeg!.Message, account!, symbol!, pending.StopLeg!.MapKey, fallbackGroupId);
        PlaceOrderRequestParameters? targetRequest = BuildOrderRequest(pending.TargetLeg!.Message, account!, symbol!, pending.TargetLeg!.MapKey, fallbackGroupId);
        // Both requests are built before either is placed. If one cannot be built, neither leg is
        // submitted, and a critical alert is raised with its final flag set to true.
        if (stopRequest is null || targetRequest is null)
        {
            Audit("BRACKET_OCO_MAP_TIMEOUT_FALLBACK_REJECT account=" + accountId
                  + " parent=" + pending.ParentLeaderOrderId
                  + " symbol=" + symbolName);
            RaiseAlert(BridgeAlertSeverity.Critical, "BRACKET_FALLBACK_REJECT", accountId, symbolName,
                "Native OCO mapping failed and fallback bracket could not be built for parent " + pending.ParentLeaderOrderId + ".", true);
            return;
        }

        // The stop leg is placed before the target. The watchdog group is registered only after
        // both placements have been issued.
        PlaceBracketFallbackOrder(pending.StopLeg!, profile, stopRequest);
        PlaceBracketFallbackOrder(pending.TargetLeg!, profile, targetRequest);
        RegisterFallbackOcoGroup(pending, accountId, symbolName);
        RaiseAlert(BridgeAlertSeverity.Warning, "BRACKET_OCO_FALLBACK", accountId, symbolName,
            "Native OCO mapping failed; local fallback OCO watchdog was armed for parent " + pending.ParentLeaderOrderId + ".", false);
    }

    /// <summary>
    /// Bundles a pending bracket with the follower context it needs once the entry side is known.
    /// LegSymbol is copied from the bracket at construction time. A null parent follower order key
    /// is stored as an empty string. WaitExtendedLogged is the only property that can change after
    /// construction.
    /// </summary>
    private sealed class PendingBracketExecution
    {
        public PendingBracketExecution(
            PendingBracket pending,
            FollowerAccountProfile profile,
            Account account,
            Symbol symbol,
            string entryDirection,
            long createdTicks,
            string? parentFollowerOrderKey = null)
        {
            Pending = pending;
            Profile = profile;
            Account = account;
            Symbol = symbol;
            EntryDirection = entryDirection;
            CreatedTicks = createdTicks;
            LegSymbol = pending.LegSymbol;
            ParentFollowerOrderKey = parentFollowerOrderKey ?? string.Empty;
        }

        public PendingBracket Pending { get; }
        public FollowerAccountProfile Profile { get; }
        public Account Account { get; }
        public Symbol Symbol { get; }
        public string EntryDirection { get; }
        public long CreatedTicks { get; }
        public string LegSymbol { get; }
        public bool WaitExtendedLogged { get; set; }
        public string ParentFollowerOrderKey { get; }
    }

    /// <summary>
    /// Collects the stop and target legs for one parent leader order on one follower account. Each
    /// leg is assigned separately, and IsComplete turns true only after both are set.
    /// </summary>
    private sealed class PendingBracket
    {
        public PendingBracket(string parentLeaderOrderId, string accountId, string legSymbol)
        {
            ParentLeaderOrderId = parentLeaderOrderId;
            AccountId = accountId;
            LegSymbol = legSymbol;
        }

        public string ParentLeaderOrderId { get; }
        public string AccountId { get; }
        public string LegSymbol { get; }
        /// <summary>
        /// The timestamp is taken once, when the instance is created, and has no setter.
        /// </summary>
        public DateTime CreatedUtc { get; } = DateTime.UtcNow;
        public ScaledTradeLeg? StopLeg { get; set; }
        public ScaledTradeLeg? TargetLeg { get; set; }
        public bool IsComplete => StopLeg is not null && TargetLeg is not null;
        public bool Promoted { get; set; }
        public bool Taken { get; set; }
        // The leg that stands for the pair in logs and ownership checks, and the map keys of its
        // two legs (empty while a leg is missing).
        public ScaledTradeLeg? Leg => StopLeg ?? TargetLeg;
        public string StopMapKey => StopLeg?.MapKey ?? string.Empty;
        public string TakeMapKey => TargetLeg?.MapKey ?? string.Empty;
    }

    /// <summary>
    /// Pairs a trade message with the key it is stored under in OrderIdMap and the symbol it
    /// trades. All three values are fixed at construction.
    /// </summary>
    private sealed class ScaledTradeLeg
    {
        public ScaledTradeLeg(TradeMessage message, string mapKey, string legSymbol)
        {
            Message = message;
            MapKey = mapKey;
            LegSymbol = legSymbol;
        }

        public TradeMessage Message { get; }
        public string MapKey { get; }
        public string LegSymbol { get; }
    }

    /// <summary>
    /// An immutable bundle of a leg with the profile, account and symbol it is submitted against.
    /// </summary>
    private sealed class QuantowerSubmitPlan
    {
        public QuantowerSubmitPlan(ScaledTradeLeg leg, FollowerAccountProfile profile, Account account, Symbol symbol)
        {
            Leg = leg;
            Profile = profile;
            Account = account;
            Symbol = symbol;
        }

        public ScaledTradeLeg Leg { get; }
        public FollowerAccountProfile Profile { get; }
        public Account Account { get; }
        public Symbol Symbol { get; }
    }

    /// <summary>
    /// Null arguments become empty strings. Key is computed once, in the constructor, from account,
    /// parent, stop id and target id joined by '|'. For example, A1, P7, S1 and T1 give
    /// "A1|P7|S1|T1". Changing StopOrderId or TargetOrderId later through their setters does not
    /// update Key.
    /// </summary>
    private sealed class FallbackOcoGroup
    {
        public FallbackOcoGroup(
            string parentLeaderOrderId,
            string accountId,
            string instrument,
            string stopMapKey,
            string targetMapKey,
            string stopOrderId,
            string targetOrderId)
        {
            ParentLeaderOrderID = parentLeaderOrderId ?? string.Empty;
            AccountID = accountId ?? string.Empty;
            Instrument = instrument ?? string.Empty;
            StopMapKey = stopMapKey ?? string.Empty;
            TargetMapKey = targetMapKey ?? string.Empty;
            StopOrderId = stopOrderId ?? string.Empty;
            TargetOrderId = targetOrderId ?? string.Empty;
            Key = AccountID + "|" + ParentLeaderOrderID + "|" + StopOrderId + "|" + TargetOrderId;
        }

        public string Key { get; }
        public string ParentLeaderOrderID { get; }
        public string AccountID { get; }
        public string Instrument { get; }
        public string StopMapKey { get; set; }
        public string TargetMapKey { get; set; }
        public string StopOrderId { get; set; }
        public string TargetOrderId { get; set; }
        /// <summary>
        /// Starts at zero and has no upper bound enforced by this class.
        /// </summary>
        public int SurvivorCancelAttempts { get; set; }
    }

    /// <summary>
    /// Holds the last expected shape of a follower order. Null strings are stored as empty.
    /// UpdatedUtcTicks is stamped at construction and has no setter, so a fresh timestamp requires
    /// a new instance. LastMismatchAlertTicks starts at zero.
    /// </summary>
    private sealed class ExpectedOrderState
    {
        public ExpectedOrderState(
            string mapKey,
            string accountId,
            string instrument,
            double quantity,
            double price,
            double triggerPrice,
            double tickSize,
            string side,
            string orderType)
        {
            MapKey = mapKey ?? string.Empty;
            AccountID = accountId ?? string.Empty;
            Instrument = instrument ?? string.Empty;
            Quantity = quantity;
            Price = price;
            TriggerPrice = triggerPrice;
            TickSize = tickSize;
            Side = side ?? string.Empty;
            OrderType = orderType ?? string.Empty;
        }

        public string MapKey { get; }
        public string AccountID { get; }
        public string Instrument { get; }
        public double Quantity { get; }
        public double Price { get; }
        public double TriggerPrice { get; }
        public double TickSize { get; }
        public string Side { get; }
        public string OrderType { get; }
        public long UpdatedUtcTicks { get; } = DateTime.UtcNow.Ticks;
        public long LastMismatchAlertTicks { get; set; }
    }

    /// <summary>
    /// A null instrument is stored as empty. The signed quantity and the cancel-pending deadline
    /// stay mutable, and the deadline starts at zero ticks.
    /// </summary>
    private sealed class QuantowerLeaderEntryCoverage
    {
        public QuantowerLeaderEntryCoverage(string instrument, double remainingSignedQuantity)
        {
            Instrument = instrument ?? string.Empty;
            RemainingSignedQuantity = remainingSignedQuantity;
        }

        public string Instrument { get; }
        public double RemainingSignedQuantity { get; set; }
        public long CancelPendingUntilUtcTicks { get; set; }
    }

    /// <summary>
    /// Side defaults to "BUY", and the string fields default to empty rather than null.
    /// </summary>
    private sealed class QuantowerLeaderOrderSnapshot
    {
        public string OrderID { get; set; } = string.Empty;
        public string Side { get; set; } = "BUY";
        public double Quantity { get; set; }
        public TargetOrderType OrderType { get; set; }
        public double LimitPrice { get; set; }
        public double StopPrice { get; set; }
        public string ParentLeaderOrderID { get; set; } = string.Empty;

        /// <summary>
        /// Reads platform order properties by name. For each numeric field, the first property is
        /// used when it is positive, and the second one otherwise. For example, TotalQuantity 0
        /// with Quantity 2 yields a quantity of 2.
        /// </summary>
        public static QuantowerLeaderOrderSnapshot FromOrder(object order)
        {
            string typeId = ReadProperty<string>(order, "OrderTypeId") ?? string.Empty;
            string typeText = (ReadProperty<object>(order, "OrderType") ?? string.Empty).ToString() ?? string.Empty;
            // The type id and type text are joined by a space and lowercased before
            // classification. For example, "Stop" and "StopMarket" become "stop stopmarket".
            TargetOrderType orderType = LeaderOrderTypeClassifier.FromTypeText((typeId + " " + typeText).ToLowerInvariant());
            // Only a case-insensitive "Sell" maps to SELL. Any other side text, including empty
            // text, becomes BUY.
            string side = GetSideText(order);
            return new QuantowerLeaderOrderSnapshot
            {
                OrderID = GetId(order),
                Side = side.Equals("Sell", StringComparison.OrdinalIgnoreCase) ? "SELL" : "BUY",
                Quantity = SafeNumber(ReadProperty<double>(order, "TotalQuantity")) > 0d
                    ? SafeNumber(ReadProperty<double>(order, "TotalQuantity"))
                    : SafeNumber(ReadProperty<double>(order, "Quantity")),
                OrderType = orderType,
                LimitPrice = SafeNumber(ReadProperty<double>(order, "Price")) > 0d
                    ? SafeNumber(ReadProperty<double>(order, "Price"))
                    : SafeNumber(ReadProperty<double>(order, "LimitPrice")),
                StopPrice = SafeNumber(ReadProperty<double>(order, "TriggerPrice")) > 0d
                    ? SafeNumber(ReadProperty<double>(order, "TriggerPrice"))
                    : SafeNumber(ReadProperty<double>(order, "StopPrice")),
                ParentLeaderOrderID = ReadProperty<string>(order, "PositionId")
                    ?? ReadProperty<string>(order, "GroupId")
                    ?? string.Empty
            };
        }

        /// <summary>
        /// OrderID is not compared, so two orders with different ids but matching fields count as
        /// equivalent. Numbers match when they differ by less than 1e-7, and the parent id must
        /// match exactly (ordinal comparison).
        /// </summary>
        public bool IsEquivalentTo(QuantowerLeaderOrderSnapshot? other)
        {
            if (other is null)
            {
                return false;
            }

            return Side.Equals(other.Side, StringComparison.OrdinalIgnoreCase)
                   && Math.Abs(Quantity - other.Quantity) < 0.0000001d
                   && OrderType == other.OrderType
                   && Math.Abs(LimitPrice - other.LimitPrice) < 0.0000001d
                   && Math.Abs(StopPrice - other.StopPrice) < 0.0000001d
                   && ParentLeaderOrderID.Equals(other.ParentLeaderOrderID, StringComparison.Ordinal);
        }
    }

    private sealed class PositionTarget
    {
        public PositionTarget(string symbol, double quantity)
        {
            Symbol = symbol;
            Quantity = quantity;
        }

        public string Symbol { get; }
        public double Quantity { get; }
    }

    private sealed class FollowerPositionJournalState
    {
        public FollowerPositionJournalState(string side, double quantity, double entryPrice, long entryTimestampUtcTicks)
        {
            Side = side ?? string.Empty;
            Quantity = quantity;
            EntryPrice = entryPrice;
            EntryTimestampUtcTicks = entryTimestampUtcTicks;
        }

        public string Side { get; }
        public double Quantity { get; }
        public double EntryPrice { get; }
        public long EntryTimestampUtcTicks { get; }
    }

    /// <summary>
    /// MicroPerMini is stored exactly as given, with no check for zero or negative values.
    /// </summary>
    private sealed class ContractFamily
    {
        public ContractFamily(string miniSymbol, string microSymbol, double microPerMini)
        {
            MiniSymbol = miniSymbol;
            MicroSymbol = microSymbol;
            MicroPerMini = microPerMini;
        }

        public string MiniSymbol { get; }
        public string MicroSymbol { get; }
        public double MicroPerMini { get; }
    }

    /// <summary>
    /// Holds the pieces of a contract name. No validation happens here.
    /// </summary>
    private sealed class ContractParts
    {
        public ContractParts(string root, string monthCode, string year2, string year1)
        {
            Root = root;
            MonthCode = monthCode;
            Year2 = year2;
            Year1 = year1;
        }

        public string Root { get; }
        public string MonthCode { get; }
        public string Year2 { get; }
        public string Year1 { get; }
    }

    /// <summary>
    /// None of the properties synchronize themselves. Sync is a per-instance object available for
    /// locking. RiskStatus starts as "Safe", and the counters and tick stamps start at zero.
    /// </summary>
    private sealed class AccountRiskState
    {
        public object Sync { get; } = new();
        public DateTime TradingDay { get; set; }
        public DateTime RiskPeriodStart { get; set; }
        public double BaselineBalance { get; set; }
        public double HighWatermark { get; set; }
        public double TrailingDrawdownFloor { get; set; }
        public double DistanceToRiskLimit { get; set; }
        public bool Disabled { get; set; }
        public bool IsManuallyUnlocked { get; set; }
        public string DisableReason { get; set; } = string.Empty;
        public string RiskStatus { get; set; } = "Safe";
        public string RiskReason { get; set; } = string.Empty;
        public int DailyTradesCount { get; set; }
        public bool WasNewsDisabled { get; set; }
        public long LastSkipRelockAuditTicks { get; set; }
        public int InvalidNetLiquidationReads { get; set; }
        public long LastInvalidNetLiquidationAuditTicks { get; set; }
    }
}
