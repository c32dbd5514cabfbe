using System.Globalization;

namespace BriroLor.Licensing;

/// <summary>
/// The stored licence state. LicenseAuthorityCodec keeps it in settings.json and LicensePersistence
/// mirrors it to license.json. Dates are "yyyy-MM-dd"; UpdatedAt is the ISO "O" stamp of the last save.
/// </summary>
public sealed record LicenseRecord(
    string PluginSerial                = LicenseConstants.TrialSerial,
    string PluginLicensee              = LicenseConstants.UnknownValue,
    string LastSavedSerial             = "",
    string TrialStartDate              = "",
    bool   ServerConfirmed             = false,
    string LicenseExpirationDate       = "",
    string LastVerifiedDate            = "",
    string LastVerificationAttemptDate = "",
    string InstalledVersion            = "",
    string UpdatedAt                   = "",
    int    SchemaVersion               = LicenseConstants.LicenseSchemaVersion)
{
    /// <summary>A trial that starts today, for the first run.</summary>
    public static LicenseRecord FreshTrial(DateOnly today) => Trial(today);

    /// <summary>
    /// A trial that started a full trial period ago, so LicensePolicy.Authorize blocks it as
    /// BlockedTrialExpired. Used when the record is lost or undecodable after a previous run.
    /// </summary>
    public static LicenseRecord ExpiredTrial(DateOnly today) => Trial(today.AddDays(-LicenseConstants.TrialDays));

    private static LicenseRecord Trial(DateOnly start) => new(
        TrialStartDate: start.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        InstalledVersion: LicenseConstants.ServerVersion);
}
