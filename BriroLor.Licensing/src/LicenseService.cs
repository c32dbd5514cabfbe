/*
 * Holds the current LicenseRecord in memory and changes it through registration, verification and
 * upgrade reporting, saving it through LicensePersistence after each change. The constructor loads
 * or initializes the record for today, so Current is usable right away. Authorization and the due
 * checks read Current and delegate their rules to LicensePolicy with the library constants. Server
 * results are folded into the record by ApplyServerResult, which decides what a success, a
 * transient failure or a definitive rejection changes. The clock is injectable and defaults to the
 * UTC date.
 */
using System.Threading;

namespace BriroLor.Licensing;

public sealed class LicenseService
{
    private readonly LicensePersistence _persistence;
    private readonly ILicenseServerClient _server;
    private readonly Func<DateOnly> _today;

    public LicenseRecord Current { get; private set; }

    public LicenseService(LicensePersistence persistence, ILicenseServerClient server, Func<DateOnly>? today = null)
    {
        _persistence = persistence;
        _server = server;
        // Every policy check and date stamp reads this clock, so tests can pass a fixed date.
        _today = today ?? (() => DateOnly.FromDateTime(DateTime.UtcNow));
        Current = _persistence.LoadOrInitialize(_today());
    }

    public LicenseDecision Authorize()
    {
        return LicensePolicy.Authorize(Current, LicenseConstants.ReleaseDate, _today(), LicenseConstants.TrialDays, LicenseConstants.GraceDays);
    }

    public bool AutomaticVerificationDue()
    {
        // A record without a recognized serial is never due, whatever its last attempt date.
        return LicensePolicy.IsRecognizedSerial(Current.PluginSerial)
            && LicensePolicy.VerificationDue(Current.LastVerificationAttemptDate, _today(), LicenseConstants.VerificationIntervalDays);
    }

    public bool UpgradeDue(string currentVersion = LicenseConstants.ServerVersion)
    {
        string installed = Current.InstalledVersion.Trim();
        string current = currentVersion.Trim();
        // An empty installed version never counts as an upgrade, and the comparison is exact after
        // trimming. For example, 0.9.4 against 0.9.5 is due, while ' 0.9.5 ' against 0.9.5 is not.
        return installed.Length > 0
            && current.Length > 0
            && !string.Equals(installed, current, StringComparison.Ordinal);
    }

    public async Task<UpgradeHandlingResult> ReportUpgradeAsync(
        LicenseEnvironment environment,
        CancellationToken cancellationToken = default)
    {
        // The old version is captured before anything changes, so the report carries the version
        // that was installed.
        string oldVersion = Current.InstalledVersion.Trim();
        if (!UpgradeDue())
        {
            return new UpgradeHandlingResult(
                new ServerResult(true, LicenseConstants.UnknownValue, string.Empty, "No BriroLor installation upgrade is pending.", string.Empty, false),
                false);
        }

        ServerResult result = await _server
            .ReportUpgradeAsync(Current.PluginSerial.Trim(), oldVersion, LicenseConstants.ServerVersion, environment, cancellationToken)
            .ConfigureAwait(false);

        bool serverInformationReceived = false;
        if (result.Success)
        {
            // Server license data is applied only for a recognized serial with a non-blank expiry.
            // The licensee is replaced only when the server sent one.
            if (LicensePolicy.IsRecognizedSerial(Current.PluginSerial) && !string.IsNullOrWhiteSpace(result.ExpirationDate))
            {
                Current = ApplyServerResult(
                    Current, result, _today(), !string.IsNullOrWhiteSpace(result.Licensee), false);
                serverInformationReceived = true;
            }

            // Recording the new version on success stops UpgradeDue from firing again. On failure
            // nothing is saved, so a later call retries the report.
            Current = Current with { InstalledVersion = LicenseConstants.ServerVersion };
            _persistence.Save(Current);
        }

        return new UpgradeHandlingResult(result, serverInformationReceived);
    }

