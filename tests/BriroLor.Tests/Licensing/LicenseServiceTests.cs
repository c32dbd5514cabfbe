/*
 * Checks how LicenseService reacts when the licence server refuses, using a fake server that
 * counts its calls and answers every request with a failure, marked definitive or not per test.
 * Each test builds the service over a temporary data folder and a fixed clock. Where a test needs
 * a licence to exist already, the record is saved beforehand through a separate
 * LicensePersistence. The outcome is read back from service.Current and Authorize(), and in one
 * case from a fresh persistence on the same folder, so what the service wrote to disk is checked
 * as well as its memory.
 */
using BriroLor.Licensing;
using Xunit;

namespace BriroLor.Tests.Licensing;

public class LicenseServiceTests
{
    /// <summary>
    /// Fixed clock passed to every service as () =&gt; Today, so a recorded date such as
    /// LastVerificationAttemptDate can be compared exactly.
    /// </summary>
    private static readonly DateOnly Today = new(2026, 9, 1);
    private static readonly LicenseEnvironment Environment = new("8", "en-US", "Linux", true, false);

    /// <summary>A licence server that refuses every request.</summary>
    private sealed class RefusingServer(bool definitive) : ILicenseServerClient
    {
        /// <summary>
        /// Counts calls to any of the three methods; a test asserts it stays 0 to show a request
        /// never reached the server.
        /// </summary>
        public int Calls { get; private set; }

        public Task<ServerResult> RegisterAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default) => Refuse();

        public Task<ServerResult> VerifyAsync(string serial, LicenseEnvironment environment, CancellationToken cancellationToken = default) => Refuse();

        public Task<ServerResult> ReportUpgradeAsync(string serial, string oldVersion, string newVersion, LicenseEnvironment environment, CancellationToken cancellationToken = default) => Refuse();

        private Task<ServerResult> Refuse()
        {
            Calls++;
            // Success is false on every path; only DefinitiveFailure varies, and that is the flag
            // the tests below switch.
            return Task.FromResult(new ServerResult(false, Message: "Refused", DefinitiveFailure: definitive));
        }
    }

    /// <summary>A service whose stored record is a licence confirmed earlier (written straight to disk).</summary>
    private static LicenseService ServiceWithStoredLicence(TempDataFolder folder, ILicenseServerClient server)
    {
        var persistence = new LicensePersistence(folder.Paths);
        persistence.Save(persistence.LoadOrInitialize(Today) with
        {
            PluginSerial = LicensePolicyTests.Permanent,
            PluginLicensee = "Jane Doe",
            ServerConfirmed = true,
            LicenseExpirationDate = "2027-12-31",
            LastVerifiedDate = "2026-08-25"
        });
        // A second LicensePersistence on the same folder, so the service has to pick the confirmed
        // licence up from disk rather than from the object that saved it.
        return new LicenseService(new LicensePersistence(folder.Paths), server, () => Today);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task RefusedRegister_LeavesTheSerialUnconfirmed_AndBlocks(bool definitive)
    {
        using var folder = new TempDataFolder();
        var service = new LicenseService(new LicensePersistence(folder.Paths), new RefusingServer(definitive), () => Today);

        var result = await service.RegisterAsync(LicensePolicyTests.Permanent, Environment);

        Assert.False(result.Success);
        // Read through a fresh persistence, which shows that the serial and the attempt date were
        // saved, not only held in memory.
        var stored = new LicensePersistence(folder.Paths).LoadOrInitialize(Today);
        Assert.Equal(LicensePolicyTests.Permanent, stored.PluginSerial);
        Assert.False(stored.ServerConfirmed);
        // The attempt date is Today in yyyy-MM-dd form, recorded even though the server refused.
        Assert.Equal("2026-09-01", stored.LastVerificationAttemptDate);
        Assert.Equal(LicenseState.BlockedOnlineLicenseRequired, service.Authorize().State);
        Assert.False(service.Authorize().Allowed);
    }

    // Only a definitive refusal withdraws a licence; an unreachable server leaves it to the offline grace.
    [Theory]
    [InlineData(true, LicenseConstants.UnknownValue, "", LicenseState.BlockedOnlineLicenseRequired)]
    [InlineData(false, "Jane Doe", "2027-12-31", LicenseState.Full)]
    public async Task RegisterRefusal_ClearsIdentityOnlyWhenDefinitive(bool definitive, string licensee, string expiration, LicenseState state)
    {
        using var folder = new TempDataFolder();
        var service = ServiceWithStoredLicence(folder, new RefusingServer(definitive));

        // The same serial is registered again over the stored licence. With definitive=true the
        // licensee drops to UnknownValue and the expiration to empty. With false both survive and
        // Authorize stays Full.
        await service.RegisterAsync(LicensePolicyTests.Permanent, Environment);

        Assert.Equal(licensee, service.Current.PluginLicensee);
        Assert.Equal(expiration, service.Current.LicenseExpirationDate);
        Assert.Equal(state, service.Authorize().State);
    }

    [Fact]
    public async Task DefinitivelyRefusedVerify_Unconfirms_ButKeepsIdentity()
    {
        using var folder = new TempDataFolder();
        var service = ServiceWithStoredLicence(folder, new RefusingServer(true));

        var result = await service.VerifyAsync(Environment);

        Assert.False(result.Success);
        Assert.False(service.Current.ServerConfirmed);
        // A definitive verify refusal clears LastVerifiedDate but keeps PluginLicensee, unlike a
        // definitive register refusal, which clears the identity.
        Assert.Equal("", service.Current.LastVerifiedDate);
        Assert.Equal("Jane Doe", service.Current.PluginLicensee);
        Assert.Equal(LicenseState.BlockedOnlineLicenseRequired, service.Authorize().State);
    }

    [Fact]
    public async Task UnknownFormatSerial_IsRefusedAndNeverSentToTheServer()
    {
        using var folder = new TempDataFolder();
        var server = new RefusingServer(false);
        var service = ServiceWithStoredLicence(folder, server);

        // "ABC-123" fails Register definitively without a server call; the Verify that follows
        // sends nothing either, since Calls stays 0.
        var result = await service.RegisterAsync("ABC-123", Environment);
        await service.VerifyAsync(Environment);

        Assert.Equal(0, server.Calls);
        Assert.True(result.DefinitiveFailure);
        Assert.False(service.Current.ServerConfirmed);
        // The refused serial still replaced the stored licence: the licensee is reset and the
        // state falls back to TrialValid rather than a blocked state.
        Assert.Equal(LicenseConstants.UnknownValue, service.Current.PluginLicensee);
        Assert.Equal(LicenseState.TrialValid, service.Authorize().State);
    }
}
