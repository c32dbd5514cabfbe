/*
 * Runs LicenseService flows against a local server that refuses registrations and upgrade reports.
 * StandInServerFixture starts that server and sets it as the process-wide HttpClient.DefaultProxy,
 * so client requests reach it and are recorded. The fixture is shared by every test in the class,
 * while each test gets its own TempDataFolder and a service on a fixed clock.
 */
using System.Collections.Concurrent;
using System.Net;
using BriroLor.LicenseServer;
using BriroLor.Licensing;
using Xunit;

namespace BriroLor.Tests.Licensing;

/// <summary>
/// Runs the stand-in licence server on a free loopback port and makes it the default HTTP proxy, as
/// http_proxy does for the program; the client keeps its licensing.example endpoints.
/// </summary>
public sealed class StandInServerFixture : IDisposable
{
    /// <summary>
    /// DefaultProxy is process-wide, so the previous value is kept and put back in Dispose.
    /// </summary>
    private readonly IWebProxy _previousProxy = HttpClient.DefaultProxy;

    public StandInServerFixture()
    {
        // Port 0 is passed, and the test reads the port actually used from Server.Port. Each
        // request the server sees is enqueued into Requests.
        Server = new RefusingLicenseServer(0, Requests.Enqueue);
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{Server.Port}");
    }

    public RefusingLicenseServer Server { get; }

    /// <summary>Each request's action and target, as the server saw them.</summary>
    public ConcurrentQueue<string> Requests { get; } = new();

    public void Dispose()
    {
        // The proxy is restored before the server stops, so no later request is routed to a closed
        // port.
        HttpClient.DefaultProxy = _previousProxy;
        Server.Dispose();
    }
}

public sealed class LicenseServerFlowTests : IClassFixture<StandInServerFixture>, IDisposable
{
    private static readonly DateOnly Today = new(2026, 9, 1);
    private static readonly LicenseEnvironment Environment = new("8", "en-US", "Linux", true, false);
    private readonly StandInServerFixture _server;
    private readonly TempDataFolder _folder = new();
    private readonly LicenseServerClient _client = new();

    public LicenseServerFlowTests(StandInServerFixture server)
    {
        _server = server;
        // The fixture outlives each test, so the request log is cleared to hold only this test's
        // traffic.
        _server.Requests.Clear();
    }

    /// <summary>
    /// Each call builds fresh persistence over the same folder, so a new service shows what was
    /// written to disk.
    /// </summary>
    private LicenseService NewService() => new(new LicensePersistence(_folder.Paths), _client, () => Today);

    [Fact]
    public async Task RecognisedSerial_IsRefusedDefinitively_AndStaysUnconfirmed()
    {
        // The recognized serial produces exactly one REGISTERDATA request. The reloaded service
        // shows the refusal left the stored record unconfirmed and therefore blocked.
        var result = await NewService().RegisterAsync(LicensePolicyTests.Permanent, Environment);

        Assert.StartsWith("REGISTERDATA licensing.example/", Assert.Single(_server.Requests));
        Assert.False(result.Success);
        Assert.True(result.DefinitiveFailure);
        var reloaded = NewService();
        Assert.False(reloaded.Current.ServerConfirmed);
        Assert.Equal(LicenseState.BlockedOnlineLicenseRequired, reloaded.Authorize().State);
    }

    [Fact]
    public async Task UnknownFormatSerial_NeverReachesTheServer()
    {
        // The serial is rejected before any request is sent, so the log stays empty.
        var result = await NewService().RegisterAsync("ABC-123", Environment);

        Assert.False(result.Success);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public async Task RefusedUpgradeReport_KeepsTheInstalledVersion()
    {
        var persistence = new LicensePersistence(_folder.Paths);
        // An installed version is stored first so there is an upgrade to report.
        persistence.Save(persistence.LoadOrInitialize(Today) with { InstalledVersion = "0.9.4" });
        var service = NewService();

        var handled = await service.ReportUpgradeAsync(Environment);

        Assert.StartsWith("UPGRADEDATA licensing.example/", Assert.Single(_server.Requests));
        Assert.False(handled.ServerResult.Success);
        // The refused report leaves the stored version at "0.9.4".
        Assert.Equal("0.9.4", NewService().Current.InstalledVersion);
    }

    public void Dispose()
    {
        // The client is disposed before the folder is deleted.
        _client.Dispose();
        _folder.Dispose();
    }
}
