using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using BriroLor.Licensing;
using Rhino;
using Rhino.PlugIns;

namespace BriroLor.Rhino;

/// <summary>
/// The plug-in Rhino loads. It owns the per-user stores (settings.json, the custom materials and
/// the licence record kept in the same settings.json); Rhino finds the commands itself.
/// </summary>
public sealed class BriroLorPlugIn : PlugIn
{
    public BriroLorPlugIn()
    {
        TalbelixDataPaths paths = TalbelixDataPaths.ForCurrentUser();
        // The licence record is loaded before anything can write settings.json: the persistence
        // reads an existing settings file without its marker as a previous run, so saving settings
        // first would turn a first run into an expired trial.
        LicenseService = new LicenseService(new LicensePersistence(paths), new LicenseServerClient());
        GlobalSettingsStore = new JsonGlobalSettingsStore(paths.SettingsFilePath);
        CustomMaterialLibrary = CustomMaterialLibrary.Load(paths);
        Instance = this;
    }

    /// <summary>The loaded plug-in; null until Rhino has created it.</summary>
    public static BriroLorPlugIn? Instance { get; private set; }

    /// <summary>
    /// JSON of the assembly data and the Common Truss payload stored in the model: camel-case names,
    /// read ignoring case.
    /// </summary>
    public static JsonSerializerOptions JsonOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    public JsonGlobalSettingsStore GlobalSettingsStore { get; }

    public CustomMaterialLibrary CustomMaterialLibrary { get; }

    public LicenseService LicenseService { get; }

    /// <summary>
    /// Starts the licence start-up checks in the background, StartupCheckDelaySeconds after load,
    /// so loading never waits for the network.
    /// </summary>
    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
        _ = RunStartupChecksAsync();
        return LoadReturnCode.Success;
    }

    /// <summary>
    /// Reports a pending upgrade, then verifies the registered serial when it is due, and prints
    /// what the server answered. Failures are printed; none of them stops Rhino.
    /// </summary>
    private async Task RunStartupChecksAsync()
    {
        try
        {
            await Task.Delay(TimeSpan.FromSeconds(LicenseConstants.StartupCheckDelaySeconds)).ConfigureAwait(false);
            if (LicenseService.UpgradeDue())
            {
                UpgradeHandlingResult upgrade = await LicenseService.ReportUpgradeAsync(CreateLicenseEnvironment()).ConfigureAwait(false);
                RhinoApp.WriteLine($"BriroLor upgrade report: {Describe(upgrade.ServerResult)}");
            }

            if (LicenseService.AutomaticVerificationDue())
            {
                ServerResult verification = await LicenseService.VerifyAsync(CreateLicenseEnvironment()).ConfigureAwait(false);
                RhinoApp.WriteLine($"BriroLor licence verification: {Describe(verification)}");
            }
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"BriroLor licence check failed: {ex.Message}");
        }
    }

    private static string Describe(ServerResult result)
        => $"{(result.Success ? "accepted" : "not accepted")}. {result.Message}";

    /// <summary>
    /// The host facts the licence server receives: Rhino's version, the current culture, the operating
    /// system, the process bitness, and the first two network adapters' MAC addresses and the host
    /// name.
    /// </summary>
    private static LicenseEnvironment CreateLicenseEnvironment()
    {
        var adapters = NetworkInterface.GetAllNetworkInterfaces()
            .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(adapter => (adapter.Name, Mac: adapter.GetPhysicalAddress().ToString()))
            .Where(adapter => adapter.Mac.Length > 0)
            .ToList();
        return new LicenseEnvironment(
            RhinoApp.Version.ToString(),
            CultureInfo.CurrentCulture.Name,
            RuntimeInformation.OSDescription,
            Environment.Is64BitProcess,
            false,
            adapters.Count > 0 ? adapters[0].Mac : "0001",
            adapters.Count > 1 ? adapters[1].Mac : "0002",
            IPGlobalProperties.GetIPGlobalProperties().HostName,
            adapters.Count > 0 ? adapters[0].Mac : "",
            adapters.Count > 0 ? adapters[0].Name : "");
    }
}
