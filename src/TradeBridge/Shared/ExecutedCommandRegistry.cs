using System;
using System.Collections.Generic;

namespace TradeBridge.Shared;

/// <summary>
/// The ids of the Control Center commands already carried out, so a command file that is seen
/// again (a move that failed, a command written twice) runs once. Ids compare ignoring case, as
/// the acknowledgements do.
/// </summary>
public sealed class ExecutedCommandRegistry
{
    private readonly HashSet<string> commandIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly object sync = new object();

    /// <summary>True the first time an id is given, false every time after.</summary>
    public bool TryMarkExecuted(string commandId)
    {
        lock (sync)
        {
            return commandIds.Add(commandId ?? string.Empty);
        }
    }
}
