/*
 * Fixed settings and enums shared across the licensing library: policy periods, network timing,
 * server request parameters and the license and serial categories.
 */
namespace BriroLor.Licensing;

public static class LicenseConstants
{
    public const string TrialSerial = "TRIAL";
    public const string UnknownValue = "Unknown";
    /// <summary>
    /// Trial and grace lengths in days, which LicenseService passes to LicensePolicy.Authorize.
    /// </summary>
    public const int TrialDays = 30;
    public const int GraceDays = 30;
    public const int VerificationIntervalDays = 14;
    public const int StartupCheckDelaySeconds = 5;
    public const int NetworkTimeoutSeconds = 15;
    public const int LicenseSchemaVersion = 4;
    public const string ServerKey = "YOUR_SERVER_KEY";
    public const string RegistrationEndpoint = "http://licensing.example/calculator/sketchup/DATA/brirolorpluginregister_rhino.pl";
    public const string VerificationEndpoint = "http://licensing.example/calculator/sketchup/DATA/brirolorpluginverify_rhino.pl";
    public const string UpgradeEndpoint = "http://licensing.example/calculator/sketchup/DATA/brirolorpluginupgrade_rhino.pl";
    /// <summary>
    /// Sent to the server as the plugin version, and used by LicenseService as the current version
    /// when checking and recording upgrades.
    /// </summary>
    public const string ServerVersion = "0.9.5";
    public const string ReleaseDate = "08.18.2026";
}

public enum LicenseState
{
    TrialValid,
    BlockedTrialExpired,
    Full,
    EntitlementExpired,
    BlockedOnlineLicenseRequired
}

public enum SerialKind
{
    Unknown,
    Permanent,
    Subscription
}
