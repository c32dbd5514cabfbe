/*
 * Checks how LicenseServerClient reads server replies and transport errors. ParseServerResponse
 * requires "Status: OK" with three pipe-separated fields. ParseUpgradeResponse needs only the OK
 * status. An HTTP error status yields a failure that is not definitive.
 */
using System.Net;
using BriroLor.Licensing;
using Xunit;

namespace BriroLor.Tests.Licensing;

public class LicenseServerClientTests
{
    [Theory]
    [InlineData("Status: DENIED|Jane Doe|2027-01-01")]
    [InlineData("Status: OK|Jane Doe")]
    public void ServerResponse_WithoutStatusOkAndThreeFields_IsADefinitiveFailure(string response)
    {
        var result = LicenseServerClient.ParseServerResponse(response);

        Assert.False(result.Success);
        Assert.True(result.DefinitiveFailure);
    }

    [Theory]
    [InlineData("Status: OK| Jane Doe |2027-01-01\n", "Jane Doe")]
    [InlineData("Status: OK| |2027-01-01", LicenseConstants.UnknownValue)]
    public void ServerResponse_WithStatusOk_CarriesLicenseeAndExpiration(string response, string licensee)
    {
        var result = LicenseServerClient.ParseServerResponse(response);

        Assert.True(result.Success);
        Assert.Equal(licensee, result.Licensee);
        Assert.Equal("2027-01-01", result.ExpirationDate);
    }

    [Theory]
    [InlineData("Status: FAILED", false, "")]
    [InlineData("Status: OK", true, "")]
    [InlineData("Status: OK|Jane Doe|2027-01-01", true, "2027-01-01")]
    public void UpgradeResponse_NeedsStatusOk_AndReadsOptionalFields(string response, bool success, string expiration)
    {
        var result = LicenseServerClient.ParseUpgradeResponse(response);

        Assert.Equal(success, result.Success);
        Assert.False(result.DefinitiveFailure);
        Assert.Equal(expiration, result.ExpirationDate);
    }

    [Fact]
    public async Task HttpError_IsNotADefinitiveFailure()
    {
        // The handler answers every request with 503, so no network is touched.
        using var client = new LicenseServerClient(new HttpClient(new StatusHandler(HttpStatusCode.ServiceUnavailable)));

        var result = await client.VerifyAsync(LicensePolicyTests.Permanent, new LicenseEnvironment("8", "en-US", "Linux", true, false));

        Assert.False(result.Success);
        Assert.False(result.DefinitiveFailure);
    }

    private sealed class StatusHandler(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(status));
    }
}
