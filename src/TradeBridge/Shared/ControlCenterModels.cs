using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TradeBridge.Shared;

/// <summary>
/// The files the receiver shares with the Control Center. ControlCenterSimpleJson reads the
/// heartbeat and commands and writes the status by hand; Options serializes the alerts, acks and
/// risk state with enums as names.
/// </summary>
public static class ControlCenterJson
{
    /// <summary>
    /// Without AllowNamedFloatingPointLiterals, System.Text.Json throws on NaN or Infinity. With
    /// it, these values are written as the strings "NaN", "Infinity" and "-Infinity". Enums are
    /// written by name, e.g. "Critical" rather than a number.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        Converters = { new JsonStringEnumConverter() },
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals
    };
}

/// <summary>The id and time are given when the alert is made.</summary>
public sealed class BridgeAlert
{
    /// <summary>
    /// 32 hex digits with no hyphens. The initializers run on construction, and the deserializer
    /// then overwrites them with any values the JSON carries.
    /// </summary>
    public string AlertId { get; set; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Ticks are 100-nanosecond units since 0001-01-01 UTC.
    /// </summary>
    public long TimestampUtcTicks { get; set; } = DateTime.UtcNow.Ticks;
    public BridgeAlertSeverity Severity { get; set; }
    public string Source { get; set; } = string.Empty;
    public string AccountID { get; set; } = string.Empty;
    public string Instrument { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public bool DisableCopy { get; set; }
}

public sealed class BridgeAlertSnapshot
{
    public long TimestampUtcTicks { get; set; }
    public List<BridgeAlert> Alerts { get; set; } = new List<BridgeAlert>();
}

public sealed class ControlCommand
{
    public string CommandId { get; set; } = string.Empty;
    /// <summary>
    /// The tests expect a command created five minutes earlier to be acknowledged as Expired and
    /// not carried out.
    /// </summary>
    public long CreatedUtcTicks { get; set; }
    /// <summary>
    /// The tests expect a command for NT8 to be left in the Quantower folder with no ack.
    /// </summary>
    public ControlPlatform Platform { get; set; }
    public ControlCommandAction Action { get; set; }
    public string AccountID { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
}

/// <summary>
/// Repeats the command's id, created time, platform, action and account. The tests see the Status
/// values Accepted, Completed, Expired and Failed.
/// </summary>
public sealed class ControlCommandAck
{
    public string CommandId { get; set; } = string.Empty;
    public long CreatedUtcTicks { get; set; }
    public long AcknowledgedUtcTicks { get; set; }
    public ControlPlatform Platform { get; set; }
    public ControlCommandAction Action { get; set; }
    public string AccountID { get; set; } = string.Empty;
    public ControlCommandAckStatus Status { get; set; }
    public string Message { get; set; } = string.Empty;
}

public sealed class ControlCommandAckSnapshot
{
    public long TimestampUtcTicks { get; set; }
    public List<ControlCommandAck> Acknowledgements { get; set; } = new List<ControlCommandAck>();
}

/// <summary>
/// The tests expect order messages to be dropped while this is missing, inactive or a minute old.
/// </summary>
public sealed class ControlCenterHeartbeat
{
    public bool IsActive { get; set; }
    public long TimestampUtcTicks { get; set; }
}

public sealed class RuntimeStatusSnapshot
{
    public string Runtime { get; set; } = string.Empty;
    public long TimestampUtcTicks { get; set; }
    public bool IsRunning { get; set; }
    public BridgeLeaderPlatform LeaderPlatform { get; set; }
    public string LeaderAccount { get; set; } = string.Empty;
    public List<AccountRuntimeStatus> Accounts { get; set; } = new List<AccountRuntimeStatus>();
    /// <summary>
    /// Unlike the other lists, this one has no initializer and stays null unless it is set.
    /// </summary>
    public List<string> RecentEvents { get; set; }
}

public sealed class AccountRuntimeStatus
{
    public string Platform { get; set; } = string.Empty;
    public string AccountID { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public bool IsConfiguredFollower { get; set; }
    public bool IsCopyEnabled { get; set; }
    public bool IsDisabled { get; set; }
    public string DisableReason { get; set; } = string.Empty;
    public double Balance { get; set; }
    public double CashValue { get; set; }
    public double NetLiquidation { get; set; }
    public double BuyingPower { get; set; }
    public double DailyPnl { get; set; }
    public double DailyProfitTarget { get; set; }
    public double DailyMaxLoss { get; set; }
    public string RiskStatus { get; set; } = string.Empty;
    public string RiskReason { get; set; } = string.Empty;
    public double TrailingDrawdownLimit { get; set; }
    public double AccountBalanceFloor { get; set; }
    public double TrailingDrawdownFloor { get; set; }
    public double StopDrawdownBalance { get; set; }
    public double IntradayStopDrawdownBalance { get; set; }
    public double DistanceToRiskLimit { get; set; }
    public string DailyLossResetTime { get; set; } = string.Empty;
    public double RiskWarningBuffer { get; set; }
    public double ContractLimit { get; set; }
    public double ContractWarningBuffer { get; set; }
    public double CurrentMiniContracts { get; set; }
    public int MaxOpenPositions { get; set; }
    public double MaxOpenContracts { get; set; }
    public bool AutoDisableNearLimit { get; set; }
    public string NearLimitAction { get; set; } = string.Empty;
    public string HardLimitAction { get; set; } = string.Empty;
    public List<PositionRuntimeStatus> Positions { get; set; } = new List<PositionRuntimeStatus>();
    public List<OrderRuntimeStatus> Orders { get; set; } = new List<OrderRuntimeStatus>();
}

/// <summary>
/// The tests see Side written as "Long" for a bought position.
/// </summary>
public sealed class PositionRuntimeStatus
{
    public string Instrument { get; set; } = string.Empty;
    public string Side { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public double AveragePrice { get; set; }
    public double UnrealizedPnl { get; set; }
}

/// <summary>
/// The tests see Side as "Sell" and OrderType as "Limit" for a sell limit order.
/// </summary>
public sealed class OrderRuntimeStatus
{
    public string OrderID { get; set; } = string.Empty;
    public string Instrument { get; set; } = string.Empty;
    public string Side { get; set; } = string.Empty;
    public double Quantity { get; set; }
    public string OrderType { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public double LimitPrice { get; set; }
    public double StopPrice { get; set; }
}
