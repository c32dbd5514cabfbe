/*
 * Checks the licence gate against plug-ins built over a fresh HOME. An expired trial record saved
 * before loading is refused, and the refusal text written to Console.Out names the feature, while
 * a fresh trial passes.
 */
using BriroLor.Licensing;
using BriroLor.Rhino.Services;
using BriroLor.Tests.Plugin;
using Xunit;

namespace BriroLor.Tests.UI;

[Collection(PlugInCollection.Name)]
public class TalbelixLicenseGateTests
{
    [Fact]
    public void ExpiredTrial_IsRefused_WithTheDecisionMessageNamingTheFeature()
    {
        using var plugIn = new FreshPlugIn(LicenseRecord.ExpiredTrial(DateOnly.FromDateTime(DateTime.UtcNow)));
        var output = new StringWriter();
        var console = Console.Out;
        // Console output is swapped for a StringWriter and restored in finally, so the gate's
        // message can be read and later tests still write to the real console.
        Console.SetOut(output);
        try
        {
            Assert.False(TalbelixLicenseGate.EnsureAuthorized("Roof Truss"));
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("Roof Truss", output.ToString());
        Assert.Contains("The BriroLor trial period has expired.", output.ToString());
    }

    [Fact]
    public void FreshTrial_IsAllowed()
    {
        using var plugIn = new FreshPlugIn();

        Assert.True(TalbelixLicenseGate.EnsureAuthorized("Roof Truss"));
    }
}
