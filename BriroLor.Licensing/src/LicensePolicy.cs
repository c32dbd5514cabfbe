/*
 * Decides from a stored license record whether the extension may run. Serials are sorted into
 * permanent, subscription or unknown by two fixed patterns. Unknown serials are judged as a
 * day-counted trial. Recognized serials must be server-confirmed, within their expiration and
 * verified recently enough. Dates are parsed from a fixed list of invariant formats.
 */
using System.Text.RegularExpressions;

namespace BriroLor.Licensing;

public static partial class LicensePolicy
{
    [GeneratedRegex("^MDKPLG0\\d{2}4\\d{6}20\\d{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex PermanentPattern();

    [GeneratedRegex("^MDKPLG4\\d{2}0\\d{6}20\\d{2}$", RegexOptions.CultureInvariant)]
    private static partial Regex SubscriptionPattern();

    /// <summary>
    /// A null serial becomes empty and matches neither pattern. Surrounding whitespace is ignored.
    /// The two patterns differ in the digit after the prefix, so no serial can match both.
    /// </summary>
    public static SerialKind GetSerialKind(string? serial)
    {
        var normalized = (serial ?? string.Empty).Trim();
        if (PermanentPattern().IsMatch(normalized))
        {
            return SerialKind.Permanent;
        }

        return SubscriptionPattern().IsMatch(normalized)
            ? SerialKind.Subscription
            : SerialKind.Unknown;
    }

    public static bool IsRecognizedSerial(string? serial) => GetSerialKind(serial) != SerialKind.Unknown;

    /// <summary>
    /// Each check returns at its first failure, so the order below fixes which message the user
    /// sees. Only TrialValid and Full allow use.
    /// </summary>
    public static LicenseDecision Authorize(
        LicenseRecord record,
        string? releaseDate,
        DateOnly today,
        int trialDays = 30,
        int graceDays = 30)
    {
        var kind = GetSerialKind(record.PluginSerial);
        if (kind == SerialKind.Unknown)
        {
            var trialStart = ParseDate(record.TrialStartDate);
            if (trialStart is null || trialStart > today)
            {
                return Decision(LicenseState.BlockedTrialExpired, "The trial start date is unavailable or invalid.", "Trial", trialDaysRemaining: 0);
            }

            // For example, a trial started 10 days ago with trialDays 30 gives elapsed 10 and 20
            // days remaining. At elapsed 30 it is expired. A start date in the future was already
            // rejected above.
            var elapsed = today.DayNumber - trialStart.Value.DayNumber;
            var remaining = Math.Max(0, trialDays - elapsed);
            if (elapsed >= trialDays)
            {
                return Decision(LicenseState.BlockedTrialExpired, "The BriroLor trial period has expired.", "Trial", trialDaysRemaining: 0);
            }

            return Decision(LicenseState.TrialValid, "The BriroLor trial is active.", "Trial", trialDaysRemaining: remaining);
        }

        var licenseType = kind == SerialKind.Permanent ? "Permanent" : "Subscription";
        if (!record.ServerConfirmed)
        {
            return Decision(LicenseState.BlockedOnlineLicenseRequired, "This BriroLor serial has not been confirmed by the server.", licenseType);
        }

        // An empty expiration means no expiry check and an "Unknown" display. A non-empty value
        // that fails to parse blocks use.
        var expirationValue = record.LicenseExpirationDate.Trim();
        var expiration = ParseDate(expirationValue);
        if (expirationValue.Length > 0 && expiration is null)
        {
            return Decision(LicenseState.BlockedOnlineLicenseRequired, "The stored license expiration date is invalid.", licenseType);
        }

        var expirationDisplay = expiration?.ToString("MM.dd.yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "Unknown";
        if (expiration is not null)
        {
            // A permanent license covers releases dated up to its expiration, so the extension's
            // release date is compared. A subscription compares today. Expiring on the same day is
            // still allowed.
            var effectiveRelease = kind == SerialKind.Permanent ? ParseDate(releaseDate) : today;
            if (effectiveRelease is null)
            {
                return Decision(LicenseState.BlockedOnlineLicenseRequired, "The extension release date is invalid.", licenseType, expirationDisplay);
            }

            if (effectiveRelease > expiration)
            {
                return Decision(LicenseState.EntitlementExpired, "This BriroLor license entitlement has expired.", licenseType, expirationDisplay);
            }
        }

        var lastVerified = ParseDate(record.LastVerifiedDate);
        if (lastVerified is null || lastVerified > today)
        {
            return Decision(
                LicenseState.BlockedOnlineLicenseRequired,
                "The stored server verification date is unavailable or invalid.",
                licenseType,
                expirationDisplay);
        }

        // For example, verification 29 days ago with graceDays 30 leaves 1 grace day and Full. At
        // 30 days use is blocked.
        var offline = today.DayNumber - lastVerified.Value.DayNumber;
        var remainingGrace = Math.Max(0, graceDays - offline);
        if (offline >= graceDays)
        {
            return Decision(
                LicenseState.BlockedOnlineLicenseRequired,
                "The 30-day offline verification period has expired.",
                licenseType,
                expirationDisplay,
                graceDaysRemaining: 0);
        }

        return Decision(
            LicenseState.Full,
            "The BriroLor license is valid.",
            licenseType,
            expirationDisplay,
            graceDaysRemaining: remainingGrace);
    }

    /// <summary>
    /// A missing, unparseable or future last attempt counts as due. Otherwise it is due once
    /// intervalDays have passed, for example on day 14 with the default.
    /// </summary>
    public static bool VerificationDue(string lastAttemptDate, DateOnly today, int intervalDays = 14)
    {
        var last = ParseDate(lastAttemptDate ?? string.Empty);
        return last is null || last > today || today.DayNumber - last.Value.DayNumber >= intervalDays;
    }

    public static DateOnly? ParseDate(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        // Only these exact forms parse, using invariant culture. Anything else yields null, the
        // same as blank input.
        var formats = new[] { "yyyy-MM-dd", "MM.dd.yyyy", "MM/dd/yyyy", "yyyy/MM/dd" };
        return DateOnly.TryParseExact(value.Trim(), formats, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var parsed)
            ? parsed
            : null;
    }

    private static LicenseDecision Decision(
        LicenseState state,
        string message,
        string licenseType,
        string expirationDisplay = "Unknown",
        int? trialDaysRemaining = null,
        int? graceDaysRemaining = null)
    {
        // The boolean argument is true only for TrialValid and Full.
        return new LicenseDecision(
            state,
            state is LicenseState.TrialValid or LicenseState.Full,
            message,
            licenseType,
            expirationDisplay,
            trialDaysRemaining,
            graceDaysRemaining);
    }
}
