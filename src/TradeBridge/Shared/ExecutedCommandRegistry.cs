namespace TradeBridge.Shared;

public sealed class ExecutedCommandRegistry
{
}
