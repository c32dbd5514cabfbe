namespace BriroLor.Licensing;

/// <summary>
/// Result of a server license validation call.
/// </summary>
public sealed record ServerResult(
    bool   Success,
    string Licensee           = "Unknown",
    string ExpirationDate     = "",
    string Message            = "",
    string ResponseText       = "",
    bool   DefinitiveFailure  = false);
