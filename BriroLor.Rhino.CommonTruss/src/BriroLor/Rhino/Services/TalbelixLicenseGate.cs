using BriroLor.Licensing;
using Rhino;

namespace BriroLor.Rhino.Services;

/// <summary>
/// The licence check in front of each truss command. Only the licence service's decision opens it:
/// a valid trial or a confirmed licence.
/// </summary>
public static class TalbelixLicenseGate
{
    /// <summary>
    /// True when the plug-in's licence service allows <paramref name="feature"/>; otherwise the
    /// decision's message is printed, naming the feature, and the command must stop.
    /// </summary>
    public static bool EnsureAuthorized(string feature)
    {
        BriroLorPlugIn? plugIn = BriroLorPlugIn.Instance;
        if (plugIn is null)
        {
            RhinoApp.WriteLine($"BriroLor {feature}: the BriroLor plug-in is not loaded.");
            return false;
        }

        LicenseDecision decision = plugIn.LicenseService.Authorize();
        if (decision.Allowed)
        {
            return true;
        }

        RhinoApp.WriteLine($"BriroLor {feature} is not available: {decision.Message}");
        return false;
    }
}
