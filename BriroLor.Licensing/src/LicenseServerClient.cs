/*
 * Sends license registration, verification and upgrade reports to the licensing server as HTTP GET
 * requests that carry all their data in the query string. Each public operation builds a URL from
 * fixed constants plus the LicenseEnvironment. RequestAsync then makes the call and passes the
 * body to a parser chosen by the operation. Non-success status codes, transport errors, timeouts
 * and cancellation all become failed ServerResult values instead of exceptions, so callers only
 * branch on the result. The HttpClient is shared across calls and is disposed only when this
 * instance created it.
 */
using System.Net;

namespace BriroLor.Licensing;

public sealed class LicenseServerClient : ILicenseServerClient, IDisposable
{
    private readonly HttpClient _client;
    /// <summary>
    /// True only when the constructor created the client; Dispose checks it so that a
    /// caller-supplied HttpClient stays the caller's to dispose.
    /// </summary>
    private readonly bool _ownsClient;

    public LicenseServerClient(HttpClient? client = null)
    {
        _ownsClient = client is null;
        // A self-created client gets the library timeout, while a passed-in client keeps its own
        // Timeout setting.
        _client = client ?? new HttpClient { Timeout = TimeSpan.FromSeconds(LicenseConstants.NetworkTimeoutSeconds) };
    }

