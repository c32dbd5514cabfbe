/*
 * Pairs a server validation result with a flag saying whether the license was refreshed.
 */
namespace BriroLor.Licensing;

public sealed record UpgradeHandlingResult(
    ServerResult ServerResult,
    bool LicenseRefreshed);
