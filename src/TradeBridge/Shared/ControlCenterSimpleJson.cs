/*
 * Converts control-center messages to and from JSON text by hand, with no serializer library.
 * Heartbeats and commands are read field by field through TradeMessageJson lookups keyed by each
 * property's nameof name. Heartbeats, runtime status snapshots, command acknowledgement snapshots
 * and alert snapshots are written by appending to a StringBuilder. Every writer builds its objects
 * from the private Append overloads, which emit one "name":value pair and return the builder so
 * the caller can chain the separating comma. Nested accounts, positions, orders, acknowledgements
 * and alerts each have their own helper built the same way, and some fields are turned into text
 * with ToString first so they appear as quoted strings.
 */
using System.Globalization;
using System.Text;

namespace TradeBridge.Shared;

public static class ControlCenterSimpleJson
{
    /// <summary>
    /// Blank or whitespace-only input yields null instead of an object; the null! makes the
    /// compiler accept that for the non-nullable return type, so callers still need a null check.
    /// Keys come from nameof, so renaming a heartbeat property also changes the key that is read.
    /// </summary>
    public static ControlCenterHeartbeat DeserializeHeartbeat(string json) =>
        string.IsNullOrWhiteSpace(json) ? null! : new()
        {
            IsActive = TradeMessageJson.GetBool(json, nameof(ControlCenterHeartbeat.IsActive)),
            TimestampUtcTicks = TradeMessageJson.GetLong(json, nameof(ControlCenterHeartbeat.TimestampUtcTicks))
        };

    /// <summary>
    /// A null heartbeat is written as the empty object {}. Otherwise the output has exactly two
    /// keys in fixed order; for example, IsActive true and TimestampUtcTicks 5 give
    /// {"IsActive":true,"TimestampUtcTicks":5}.
    /// </summary>
    public static string SerializeHeartbeat(ControlCenterHeartbeat? heartbeat)
    {
        if (heartbeat == null)
        {
            return "{}";
        }

        var sb = new StringBuilder(128);

        sb.Append('{');
        Append(sb, nameof(ControlCenterHeartbeat.IsActive), heartbeat.IsActive).Append(',');
        Append(sb, nameof(ControlCenterHeartbeat.TimestampUtcTicks), heartbeat.TimestampUtcTicks);
        sb.Append('}');

        return sb.ToString();
    }

    /// <summary>
    /// Unlike DeserializeHeartbeat, there is no blank-input check here, and every field is looked
    /// up in whatever text arrives. Keys are the ControlCommand property names via nameof, so a
    /// sender must use those same names.
    /// </summary>
    public static ControlCommand DeserializeCommand(string json) => new()
    {
        CommandId = TradeMessageJson.GetString(json, nameof(ControlCommand.CommandId)),
        CreatedUtcTicks = TradeMessageJson.GetLong(json, nameof(ControlCommand.CreatedUtcTicks)),
        Platform = TradeMessageJson.ParseEnum(TradeMessageJson.GetString(json, nameof(ControlCommand.Platform)), ControlPlatform.All),
        Action = TradeMessageJson.ParseEnum(TradeMessageJson.GetString(json, nameof(ControlCommand.Action)), ControlCommandAction.ReloadConfig),
        AccountID = TradeMessageJson.GetString(json, nameof(ControlCommand.AccountID)),
        Reason = TradeMessageJson.GetString(json, nameof(ControlCommand.Reason))
    };

    /// <summary>
    /// The snapshot and its Accounts list are used without a null check, whereas RecentEvents may
    /// be null and then serializes as an empty array. The 8192-character capacity only sizes the
    /// builder up front; longer output still grows it.
    /// </summary>
    public static string SerializeStatus(RuntimeStatusSnapshot snapshot)
    {
        var sb = new StringBuilder(8192);
        sb.Append('{');
        Append(sb, nameof(RuntimeStatusSnapshot.Runtime), snapshot.Runtime).Append(',');
        Append(sb, nameof(RuntimeStatusSnapshot.TimestampUtcTicks), snapshot.TimestampUtcTicks).Append(',');
        Append(sb, nameof(RuntimeStatusSnapshot.IsRunning), snapshot.IsRunning).Append(',');
        Append(sb, nameof(RuntimeStatusSnapshot.LeaderPlatform), snapshot.LeaderPlatform.ToString()).Append(',');
        Append(sb, nameof(RuntimeStatusSnapshot.LeaderAccount), snapshot.LeaderAccount).Append(',');
        // The last scalar field above ends with a comma because the Accounts array follows
        // directly as the next key.
        sb.Append("\"Accounts\":[");

        // A comma goes before every element except the first, so N accounts give N-1 separators
        // and an empty list gives []. The other arrays in this class use the same pattern.
        for (var i = 0; i < snapshot.Accounts.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AppendAccount(sb, snapshot.Accounts[i]);
        }

        // Closes Accounts and opens RecentEvents in one append; the RecentEvents key is written
        // even when the list is null, so it is present in every status document.
        sb.Append("],\"RecentEvents\":[");
        if (snapshot.RecentEvents != null)
        {
            for (var i = 0; i < snapshot.RecentEvents.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                // Events are bare JSON strings, not objects; a null entry becomes "" so the array
                // still keeps one slot per event.
                sb.Append('"').Append(TradeMessageJson.Escape(snapshot.RecentEvents[i] ?? string.Empty)).Append('"');
            }
        }
        sb.Append("]}");

        return sb.ToString();
    }