    public async Task<ServerResult> RegisterAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default)
    {
        string cleanSerial = serial.Trim();
        if (!LicensePolicy.IsRecognizedSerial(cleanSerial))
        {
            // An unrecognized serial is stored without contacting the server. A blank entry falls
            // back to the trial serial, while LastSavedSerial keeps exactly what was entered, and
            // paid data and identity are wiped.
            Current = ClearPaidState(Current with
            {
                PluginSerial = string.IsNullOrWhiteSpace(cleanSerial) ? LicenseConstants.TrialSerial : cleanSerial,
                LastSavedSerial = cleanSerial
            }, true);
            _persistence.Save(Current);
            return new ServerResult(
                false,
                LicenseConstants.UnknownValue,
                string.Empty,
                "The serial number format is not recognized.",
                string.Empty,
                true);
        }

        // Switching serials clears the old licensee, expiry and confirmation and saves them before
        // the network call. A failed or unreachable registration therefore cannot leave the
        // previous license attached to the new serial.
        if (!string.Equals(cleanSerial, Current.PluginSerial, StringComparison.Ordinal))
        {
            Current = ClearPaidState(Current with { PluginSerial = cleanSerial, LastSavedSerial = cleanSerial }, true);
            _persistence.Save(Current);
        }

        ServerResult result = await _server.RegisterAsync(cleanSerial, environment, cancellationToken).ConfigureAwait(false);
        // Registration replaces the licensee, and on a definitive rejection it also clears the
        // licensee and the expiry.
        Current = ApplyServerResult(Current, result, _today(), true, true);
        _persistence.Save(Current);
        return result;
    }

    public async Task<ServerResult> VerifyAsync(LicenseEnvironment environment, CancellationToken cancellationToken = default)
    {
        if (!LicensePolicy.IsRecognizedSerial(Current.PluginSerial))
        {
            return new ServerResult(false, LicenseConstants.UnknownValue, string.Empty, "There is no registered Talbelix serial to verify.", string.Empty, true);
        }

        ServerResult result = await _server
            .VerifyAsync(Current.PluginSerial, environment, cancellationToken)
            .ConfigureAwait(false);

        // Verification keeps the stored licensee. A definitive rejection drops the confirmation
        // and the verified date but keeps the licensee and the expiry.
        Current = ApplyServerResult(Current, result, _today(), false, false);
        _persistence.Save(Current);
        return result;
    }

    /// <summary>
    /// With clearIdentity false, only the confirmation and both date stamps are reset. With true,
    /// the licensee also becomes Unknown and the expiry empty.
    /// </summary>
    public static LicenseRecord ClearPaidState(LicenseRecord record, bool clearIdentity)
    {
        return record with
        {
            ServerConfirmed = false,
            LastVerifiedDate = string.Empty,
            LastVerificationAttemptDate = string.Empty,
            PluginLicensee = clearIdentity ? LicenseConstants.UnknownValue : record.PluginLicensee,
            LicenseExpirationDate = clearIdentity ? string.Empty : record.LicenseExpirationDate
        };
    }

    public static LicenseRecord ApplyServerResult(
        LicenseRecord record,
        ServerResult result,
        DateOnly today,
        bool updateLicensee,
        bool clearIdentityOnRejection)
    {
        string todayText = today.ToString("yyyy-MM-dd");
        // Every call stamps the attempt date in yyyy-MM-dd form, even for transient failures, so
        // callers that save afterwards record that a check was tried.
        LicenseRecord updated = record with { LastVerificationAttemptDate = todayText };

        if (result.Success)
        {
            // If the call succeeds with a blank licensee while updateLicensee is true, Unknown is
            // stored. The expiry is trimmed but otherwise taken as given, even when empty.
            return updated with
            {
                ServerConfirmed = true,
                LastVerifiedDate = todayText,
                LicenseExpirationDate = result.ExpirationDate.Trim(),
                PluginLicensee = updateLicensee
                    ? (string.IsNullOrWhiteSpace(result.Licensee) ? LicenseConstants.UnknownValue : result.Licensee)
                    : updated.PluginLicensee
            };
        }

        // Failures not marked definitive, such as the HTTP and connection failures
        // LicenseServerClient returns, change only the attempt date and leave the confirmation
        // intact.
        if (!result.DefinitiveFailure)
        {
            return updated;
        }

        return updated with
        {
            ServerConfirmed = false,
            LastVerifiedDate = string.Empty,
            PluginLicensee = clearIdentityOnRejection ? LicenseConstants.UnknownValue : updated.PluginLicensee,
            LicenseExpirationDate = clearIdentityOnRejection ? string.Empty : updated.LicenseExpirationDate
        };
    }
}
