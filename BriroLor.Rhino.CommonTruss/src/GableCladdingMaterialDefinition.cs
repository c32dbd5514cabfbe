namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// One fixed appearance asset for Common Truss General Gable Wall cladding.
/// </summary>
internal sealed record GableCladdingMaterialDefinition(string Id, string FileName, double UInches, double VInches);
