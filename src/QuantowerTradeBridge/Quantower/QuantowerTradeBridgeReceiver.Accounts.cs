using System;
using System.Collections.Generic;
using System.Linq;
using TradeBridge.Shared;
using TradingPlatform.BusinessLayer;

namespace QuantowerTradeBridge.Quantower;

public sealed partial class QuantowerTradeBridgeReceiver : Strategy
{
    /// <summary>
    /// A copy of the profile list taken under the lock, so callers can iterate it while a reload
    /// swaps the list.
    /// </summary>
    private FollowerAccountProfile[] GetProfilesSnapshot()
    {
        lock (profileLock)
        {
            return followerProfiles.ToArray();
        }
    }

    /// <summary>
    /// A profile's AccountID may hold either the platform account's Id or its Name, so both are
    /// tried, Id first.
    /// </summary>
    private static Account? ResolveAccount(string accountId)
    {
        if (string.IsNullOrWhiteSpace(accountId))
        {
            return null;
        }

        Account[] accounts = Core.Instance.Accounts.ToArray();
        return accounts.FirstOrDefault(a => accountId.Equals(a.Id, StringComparison.OrdinalIgnoreCase))
            ?? accounts.FirstOrDefault(a => accountId.Equals(a.Name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Tries each spelling from BuildSymbolCandidates against the platform's symbol names and ids,
    /// then falls back to a symbol of the same root. A fallback is audited and alerted once per
    /// requested name, because it may pick another contract month than the leader traded.
    /// </summary>
    private Symbol? ResolveSymbol(string symbolNameOrId, Account? account)
    {
        if (string.IsNullOrWhiteSpace(symbolNameOrId))
        {
            return null;
        }

        Symbol[] symbols = Core.Instance.Symbols.ToArray();
        foreach (string candidate in BuildSymbolCandidates(symbolNameOrId))
        {
            Symbol? match = symbols.FirstOrDefault(s => candidate.Equals(s.Name, StringComparison.OrdinalIgnoreCase))
                ?? symbols.FirstOrDefault(s => candidate.Equals(s.Id, StringComparison.OrdinalIgnoreCase));
            if (match != null)
            {
                if (!candidate.Equals(symbolNameOrId.Trim(), StringComparison.OrdinalIgnoreCase) && SymbolResolveLogKeys.TryAdd(symbolNameOrId + "|" + match.Id, 0))
                {
                    Audit("SYMBOL_RESOLVE requested=" + symbolNameOrId + " resolved=" + match.Name + " candidate=" + candidate);
                }
                return match;
            }
        }

        string root = ExtractRootSymbol(symbolNameOrId);
        // Same-root names are preferred over names that only start with the root, so "ES" picks
        // an ES contract before anything else that happens to begin with those letters.
        Symbol? fallback = symbols
            .Where(s => SymbolLooksLikeRoot(s.Name, root))
            .OrderBy(s => ExtractRootSymbol(s.Name).Equals(root, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .FirstOrDefault();
        if (fallback == null)
        {
            return null;
        }

        if (SymbolFallbackAlertKeys.TryAdd(symbolNameOrId + "|" + fallback.Id, 0))
        {
            Audit("SYMBOL_RESOLVE_FALLBACK requested=" + symbolNameOrId + " resolved=" + fallback.Name + " root=" + root);
            RaiseAlert(BridgeAlertSeverity.Warning, "SYMBOL_FALLBACK", account?.Name ?? string.Empty, symbolNameOrId, "No exact symbol for " + symbolNameOrId + "; using " + fallback.Name + " of the same root.", false);
        }
        return fallback;
    }

    /// <summary>
    /// An account counts as a follower when a profile names it, enabled or not; the local leader
    /// account never does.
    /// </summary>
    private bool IsFollowerAccount(Account? account)
    {
        return account != null && FindFollowerProfile(account) != null;
    }

    /// <summary>The profile that names the account by Id or Name, unless it is the local leader's.</summary>
    private FollowerAccountProfile? FindFollowerProfile(Account account)
    {
        return GetProfilesSnapshot().FirstOrDefault(p =>
            (account.Id.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase) || account.Name.Equals(p.AccountID, StringComparison.OrdinalIgnoreCase))
            && !IsQuantowerLeaderProfile(p));
    }

    private bool IsQuantowerLeaderProfile(FollowerAccountProfile profile)
    {
        if (profile == null || leaderPlatform != BridgeLeaderPlatform.Quantower || string.IsNullOrWhiteSpace(quantowerLeaderAccount))
        {
            return false;
        }

        return profile.AccountID.Equals(quantowerLeaderAccount, StringComparison.OrdinalIgnoreCase)
            || SameAccount(ResolveAccount(profile.AccountID), ResolveAccount(quantowerLeaderAccount));
    }

    /// <summary>The signed sum of the account's positions on the symbol: long positive, short negative.</summary>
    private static double GetNetPosition(Account account, Symbol symbol)
    {
        return Core.Instance.Positions
            .Where(p => SameAccount(GetAccount(p), account) && SameSymbol(GetSymbol(p), symbol))
            .Sum(SignedPositionSize);
    }

    private static IEnumerable<Position> GetOpenPositions(Account account)
    {
        return Core.Instance.Positions
            .Where(p => SameAccount(GetAccount(p), account) && Math.Abs(p.Quantity) > 0.0000001)
            .ToArray();
    }

    private static double SignedPositionSize(Position position)
    {
        return position.Side == Side.Buy ? Math.Abs(position.Quantity) : -Math.Abs(position.Quantity);
    }

    private static bool HasOpenPosition(Account account)
    {
        return GetOpenPositions(account).Any();
    }

    /// <summary>Leader messages say BUY or SELL and platform sides say Buy or Sell; case is ignored.</summary>
    private static bool IsBuySide(string side)
    {
        return string.Equals(side?.Trim(), "BUY", StringComparison.OrdinalIgnoreCase)
            || string.Equals(side?.Trim(), "LONG", StringComparison.OrdinalIgnoreCase);
    }
}
