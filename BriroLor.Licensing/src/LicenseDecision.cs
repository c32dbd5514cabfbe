namespace BriroLor.Licensing;

/// <summary>
/// Result of LicensePolicy.Authorize. Allowed is true only for TrialValid and Full.
/// </summary>
public sealed record LicenseDecision(
    LicenseState State,
    bool         Allowed,
    string       Message,
    string       LicenseType,
    string       ExpirationDisplay,
    int?         TrialDaysRemaining,
    int?         GraceDaysRemaining);
