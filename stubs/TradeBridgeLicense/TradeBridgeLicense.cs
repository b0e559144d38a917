// Stand-in for the TradeBridge licence service, which is not part of this repository.
// It always refuses: no key, setting, file or date makes Validate() report a valid licence.
namespace TradeBridge.Shared;

public sealed class TradeBridgeLicenseStatus
{
    public bool IsValid { get; init; }
    public string Reason { get; init; } = string.Empty;
}

public static class TradeBridgeLicense
{
    public static TradeBridgeLicenseStatus Validate() => new TradeBridgeLicenseStatus
    {
        IsValid = false,
        Reason = "no licence service is available in this build (stand-in always refuses)"
    };
}