    public Task<ServerResult> RegisterAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default)
    {
        return RequestLicenseAsync(
            LicenseConstants.RegistrationEndpoint,
            "REGISTERDATA",
            serial,
            environment,
            cancellationToken);
    }

    public Task<ServerResult> VerifyAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default)
    {
        // Verification sends the same action value as registration; only the endpoint differs.
        return RequestLicenseAsync(
            LicenseConstants.VerificationEndpoint,
            "REGISTERDATA",
            serial,
            environment,
            cancellationToken);
    }

    public Task<ServerResult> ReportUpgradeAsync(string serial, string oldVersion, string newVersion, LicenseEnvironment environment, CancellationToken cancellationToken = default)
    {
        string url = BuildUpgradeRequestUrl(oldVersion, newVersion, serial, environment);
        return RequestUpgradeAsync(url, cancellationToken);
    }

    /// <summary>
    /// Combines the fixed constants with the serial and every environment field into one query.
    /// Booleans are sent as the lowercase strings true or false.
    /// </summary>
    public static string BuildRequestUrl(string endpoint, string action, string serial, LicenseEnvironment environment, IReadOnlyDictionary<string, string>? extra = null)
    {
        var values = new Dictionary<string, string>
        {
            ["action"] = action,
            ["key"] = LicenseConstants.ServerKey,
            ["version"] = LicenseConstants.ServerVersion,
            ["license"] = serial,
            ["suversion"] = environment.HostVersion,
            ["locale"] = environment.Locale,
            ["platform"] = environment.Platform,
            ["su64bit"] = environment.Is64Bit ? "true" : "false",
            ["supro"] = environment.IsProfessional ? "true" : "false",
            ["macaddr1"] = environment.MacAddress1,
            ["macaddr2"] = environment.MacAddress2,
            ["winhostname"] = environment.HostName,
            ["winphysicaladdr"] = environment.PhysicalAddress,
            ["winadapter"] = environment.AdapterName,
            ["releasedate"] = LicenseConstants.ReleaseDate
        };

        if (extra is not null)
        {
            foreach (var pair in extra)
            {
                // Indexer assignment lets an extra entry replace a standard parameter of the same
                // name instead of throwing; for example, an extra action value overrides the one
                // passed in.
                values[pair.Key] = pair.Value;
            }
        }

        return AppendQuery(endpoint, values);
    }

    /// <summary>
    /// Upgrade reports send the old and new versions in place of the single version field, and they
    /// omit the adapter, host name and release date fields.
    /// </summary>
    public static string BuildUpgradeRequestUrl(string oldVersion, string newVersion, string serial, LicenseEnvironment environment)
    {
        var values = new Dictionary<string, string>
        {
            ["action"] = "UPGRADEDATA",
            ["key"] = LicenseConstants.ServerKey,
            ["version_old"] = oldVersion,
            ["version_new"] = newVersion,
            ["license"] = serial,
            ["suversion"] = environment.HostVersion,
            ["locale"] = environment.Locale,
            ["platform"] = environment.Platform,
            ["su64bit"] = environment.Is64Bit ? "true" : "false",
            ["supro"] = environment.IsProfessional ? "true" : "false"
        };

        return AppendQuery(LicenseConstants.UpgradeEndpoint, values);
    }

    public static ServerResult ParseServerResponse(string responseText)
    {
        // Any body without the exact, case-sensitive status marker counts as a rejection, whatever
        // else it contains. Unlike the HTTP and connection failures in RequestAsync, both
        // rejections in this method pass true as the final flag.
        if (!responseText.Contains("Status: OK", StringComparison.Ordinal))
        {
            return new ServerResult(
                false,
                LicenseConstants.UnknownValue,
                string.Empty,
                "License confirmation with Talbelix server was unsuccessful",
                responseText,
                true);
        }

        // Fields are read by position after splitting on '|'. A body shaped like
        // marker|name|expiry yields the licensee from index 1 and the expiry from index 2. Fewer
        // than three parts is reported as incomplete.
        string[] parts = responseText.Trim().Split('|');
        if (parts.Length < 3)
        {
            return new ServerResult(
                false,
                LicenseConstants.UnknownValue,
                string.Empty,
                "Talbelix server returned an incomplete license response",
                responseText,
                true);
        }

        // A blank licensee field becomes Unknown, while a blank expiry stays an empty string.
        string licensee = string.IsNullOrWhiteSpace(parts[1]) ? LicenseConstants.UnknownValue : parts[1].Trim();
        string expiration = parts[2].Trim();
        return new ServerResult(true, licensee, expiration, "License data received", responseText, false);
    }

    public static ServerResult ParseUpgradeResponse(string responseText)
    {
        // Unlike license responses, a rejected upgrade report passes false as the final flag. A
        // successful one tolerates missing fields by leaving them empty.
        if (!responseText.Contains("Status: OK", StringComparison.Ordinal))
        {
            return new ServerResult(
                false,
                LicenseConstants.UnknownValue,
                string.Empty,
                "Installation upgrade with Talbelix server was unsuccessful",
                responseText,
                false);
        }

        string[] parts = responseText.Trim().Split('|');
        string licensee = parts.Length > 1 ? parts[1].Trim() : string.Empty;
        string expiration = parts.Length > 2 ? parts[2].Trim() : string.Empty;
        return new ServerResult(true, licensee, expiration, "Installation upgrade reported", responseText, false);
    }

    private async Task<ServerResult> RequestLicenseAsync(
        string endpoint,
        string action,
        string serial,
        LicenseEnvironment environment,
        CancellationToken cancellationToken)
    {
        string url = BuildRequestUrl(endpoint, action, serial, environment);
        return await RequestAsync(url, ParseServerResponse, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerResult> RequestUpgradeAsync(string url, CancellationToken cancellationToken)
    {
        return await RequestAsync(url, ParseUpgradeResponse, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ServerResult> RequestAsync(
        string url,
        Func<string, ServerResult> parser,
        CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await _client
                .GetAsync(url, cancellationToken)
                .ConfigureAwait(false);

            // Returns before reading the body, so the raw response text in this result stays
            // empty.
            if (!response.IsSuccessStatusCode)
            {
                return new ServerResult(
                    false,
                    LicenseConstants.UnknownValue,
                    string.Empty,
                    $"Talbelix server returned HTTP {(int)response.StatusCode}",
                    string.Empty,
                    false);
            }

            string responseText = await response.Content
                .ReadAsStringAsync(cancellationToken)
                .ConfigureAwait(false);

            return parser(responseText);
        }
        catch (Exception ex) when (
            ex is HttpRequestException
            || ex is TaskCanceledException
            || ex is OperationCanceledException)
        {
            // HttpClient reports its timeout as TaskCanceledException, so timeouts and caller
            // cancellation both arrive here and become a connection failure instead of
            // propagating.
            return new ServerResult(
                false,
                LicenseConstants.UnknownValue,
                string.Empty,
                $"Unable to connect to Talbelix server: {ex.Message}",
                string.Empty,
                false);
        }
    }

    private static string AppendQuery(string endpoint, IReadOnlyDictionary<string, string> values)
    {
        // Keys and values are both URL-encoded, so spaces become '+' and an '&' or '=' inside a
        // serial cannot break the query.
        string query = string.Join("&", values.Select(pair =>
            $"{WebUtility.UrlEncode(pair.Key)}={WebUtility.UrlEncode(pair.Value)}"));
        return endpoint + "?" + query;
    }

    public void Dispose()
    {
        if (_ownsClient)
        {
            _client.Dispose();
        }
    }
}
