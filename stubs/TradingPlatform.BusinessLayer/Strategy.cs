// Stand-in for the Quantower host's strategy base class (TradingPlatform.BusinessLayer).
// Quantower itself drives a strategy through OnCreated/OnRun/OnStop/OnRemove; here a host
// program calls Create/Run/Stop/Remove, and Log writes to the console.
using System;

namespace TradingPlatform.BusinessLayer;

public enum StrategyLoggingLevel
{
    Info,
    Trading,
    Error
}

public abstract class Strategy
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;

    public void Create() => OnCreated();
    public void Run() => OnRun();
    public void Stop() => OnStop();
    public void Remove() => OnRemove();

    protected virtual void OnCreated() { }
    protected virtual void OnRun() { }
    protected virtual void OnStop() { }
    protected virtual void OnRemove() { }

    protected void Log(string message, StrategyLoggingLevel level = StrategyLoggingLevel.Info)
    {
        Console.WriteLine("[" + level + "] " + message);
    }
}
