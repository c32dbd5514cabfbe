namespace BriroLor.Rhino.CommonTruss;

internal static partial class CommonTrussAssemblyService
{
    private sealed partial record CommonTrussRhinoBuildData;
}
