namespace BriroLor.Licensing;

/// <summary>
/// Environment strings used to compute hardware fingerprints.
/// </summary>
public sealed record LicenseEnvironment(
    string HostVersion,
    string Locale,
    string Platform,
    bool   Is64Bit,
    bool   IsProfessional,
    string MacAddress1      = "0001",
    string MacAddress2      = "0002",
    string HostName         = "",
    string PhysicalAddress  = "",
    string AdapterName      = "");
