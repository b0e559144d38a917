/*
 * Builds an isolated environment for one test: it points XDG_DATA_HOME at a fresh temp folder,
 * writes the follower config there, clears the Core singleton, seeds three accounts and four
 * symbols, and constructs a receiver that is not yet running. Tests start it with Start, stop it
 * with Stop or Restart, and reach its non-public methods and fields by reflection through Call,
 * Get and Set. Message builds pipe JSON and WriteHeartbeat writes the Control Center's heartbeat
 * file. WaitUntil polls for effects of the receiver's background loops. Dispose stops a running
 * receiver and deletes the temp folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using QuantowerTradeBridge.Quantower;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;
using Xunit;

// The receiver's platform, mutex and data folder are process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuantowerTradeBridge.Tests;

/// <summary>
/// A fresh stand-in platform (accounts SIM-LEADER, SIM-F1, SIM-F2; symbols ES, MES, NQ, MNQ), a
/// temporary data folder with the given follower config, and a real receiver, started the way
/// Quantower starts it. Private receiver members are reached by reflection.
/// </summary>
internal sealed class BridgeHarness : IDisposable
{
    /// <summary>
    /// Default setup: the leader is SIM-LEADER on NT8, and the followers are SIM-F1 at full size
    /// and SIM-F2 at half size.
    /// </summary>
    public const string DefaultConfig = @"{ ""LeaderPlatform"": ""NT8"", ""LeaderAccount"": ""SIM-LEADER"", ""Followers"": [
        { ""AccountID"": ""SIM-F1"", ""Multiplier"": 1 }, { ""AccountID"": ""SIM-F2"", ""Multiplier"": 0.5 } ] }";

    /// <summary>
    /// The GUID in "N" format is 32 hex digits, so every harness gets its own folder and no test
    /// sees files left by another.
    /// </summary>
    public readonly string DataDir = Path.Combine(Path.GetTempPath(), "qtb-test-" + Guid.NewGuid().ToString("N"));
    public QuantowerTradeBridgeReceiver Receiver { get; private set; }
    private bool running;

    public BridgeHarness(string configJson = DefaultConfig)
    {
        // This has to come before any TradeBridgePaths call below so the config, logs and command
        // files resolve under DataDir. The variable is process-wide, which is another reason the
        // tests run one at a time.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataDir);
        Directory.CreateDirectory(Path.GetDirectoryName(TradeBridgePaths.QuantowerConfigPath));
        File.WriteAllText(TradeBridgePaths.QuantowerConfigPath, configJson);
        // The reset comes before seeding so that accounts, orders and positions from the previous
        // test are gone.
        Core.Reset();
        foreach (var name in new[] { "SIM-LEADER", "SIM-F1", "SIM-F2" })
        {
            Core.Instance.AddAccount(new Account { Id = name, Name = name });
        }
        // With a tick size of 0.25, ES is worth $50 a point and MES $5, so 10 MES equal 1 ES. NQ
        // is worth $20 a point and MNQ $2. Ask sits one tick above the bid, and Last equals the
        // bid.
        AddSymbol("ES", 12.5, 5000);
        AddSymbol("MES", 1.25, 5000);
        AddSymbol("NQ", 5, 18000);
        AddSymbol("MNQ", 0.5, 18000);
        Receiver = new QuantowerTradeBridgeReceiver();
    }

    public static Core Core => Core.Instance;

    private static void AddSymbol(string name, double tickValue, double price) =>
        Core.Instance.AddSymbol(new Symbol { Id = name, Name = name, TickSize = 0.25, TickValue = tickValue, Bid = price, Ask = price + 0.25, Last = price });

    public void Start()
    {
        Receiver.Create();
        Receiver.Run();
        // Restart and Dispose use this flag so they only call Stop on a receiver that is running.
        running = true;
    }

    public void Stop()
    {
        Receiver.Stop();
        running = false;
    }

    /// <summary>A new receiver instance on the same platform and data folder, as after a host restart.</summary>
    public void Restart()
    {
        if (running)
        {
            Stop();
        }
        // The new instance shares Core and DataDir with the old one, so platform and on-disk state
        // carry over and in-memory fields start fresh.
        Receiver = new QuantowerTradeBridgeReceiver();
        Start();
    }

    public static Account Account(string name) => Core.Instance.Accounts.First(a => a.Name == name);

    public static Symbol Symbol(string name) => Core.Instance.Symbols.First(s => s.Name == name);

    /// <summary>The account's signed net position on the symbol.</summary>
    public static double Net(string account, string symbol) =>
        Core.Instance.Positions.Where(p => p.Account.Name == account && p.Symbol.Name == symbol).Sum(p => p.Side == Side.Buy ? p.Quantity : -p.Quantity);

    public static Order[] Orders(string account) => Core.Instance.Orders.Where(o => o.Account.Name == account).ToArray();

    public object Call(string method, params object[] args)
    {
        var candidates = typeof(QuantowerTradeBridgeReceiver).GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
            .Where(m => m.Name == method && m.GetParameters().Length == args.Length).ToArray();
        // With one name-and-arity match, that method is used whatever the argument types. With
        // several, the runtime argument types must equal the parameter types exactly, and a null
        // argument matches any parameter at its position. First throws when no overload fits.
        var target = candidates.Length == 1 ? candidates[0] : candidates.First(m => m.GetParameters().Select(p => p.ParameterType)
            .SequenceEqual(args.Select((a, i) => a?.GetType() ?? m.GetParameters()[i].ParameterType)));
        try
        {
            return target.Invoke(target.IsStatic ? null : Receiver, args);
        }
        catch (TargetInvocationException ex)
        {
            // This unwraps the exception so a test sees the receiver's own exception type, not the
            // reflection wrapper.
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// The cast must name the field's exact type, because a boxed value type unboxes only to
    /// itself. An unknown field name makes GetField return null, so GetValue throws
    /// NullReferenceException.
    /// </summary>
    public T Get<T>(string field) => (T)FieldInfo(field).GetValue(Receiver);

    public void Set(string field, object value) => FieldInfo(field).SetValue(Receiver, value);

    private static FieldInfo FieldInfo(string name) =>
        typeof(QuantowerTradeBridgeReceiver).GetField(name, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);

    /// <summary>A leader message in the pipe's JSON form, stamped now.</summary>
    public static string Message(string action, string leaderOrderId, string instrument, string side, double qty, string type = "MARKET",
        double limit = 0, double stop = 0, string parent = "", double positionSync = 0) =>
        TradeMessageJson.Serialize(new TradeMessage
        {
            MessageID = Guid.NewGuid().ToString("N"),
            Action = Enum.Parse<OrderAction>(action),
            LeaderOrderID = leaderOrderId,
            Instrument = instrument,
            Side = side,
            Quantity = qty,
            OrderType = Enum.Parse<TargetOrderType>(type),
            LimitPrice = limit,
            StopPrice = stop,
            ParentLeaderOrderID = parent,
            PositionSizeSync = positionSync,
            TimestampTicks = DateTime.UtcNow.Ticks
        });

    public string AuditText()
    {
        var path = TradeBridgePaths.DailyLogPath(TradeBridgePaths.QuantowerLogPath);
        // Before anything is logged today there is no file, so the method returns an empty string
        // and DoesNotContain assertions hold.
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    /// <summary>The Control Center's heartbeat file, as the Control Center writes it.</summary>
    public static void WriteHeartbeat(bool isActive, DateTime utc)
    {
        Directory.CreateDirectory(TradeBridgePaths.StatusDirectory);
        // Taking the time as a parameter lets a test write a backdated, stale heartbeat.
        File.WriteAllText(TradeBridgePaths.ControlCenterHeartbeatPath,
            ControlCenterSimpleJson.SerializeHeartbeat(new ControlCenterHeartbeat { IsActive = isActive, TimestampUtcTicks = utc.Ticks }));
    }

    /// <summary>A fresh active heartbeat, and the receiver's control loop has opened the order gate.</summary>
    public void ActivateControlCenter()
    {
        WriteHeartbeat(true, DateTime.UtcNow);
        // The wait lasts until the receiver's control loop has read the file and flipped the
        // private flag, at most about 5 seconds.
        Assert.True(WaitUntil(() => Get<bool>("isControlCenterActive")));
    }

    /// <summary>
    /// The condition is checked first, so an effect that has already happened returns true with no
    /// sleep. After that it is checked every 25 ms, and the method gives up only after a failed
    /// check past the timeout.
    /// </summary>
    public static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            if (watch.ElapsedMilliseconds > timeoutMs)
            {
                return false;
            }
            Thread.Sleep(25);
        }
        return true;
    }

    public void Dispose()
    {
        if (running)
        {
            Stop();
        }
        try
        {
            // Deletion is recursive. An IOException is ignored so that cleanup cannot fail a test,
            // and the folder then stays in the temp directory.
            Directory.Delete(DataDir, true);
        }
        catch (IOException)
        {
        }
    }
}
