/*
 * Server operations that LicenseService calls, each sending a serial and the machine environment
 * and returning a ServerResult, so a test double can replace the HTTP client.
 */
namespace BriroLor.Licensing;

public interface ILicenseServerClient
{
    Task<ServerResult> RegisterAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default);

    Task<ServerResult> VerifyAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default);

    Task<ServerResult> ReportUpgradeAsync(string serial, string oldVersion, string newVersion, LicenseEnvironment environment, CancellationToken cancellationToken = default);
}
