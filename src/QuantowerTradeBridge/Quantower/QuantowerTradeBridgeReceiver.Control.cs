using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    private const int ControlLoopIntervalMs = 500;
    // The Control Center rewrites its heartbeat every few seconds; an older one means it has
    // closed or hung, and copying must not go on without it.
    private const int ControlCenterHeartbeatTimeoutMs = 10000;
    // A command left in the folder while the receiver was stopped must not flatten or cancel
    // anything long after the user asked for it.
    private const int ControlCommandMaxAgeMs = 60000;

    /// <summary>
    /// The link to the Control Center: each pass reads its heartbeat, carries out its command files
    /// and writes the status file, in that order, so the status shows what the commands did.
    /// </summary>
    private void ControlLoop(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            try
            {
                UpdateControlCenterState();
                ProcessControlCommands();
                WriteRuntimeStatus(true);
            }
            catch (Exception ex)
            {
                Audit("CONTROL_LOOP_ERROR " + ex.Message);
            }

            token.WaitHandle.WaitOne(ControlLoopIntervalMs);
        }

        // A last status tells the Control Center the receiver has stopped.
        try { WriteRuntimeStatus(false); } catch { }
    }

    /// <summary>
    /// Copying is allowed only while the heartbeat file says active and is recent; a missing,
    /// unreadable or stale heartbeat counts as inactive. A file being written at this moment keeps
    /// the state of the last pass.
    /// </summary>
    private void UpdateControlCenterState()
    {
        string path = TradeBridgePaths.ControlCenterHeartbeatPath;
        string json = string.Empty;
        try
        {
            if (File.Exists(path))
            {
                json = File.ReadAllText(path);
            }
        }
        catch (IOException)
        {
            return;
        }

        ControlCenterHeartbeat heartbeat = null;
        try
        {
            heartbeat = ControlCenterSimpleJson.DeserializeHeartbeat(json);
        }
        catch (Exception)
        {
            // A malformed heartbeat is no heartbeat.
        }

        double ageMs = heartbeat == null ? -1 : TimeSpan.FromTicks(DateTime.UtcNow.Ticks - heartbeat.TimestampUtcTicks).TotalMilliseconds;
        bool active = heartbeat != null && heartbeat.IsActive && ageMs <= ControlCenterHeartbeatTimeoutMs;
        isControlCenterActive = active;
        if (active == lastCcActiveState)
        {
            return;
        }

        lastCcActiveState = active;
        Log("Control Center " + (active ? "active: copying enabled." : "inactive: copying paused."), active ? StrategyLoggingLevel.Info : StrategyLoggingLevel.Trading);
        Audit("CONTROL_CENTER active=" + active + " heartbeat=" + (heartbeat == null ? "missing" : "isActive=" + heartbeat.IsActive + " ageMs=" + ageMs.ToString("0")));
    }

    /// <summary>
    /// Each command file for this platform runs once per CommandId, is acknowledged and is moved out
    /// of the folder. Commands for another platform are left where they are for their receiver. Only
    /// *.json files are read, so a command still being written under a temporary name waits.
    /// </summary>
    private void ProcessControlCommands()
    {
        if (string.IsNullOrWhiteSpace(ControlCommandDirectory) || !Directory.Exists(ControlCommandDirectory))
        {
            return;
        }

        foreach (string file in Directory.GetFiles(ControlCommandDirectory, "*.json").OrderBy(f => File.GetLastWriteTimeUtc(f)))
        {
            try
            {
                ProcessControlCommandFile(file);
            }
            catch (Exception ex)
            {
                Audit("COMMAND_FILE_ERROR file=" + Path.GetFileName(file) + " error=" + ex.Message);
            }
        }
    }

    private void ProcessControlCommandFile(string file)
    {
        ControlCommand command;
        try
        {
            command = ControlCenterSimpleJson.DeserializeCommand(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            // Moved aside, not left in place, so a broken file is not read again at every pass.
            Audit("COMMAND_INVALID file=" + Path.GetFileName(file) + " error=" + ex.Message);
            MoveCommandFile(file, Path.Combine(TradeBridgePaths.QuantowerCommandDirectory, "invalid"));
            return;
        }

        if (command.Platform != ControlPlatform.All && command.Platform != ControlPlatform.Quantower)
        {
            return;
        }

        if (!executedCommands.TryMarkExecuted(command.CommandId))
        {
            Audit("COMMAND_DUPLICATE id=" + command.CommandId + " action=" + command.Action + " file=" + Path.GetFileName(file));
            MoveCommandFile(file, TradeBridgePaths.QuantowerProcessedCommandDirectory);
            return;
        }

        // A missing creation time turns the age check off, as for inbound pipe messages.
        double ageMs = TimeSpan.FromTicks(DateTime.UtcNow.Ticks - command.CreatedUtcTicks).TotalMilliseconds;
        if (command.CreatedUtcTicks > 0 && ageMs > ControlCommandMaxAgeMs)
        {
            Audit("COMMAND_EXPIRED id=" + command.CommandId + " action=" + command.Action + " account=" + command.AccountID + " ageMs=" + ageMs.ToString("0"));
            WriteCommandAck(command, ControlCommandAckStatus.Expired, "Command expired after " + (ageMs / 1000).ToString("0") + " s; not carried out.");
            MoveCommandFile(file, TradeBridgePaths.QuantowerProcessedCommandDirectory);
            return;
        }

        Audit("COMMAND id=" + command.CommandId + " action=" + command.Action + " account=" + command.AccountID + " reason=" + command.Reason);
        WriteCommandAck(command, ControlCommandAckStatus.Accepted, "Accepted.");
        try
        {
            string result = ExecuteControlCommand(command);
            Audit("COMMAND_DONE id=" + command.CommandId + " action=" + command.Action + " result=" + result);
            WriteCommandAck(command, ControlCommandAckStatus.Completed, result);
        }
        catch (Exception ex)
        {
            Audit("COMMAND_FAILED id=" + command.CommandId + " action=" + command.Action + " error=" + ex.Message);
            WriteCommandAck(command, ControlCommandAckStatus.Failed, ex.Message);
        }

        MoveCommandFile(file, TradeBridgePaths.QuantowerProcessedCommandDirectory);
    }

    /// <summary>Carries out one command and returns the text of its acknowledgement; a failure throws.</summary>
    private string ExecuteControlCommand(ControlCommand command)
    {
        string reason = string.IsNullOrWhiteSpace(command.Reason) ? "Control Center " + command.Action : command.Reason;
        switch (command.Action)
        {
            case ControlCommandAction.ReloadConfig:
                BridgeLeaderPlatform oldLeaderPlatform = leaderPlatform;
                string oldQuantowerLeaderAccount = quantowerLeaderAccount;
                LoadFollowerProfiles();
                ReconfigureLeaderRuntime(oldLeaderPlatform, oldQuantowerLeaderAccount);
                return "Config reloaded: " + GetProfilesSnapshot().Length + " follower account(s).";
            case ControlCommandAction.FlattenAll:
                EmergencyFlatten(reason);
                return "All follower accounts flattened.";
            case ControlCommandAction.CancelAllOrders:
                CancelAllFollowerOrders(reason);
                return "Working orders of all follower accounts cancelled.";
            case ControlCommandAction.ClearAlerts:
                lock (alertLock)
                {
                    recentAlerts.Clear();
                    WriteAlertsSnapshotNoThrow();
                }
                return "Alerts cleared.";
        }

        Account account = ResolveAccount(command.AccountID) ?? throw new InvalidOperationException("Unknown account: " + command.AccountID + ".");
        switch (command.Action)
        {
            case ControlCommandAction.FlattenAccount:
                FlattenFollowerAccount(account, command.AccountID, reason);
                return "Account " + command.AccountID + " flattened.";
            case ControlCommandAction.CancelAccountOrders:
                return CancelAccountOrders(account, command.AccountID, reason) + " working order(s) cancelled on " + command.AccountID + ".";
        }

        // The risk lock and the reconciliation belong to follower profiles only.
        FollowerAccountProfile profile = FindFollowerProfile(account) ?? throw new InvalidOperationException("Account " + command.AccountID + " is not a configured follower.");
        switch (command.Action)
        {
            case ControlCommandAction.UnlockAccount:
                UnlockAccountRisk(profile, reason);
                return "Risk lock lifted on " + profile.AccountID + ".";
            case ControlCommandAction.IgnoreMismatch:
                return IgnoreAccountMismatches(profile, account, reason);
            case ControlCommandAction.SynchronizeMismatch:
                return SynchronizeAccountMismatches(profile, account, reason);
            default:
                throw new InvalidOperationException("Unsupported action " + command.Action + ".");
        }
    }

    /// <summary>
    /// One entry per platform account, follower or not, with its positions and working orders;
    /// followers add their risk figures. Written whole under a temporary name and moved into place,
    /// so the Control Center never reads half a file.
    /// </summary>
    private void WriteRuntimeStatus(bool isRunning)
    {
        if (string.IsNullOrWhiteSpace(ControlStatusPath))
        {
            return;
        }

        var snapshot = new RuntimeStatusSnapshot
        {
            Runtime = "Quantower",
            TimestampUtcTicks = DateTime.UtcNow.Ticks,
            IsRunning = isRunning,
            LeaderPlatform = leaderPlatform,
            LeaderAccount = quantowerLeaderAccount
        };

        Order[] orders = Core.Instance.Orders.ToArray();
        foreach (Account account in Core.Instance.Accounts.ToArray())
        {
            FollowerAccountProfile? profile = FindFollowerProfile(account);
            var status = new AccountRuntimeStatus
            {
                Platform = "Quantower",
                AccountID = account.Id,
                DisplayName = account.Name,
                IsConfiguredFollower = profile != null,
                IsCopyEnabled = profile != null && profile.Enabled
            };
            if (profile != null)
            {
                FillAccountRiskStatus(status, profile, account);
            }

            foreach (Position position in GetOpenPositions(account))
            {
                status.Positions.Add(new PositionRuntimeStatus
                {
                    Instrument = SafeSymbolName(GetSymbol(position)),
                    Side = NormalizePositionSide(GetSideText(position)),
                    Quantity = Math.Abs(position.Quantity),
                    AveragePrice = ReadPositionAveragePrice(position),
                    UnrealizedPnl = GetPositionUnrealizedPnl(position)
                });
            }

            foreach (Order order in orders.Where(o => SameAccount(GetAccount(o), account) && IsWorkingOrder(o)))
            {
                double quantity = SafeNumber(ReadProperty<double>(order, "TotalQuantity"));
                status.Orders.Add(new OrderRuntimeStatus
                {
                    OrderID = GetId(order),
                    Instrument = SafeSymbolName(GetSymbol(order)),
                    Side = GetSideText(order),
                    Quantity = quantity > 0 ? quantity : SafeNumber(ReadProperty<double>(order, "Quantity")),
                    OrderType = GetCleanOrderTypeName(ReadProperty<object>(order, "OrderTypeId")),
                    State = ReadProperty<object>(order, "Status")?.ToString() ?? string.Empty,
                    LimitPrice = SafeNumber(ReadProperty<double>(order, "Price")),
                    StopPrice = SafeNumber(ReadProperty<double>(order, "TriggerPrice"))
                });
            }

            snapshot.Accounts.Add(status);
        }

        string directory = Path.GetDirectoryName(ControlStatusPath);
        if (!string.IsNullOrWhiteSpace(directory))
        {
            Directory.CreateDirectory(directory);
        }

        string temp = ControlStatusPath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, ControlCenterSimpleJson.SerializeStatus(snapshot), Encoding.UTF8);
            MoveFileWithRetry(temp, ControlStatusPath);
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }
    }
}
