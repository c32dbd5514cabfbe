/*
 * Turns computed Double Howe truss geometry into a list of metal connector plate specs.
 * DoubleHoweGeometry carries the spans, angles, depths, member profiles and shared outer geometry
 * that a solver produced. Calculate reads that object and fetches datums once from
 * DoubleHoweCalculator. It then adds the heel plates chosen by HeelType, followed by eight plates
 * common to every heel type. Every plate passes through the Plate helper, which rejects non-finite
 * or non-positive values. Right-side plates mirror left-side ones at X = span - x, and sloped
 * plates use the opposite sign of phi.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Normalized shared geometry for the Double Howe truss, calculated from
/// validated user inputs.
/// </summary>
public sealed class DoubleHoweGeometry
{
    public required string HeelType { get; init; }
    public required CommonTrussHeelPlan HeelPlan { get; init; }
    public required double SpanInches { get; init; }
    public required double PitchX12 { get; init; }
    public required double PhiRadians { get; init; }
    public required double ButtCutInches { get; init; }
    public required double HeelHeightInches { get; init; }
    public required double ScarfTotalInches { get; init; }
    public required double BottomChordTopInches { get; init; }
    public required double PeakXInches { get; init; }
    public required double PeakZInches { get; init; }
    public required double WebDepthInches { get; init; }
    public required double BottomChordDepthInches { get; init; }
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    /// <summary>
    /// Matches the name exactly (ordinal, case-sensitive) and returns the first match in list
    /// order; First throws InvalidOperationException when no member has that name.
    /// </summary>
    public CommonTrussMemberProfile Member(string name)
        => NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Gable geometry is derived from SharedOuterGeometry, not from NormalMembers, so heel-specific
    /// members do not affect it.
    /// </summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
        => CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}

public static class DoubleHoweMetalPlateCalculator
{
    /// <summary>
    /// Plates come back in a fixed order: the heel-specific group from the switch, then PL4, PL2,
    /// PL3, PL5, PL6, PL10, PL9 and PL11. A heel type outside the four handled cases throws before
    /// any common plate is added.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(DoubleHoweGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var plates = new List<CommonTrussMetalPlateSpec>();
        double span = geometry.SpanInches;
        double scarf = geometry.ScarfTotalInches;
        double bottom = geometry.BottomChordTopInches;
        double phi = geometry.PhiRadians;
        // Half the web depth shifts a plate from a web centreline to the web edge. PL9/PL11 and
        // the VERTICAL PL8/PL12 move outward by this amount, toward the heels.
        double half = geometry.WebDepthInches * 0.5;
        // Datums are computed once, before the switch, because both the heel branches (X8, X12)
        // and the common plates (W2/W4 and X9 to X11 values) read them.
        var datums = DoubleHoweCalculator.CalculateDatums(geometry);

        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Both heel plates sit at the midpoint of the scarf run and half the bottom-chord
                // top height, unrotated; PL7 mirrors PL1 at span - scarf/2.
                plates.Add(Plate("PL1", scarf / 2.0, bottom / 2.0, 5, 3, 0));
                plates.Add(Plate("PL7", span - scarf / 2.0, bottom / 2.0, 5, 3, 0));
                plates.Add(Plate("PL8", datums.X8, bottom, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL12", datums.X12, bottom, 4, 2, Math.PI / 2.0));
                break;
            case "WEDGE":
                // Plate height depends on heel height: 5.0 inches or less gives a 4-inch plate,
                // and anything higher, for example 5.25, gives a 5-inch plate.
                double wedgePlateHeight = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf / 2.0, bottom, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, bottom, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PL8", datums.X8, bottom, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL12", datums.X12, bottom, 4, 2, Math.PI / 2.0));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A slider heel without SliderDepthInches throws here, before any slider position
                // is computed.
                if (geometry.SliderDepthInches is not { } sliderDepth)
                    throw new CommonTrussCalculationException("The Double Howe slider plate geometry is incomplete.");
                // SLIDER_2X4 gives a 6-inch plate width; SLIDER_2X6 falls to the 7-inch width.
                double sliderPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                // Example with bottom = 3.5 and tan(phi) = 0.5: lapHeight = 1.75 + 1.5 * 0.5 =
                // 2.5.
                double lapHeight = bottom / 2.0 + 1.5 * Math.Tan(phi);
                // The slider reaches one eighth of the span, 30 inches for a 240-inch span. The
                // lap end steps back from that station by sliderDepth perpendicular to the top
                // chord. The join point then steps back 2 inches along the chord direction.
                double sliderReachX = span / 8.0;
                double lapEndX = sliderReachX - sliderDepth * Math.Sin(phi);
                double lapEndZ = Math.Tan(phi) * (sliderReachX - scarf) + bottom + sliderDepth * Math.Cos(phi);
                double joinX = lapEndX - 2.0 * Math.Cos(phi);
                double joinZ = lapEndZ - 2.0 * Math.Sin(phi);
                plates.Add(Plate("PLHL", scarf / 2.0, lapHeight, sliderPlateWidth, 3, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, lapHeight, sliderPlateWidth, 3, Math.PI / 2.0));
                plates.Add(Plate("PL8", datums.X8, bottom, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL12", datums.X12, bottom, 4, 2, Math.PI / 2.0));
                // PLSL lies along the left top chord at -phi; PLSR mirrors its X about the span
                // and uses +phi, sharing the same Z.
                plates.Add(Plate("PLSL", joinX, joinZ, 4, 3, -phi));
                plates.Add(Plate("PLSR", span - joinX, joinZ, 4, 3, phi));
                break;
            case "VERTICAL":
                // The stub height is the rise of the top-chord slope across one web depth,
                // measured from Z = 0. Example: webDepth 3.5 and tan(phi) 0.5 give 1.75, which is
                // the centre Z of PLHLT and PLHRT placed at the scarf end.
                double verticalStub = Math.Tan(phi) * geometry.WebDepthInches;
                plates.Add(Plate("PLHL", scarf / 2.0, bottom, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, bottom, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHLT", scarf, verticalStub, 4, 3, -phi));
                plates.Add(Plate("PLHRT", span - scarf, verticalStub, 4, 3, phi));
                plates.Add(Plate("PL8", datums.X8 + half, bottom, 5, 3, 0));
                plates.Add(Plate("PL12", datums.X12 - half, bottom, 5, 3, 0));
                break;
            default:
                throw new CommonTrussCalculationException(
                    $"Unsupported Double Howe heel type for metal plates: {geometry.HeelType}.");
        }

        // The peak plate is a square 4 by 4 plate at the peak point. PL2/PL3 are left-side plates
        // at -phi, and PL5/PL6 are their mirrors at +phi with the same Z datums.
        plates.Add(Plate("PL4", geometry.PeakXInches, geometry.PeakZInches, 4, 4, 0));
        plates.Add(Plate("PL2", datums.W4x2, datums.W4y3, 5, 3, -phi));
        plates.Add(Plate("PL3", datums.W2x2, datums.W2y3, 5, 3, -phi));
        plates.Add(Plate("PL5", datums.W2x2r, datums.W2y3, 5, 3, phi));
        plates.Add(Plate("PL6", datums.W4x2r, datums.W4y3, 5, 3, phi));
        // PL10 is the largest plate, 8 by 4 and unrotated, at datum X10 on the bottom chord.
        plates.Add(Plate("PL10", datums.X10, bottom, 8, 4, 0));
        plates.Add(Plate("PL9", datums.X9 + half, bottom, 5, 3, 0));
        plates.Add(Plate("PL11", datums.X11 - half, bottom, 5, 3, 0));

        return plates;
    }

    /// <summary>
    /// Rotation is in radians. Any NaN or infinite input, or a width or height of zero or less,
    /// throws an exception that names the plate, so a bad plate stops the whole calculation.
    /// </summary>
    private static CommonTrussMetalPlateSpec Plate(string name, double centerX, double centerZ,
        double width, double height, double rotation)
    {
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width)
            || !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0 || height <= 0)
        {
            throw new CommonTrussCalculationException(
                $"Double Howe metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
