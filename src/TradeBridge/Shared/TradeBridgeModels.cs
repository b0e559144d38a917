/*
 * Shared enums for order actions, order types, leader platforms, alert severities, control
 * targets, control commands and acknowledgement states, plus the bridge version constant.
 */
namespace TradeBridge.Shared;

public enum OrderAction
{
    SUBMIT,
    MODIFY,
    CANCEL,
    STATE_SYNC,
    FLATTEN,
    HEARTBEAT
}

public enum TargetOrderType
{
    MARKET,
    LIMIT,
    STOP
}

public enum BridgeLeaderPlatform
{
    NT8,
    Quantower
}

public enum BridgeAlertSeverity
{
    Info,
    Warning,
    Critical
}

public enum ControlPlatform
{
    All,
    NT8,
    Quantower
}

public enum ControlCommandAction
{
    ReloadConfig,
    FlattenAccount,
    FlattenAll,
    CancelAccountOrders,
    CancelAllOrders,
    ClearAlerts,
    UnlockAccount,
    IgnoreMismatch,
    SynchronizeMismatch
}

public enum ControlCommandAckStatus
{
    Accepted,
    Completed,
    Failed,
    Expired
}

public static class TradeBridgeInfo
{
    /// <summary>
    /// As a const, this value is copied into each assembly that references it when that assembly is
    /// compiled.
    /// </summary>
    public const string Version = "1.61";
}
