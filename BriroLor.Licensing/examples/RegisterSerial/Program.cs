// Example: the licensing library's public calls that no plug-in screen reaches.
//   register <serial>   sends the serial to the licence server and stores the answer
//   verify              asks the server to confirm the stored serial
using System.Globalization;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using BriroLor.Core.Settings;
using BriroLor.Licensing;

if (args is not (["register", _] or ["verify"]))
{
    Console.Error.WriteLine("usage: register <serial> | verify");
    return 2;
}

var adapters = NetworkInterface.GetAllNetworkInterfaces()
    .Where(adapter => adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
    .Select(adapter => (adapter.Name, Mac: adapter.GetPhysicalAddress().ToString()))
    .Where(adapter => adapter.Mac.Length > 0)
    .ToList();
var environment = new LicenseEnvironment(
    RuntimeInformation.OSDescription,
    CultureInfo.CurrentCulture.Name,
    Environment.OSVersion.Platform.ToString(),
    Environment.Is64BitOperatingSystem,
    false,
    adapters.Count > 0 ? adapters[0].Mac : "0001",
    adapters.Count > 1 ? adapters[1].Mac : "0002",
    Environment.MachineName,
    adapters.Count > 0 ? adapters[0].Mac : "",
    adapters.Count > 0 ? adapters[0].Name : "");

using var client = new LicenseServerClient();
var service = new LicenseService(new LicensePersistence(TalbelixDataPaths.ForCurrentUser()), client);
var result = args[0] == "register"
    ? await service.RegisterAsync(args[1], environment)
    : await service.VerifyAsync(environment);

Console.WriteLine($"Server answer: {result}");
Console.WriteLine($"Licence decision: {service.Authorize()}");
return result.Success ? 0 : 1;
