namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Roof cladding for an active roof return. It covers the same faces as the return sheathing, but
/// raised by the covering support offset (sheathing and battens), with the eave edges pushed out by
/// the cladding extension and the main gable edges by the finish fascia, as the main-roof cladding
/// does. The main slopes are included only when the return reshapes them; the main-roof cladding
/// calculator defers them in that case.
/// </summary>
public static class CommonTrussRoofReturnCladdingCalculator
{
    public static CommonTrussRoofReturnCladdingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions returnOptions,
        CommonTrussRoofReturnPlan returnPlan,
        CommonTrussRoofCladdingOptions options,
        CommonTrussRoofBattenPlan battenPlan)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(battenPlan);
        if (envelope.AdvancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException("The roof-cladding options do not match the Common roof-envelope Advanced state.");
        }
        if (!CommonTrussRoofReturnSheathingCalculator.IsActive(parameters, arrayPlan, envelope, returnOptions, returnPlan) || !options.Enabled)
        {
            return new CommonTrussRoofReturnCladdingPlan
            {
                Enabled = false,
                MainRoofRequiresShaping = false,
                ThicknessInches = 0.0,
                ExtensionInches = 0.0,
                SupportOffsetInches = 0.0,
                FinishFasciaOffsetInches = 0.0,
                MaterialId = options.MaterialId,
                ReturnSolids = [],
                MainSolids = []
            };
        }
        if (!double.IsFinite(options.ThicknessInches) || options.ThicknessInches <= 1e-9)
        {
            throw new CommonTrussCalculationException("Roof cladding thickness must be a finite value greater than zero.");
        }
        if (!double.IsFinite(options.ExtensionInches))
        {
            throw new CommonTrussCalculationException("Roof cladding extension must be finite.");
        }
        double supportOffset = battenPlan.CoveringSupportOffsetInches;
        if (!double.IsFinite(supportOffset) || supportOffset < 0.0)
        {
            throw new CommonTrussCalculationException("Roof covering support offset must be a finite value that is not negative.");
        }
        // The finish fascia widens the gable edges only with sub-fascia, rake board and the option
        // all on, as for the main-roof cladding.
        double finishFasciaOffset = envelope.SubFasciaEnabled && envelope.RakeBoardEnabled && options.FinishFasciaRequested
            ? options.FinishFasciaThicknessInches
            : 0.0;

        var (returnFaces, mainFaces) = CommonTrussRoofReturnSheathingCalculator.Faces(
            parameters, arrayPlan, envelope, returnPlan, supportOffset, options.ExtensionInches, finishFasciaOffset);
        CommonTrussRoofReturnCladdingSolidSpec Solid(CommonTrussRoofReturnSheathingCalculator.Face face) => new()
        {
            Name = "CLADDING_" + face.Name,
            Kind = face.Kind,
            Side = face.Side,
            Location = face.Location,
            MaterialId = options.MaterialId,
            Base = face.Base,
            Extrusion = CommonTrussRoofReturnSheathingCalculator.Scale(face.Normal, options.ThicknessInches),
            SlopeAxis = face.SlopeAxis,
            TransverseAxis = face.TransverseAxis,
            SupportOffsetInches = supportOffset,
            ExtensionInches = options.ExtensionInches
        };
        return new CommonTrussRoofReturnCladdingPlan
        {
            Enabled = true,
            MainRoofRequiresShaping = returnPlan.MainRoofRequiresShaping,
            ThicknessInches = options.ThicknessInches,
            ExtensionInches = options.ExtensionInches,
            SupportOffsetInches = supportOffset,
            FinishFasciaOffsetInches = finishFasciaOffset,
            MaterialId = options.MaterialId,
            ReturnSolids = returnFaces.Select(Solid).ToArray(),
            MainSolids = mainFaces.Select(Solid).ToArray()
        };
    }
}