    /// <summary>
    /// Same shape as the other snapshot writers: {} for null, otherwise a timestamp followed by an
    /// Acknowledgements array. The Acknowledgements list itself is not null-checked.
    /// </summary>
    public static string SerializeCommandAckSnapshot(ControlCommandAckSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return "{}";
        }

        var sb = new StringBuilder(2048);
        sb.Append('{');
        Append(sb, nameof(ControlCommandAckSnapshot.TimestampUtcTicks), snapshot.TimestampUtcTicks).Append(',');
        sb.Append("\"Acknowledgements\":[");

        for (var i = 0; i < snapshot.Acknowledgements.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AppendCommandAck(sb, snapshot.Acknowledgements[i]);
        }

        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Mirrors SerializeCommandAckSnapshot, but with an Alerts array; each alert object ends with
    /// its DisableCopy flag as a JSON boolean.
    /// </summary>
    public static string SerializeAlertSnapshot(BridgeAlertSnapshot snapshot)
    {
        if (snapshot == null)
        {
            return "{}";
        }

        var sb = new StringBuilder(4096);
        sb.Append('{');
        Append(sb, nameof(BridgeAlertSnapshot.TimestampUtcTicks), snapshot.TimestampUtcTicks).Append(',');
        sb.Append("\"Alerts\":[");

        for (var i = 0; i < snapshot.Alerts.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AppendAlert(sb, snapshot.Alerts[i]);
        }

        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// Nine keys in fixed order. Severity goes through ToString, so it arrives as a quoted name
    /// rather than a number.
    /// </summary>
    private static void AppendAlert(StringBuilder sb, BridgeAlert alert)
    {
        sb.Append('{');
        Append(sb, nameof(BridgeAlert.AlertId), alert.AlertId).Append(',');
        Append(sb, nameof(BridgeAlert.TimestampUtcTicks), alert.TimestampUtcTicks).Append(',');
        Append(sb, nameof(BridgeAlert.Severity), alert.Severity.ToString()).Append(',');
        Append(sb, nameof(BridgeAlert.Source), alert.Source).Append(',');
        Append(sb, nameof(BridgeAlert.AccountID), alert.AccountID).Append(',');
        Append(sb, nameof(BridgeAlert.Instrument), alert.Instrument).Append(',');
        Append(sb, nameof(BridgeAlert.Code), alert.Code).Append(',');
        Append(sb, nameof(BridgeAlert.Message), alert.Message).Append(',');
        Append(sb, nameof(BridgeAlert.DisableCopy), alert.DisableCopy);
        sb.Append('}');
    }

    /// <summary>
    /// Platform, Action and Status are turned into text with ToString, so they appear as quoted
    /// names.
    /// </summary>
    private static void AppendCommandAck(StringBuilder sb, ControlCommandAck ack)
    {
        sb.Append('{');
        Append(sb, nameof(ControlCommandAck.CommandId), ack.CommandId).Append(',');
        Append(sb, nameof(ControlCommandAck.CreatedUtcTicks), ack.CreatedUtcTicks).Append(',');
        Append(sb, nameof(ControlCommandAck.AcknowledgedUtcTicks), ack.AcknowledgedUtcTicks).Append(',');
        Append(sb, nameof(ControlCommandAck.Platform), ack.Platform.ToString()).Append(',');
        Append(sb, nameof(ControlCommandAck.Action), ack.Action.ToString()).Append(',');
        Append(sb, nameof(ControlCommandAck.AccountID), ack.AccountID).Append(',');
        Append(sb, nameof(ControlCommandAck.Status), ack.Status.ToString()).Append(',');
        Append(sb, nameof(ControlCommandAck.Message), ack.Message);
        sb.Append('}');
    }

    /// <summary>
    /// Which Append overload each field uses depends on the field's declared type. Changing a
    /// property's type in AccountRuntimeStatus can therefore change whether it appears quoted, as a
    /// number or as true/false. The object ends with Positions and Orders arrays, and neither is
    /// null-checked.
    /// </summary>
    private static void AppendAccount(StringBuilder sb, AccountRuntimeStatus account)
    {
        sb.Append('{');
        Append(sb, nameof(AccountRuntimeStatus.Platform), account.Platform).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.AccountID), account.AccountID).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DisplayName), account.DisplayName).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.IsConfiguredFollower), account.IsConfiguredFollower).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.IsCopyEnabled), account.IsCopyEnabled).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.IsDisabled), account.IsDisabled).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DisableReason), account.DisableReason).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.Balance), account.Balance).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.CashValue), account.CashValue).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.NetLiquidation), account.NetLiquidation).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.BuyingPower), account.BuyingPower).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DailyPnl), account.DailyPnl).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DailyProfitTarget), account.DailyProfitTarget).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DailyMaxLoss), account.DailyMaxLoss).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.RiskStatus), account.RiskStatus).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.RiskReason), account.RiskReason).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.TrailingDrawdownLimit), account.TrailingDrawdownLimit).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.AccountBalanceFloor), account.AccountBalanceFloor).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.TrailingDrawdownFloor), account.TrailingDrawdownFloor).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.StopDrawdownBalance), account.StopDrawdownBalance).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.IntradayStopDrawdownBalance), account.IntradayStopDrawdownBalance).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DistanceToRiskLimit), account.DistanceToRiskLimit).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.DailyLossResetTime), account.DailyLossResetTime).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.RiskWarningBuffer), account.RiskWarningBuffer).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.ContractLimit), account.ContractLimit).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.ContractWarningBuffer), account.ContractWarningBuffer).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.CurrentMiniContracts), account.CurrentMiniContracts).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.MaxOpenPositions), account.MaxOpenPositions).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.MaxOpenContracts), account.MaxOpenContracts).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.AutoDisableNearLimit), account.AutoDisableNearLimit).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.NearLimitAction), account.NearLimitAction).Append(',');
        Append(sb, nameof(AccountRuntimeStatus.HardLimitAction), account.HardLimitAction).Append(',');
        // The comma written after HardLimitAction separates it from this Positions key.
        sb.Append("\"Positions\":[");

        for (var i = 0; i < account.Positions.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AppendPosition(sb, account.Positions[i]);
        }

        // Closes Positions and opens Orders together, keeping exactly one comma between the two
        // arrays.
        sb.Append("],\"Orders\":[");
        for (var i = 0; i < account.Orders.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(',');
            }

            AppendOrder(sb, account.Orders[i]);
        }

        sb.Append("]}");
    }

    /// <summary>
    /// Five keys; the last is written without a trailing comma so the object closes as valid JSON.
    /// </summary>
    private static void AppendPosition(StringBuilder sb, PositionRuntimeStatus position)
    {
        sb.Append('{');
        Append(sb, nameof(PositionRuntimeStatus.Instrument), position.Instrument).Append(',');
        Append(sb, nameof(PositionRuntimeStatus.Side), position.Side).Append(',');
        Append(sb, nameof(PositionRuntimeStatus.Quantity), position.Quantity).Append(',');
        Append(sb, nameof(PositionRuntimeStatus.AveragePrice), position.AveragePrice).Append(',');
        Append(sb, nameof(PositionRuntimeStatus.UnrealizedPnl), position.UnrealizedPnl);
        sb.Append('}');
    }

    private static void AppendOrder(StringBuilder sb, OrderRuntimeStatus order)
    {
        sb.Append('{');
        Append(sb, nameof(OrderRuntimeStatus.OrderID), order.OrderID).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.Instrument), order.Instrument).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.Side), order.Side).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.Quantity), order.Quantity).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.OrderType), order.OrderType).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.State), order.State).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.LimitPrice), order.LimitPrice).Append(',');
        Append(sb, nameof(OrderRuntimeStatus.StopPrice), order.StopPrice);
        sb.Append('}');
    }

    /// <summary>
    /// Writes "name":"value" with the value escaped by TradeMessageJson.Escape; null becomes "", so
    /// a string field never produces a JSON null. The name is appended unescaped, and every caller
    /// passes a nameof result.
    /// </summary>
    private static StringBuilder Append(StringBuilder sb, string name, string? value) =>
        sb.Append('"').Append(name).Append("\":\"").Append(TradeMessageJson.Escape(value ?? string.Empty)).Append('"');

    /// <summary>
    /// Lowercase literals are needed because bool.ToString gives "True"/"False", which JSON does
    /// not accept.
    /// </summary>
    private static StringBuilder Append(StringBuilder sb, string name, bool value) =>
        sb.Append('"').Append(name).Append("\":").Append(value ? "true" : "false");

    /// <summary>
    /// Round-trip "R" formatting with the invariant culture keeps '.' as the decimal separator and
    /// enough digits to read back the same double. For example, 0.1 prints as 0.1, and under a
    /// comma-decimal culture 1.5 still prints 1.5, not 1,5.
    /// </summary>
    private static StringBuilder Append(StringBuilder sb, string name, double value)
    {
        // JSON has no NaN or Infinity literals, so the value is passed through
        // JsonNumberSafety.Finite before it is formatted.
        value = JsonNumberSafety.Finite(value);
        return sb.Append('"').Append(name).Append("\":").Append(value.ToString("R", CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The invariant culture keeps the digits free of culture-specific signs or separators, so tick
    /// counts come out as plain integers.
    /// </summary>
    private static StringBuilder Append(StringBuilder sb, string name, long value) =>
        sb.Append('"').Append(name).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
}
