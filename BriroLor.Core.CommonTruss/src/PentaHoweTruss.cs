/*
 * Holds a solved Penta Howe truss's dimensions and member profiles and turns them into metal
 * connector plate placements. The plate calculator reads the geometry and takes datum positions
 * from PentaHoweCalculator. It adds heel plates chosen by HeelType, then a fixed set of peak, web
 * and bottom chord plates. Right-hand plates mirror left-hand ones at span minus x, with the
 * rotation sign flipped. Every plate goes through one validation helper before the list is
 * returned.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class PentaHoweGeometry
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
    /// <summary>
    /// Optional depths. The slider branch of the plate calculator throws when SliderDepthInches is
    /// null.
    /// </summary>
    public double? WedgeDepthInches { get; init; }
    public double? SliderDepthInches { get; init; }
    public required IReadOnlyList<CommonTrussMemberProfile> NormalMembers { get; init; }
    public required CommonTrussOuterGeometry SharedOuterGeometry { get; init; }

    public CommonTrussMemberProfile Member(string name)
    {
        // Ordinal, case-sensitive match on the profile name. First throws
        // InvalidOperationException when no profile matches, and returns the earliest one when
        // names repeat.
        return NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));
    }

    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters)
    {
        // Gable geometry is built from the shared outer outline, not from NormalMembers.
        return CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
    }
}

public static class PentaHoweMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(PentaHoweGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // Positions such as X5_16 and W6x2 come from PentaHoweCalculator's datums rather than
        // being recomputed here.
        var datum = PentaHoweCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        // Bottom chord plates are shifted by half the web depth, plus on one side and minus on the
        // other. A 3.5 in web gives 1.75 in.
        var halfWeb = geometry.WebDepthInches / 2d;
        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomTop = geometry.BottomChordTopInches;
        var phi = geometry.PhiRadians;

        // HeelType is matched against exact, case-sensitive strings, and any other value falls to
        // the default and throws.
        switch (geometry.HeelType)
        {
            case "STANDARD":
                plates.Add(Plate("PL1", scarf / 2d, bottomTop / 2d, 7, 5, 0));
                plates.Add(Plate("PL9", span - scarf / 2d, bottomTop / 2d, 7, 5, 0));
                plates.Add(Plate("PL10", span - datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                plates.Add(Plate("PL16", datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                break;

            case "WEDGE":
            {
                // Heels up to 5 in get a 4 in tall plate and taller heels get a 5 in plate, so 5.0
                // gives 4 and 5.5 gives 5.
                var height = geometry.HeelHeightInches <= 5d ? 4d : 5d;
                plates.Add(Plate("PLHL", scarf / 2d, bottomTop, 4, height, 0d));
                plates.Add(Plate("PLHR", span - scarf / 2d, bottomTop, 4, height, 0d));
                plates.Add(Plate("PL10", span - datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                plates.Add(Plate("PL16", datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                break;
            }

            case "VERTICAL":
            {
                // Rise of the slope across one web depth: with tan(phi) = 0.5 and a 3.5 in web
                // this is 1.75 in.
                var heelTopZ = Math.Tan(phi) * geometry.WebDepthInches;
                plates.Add(Plate("PLHL", scarf / 2d, bottomTop, 4, 2, Math.PI / 2d));
                plates.Add(Plate("PLHR", span - scarf / 2d, bottomTop, 4, 2, Math.PI / 2d));
                // Left top plates turn by -phi and right ones by +phi, so they mirror the two
                // slopes.
                plates.Add(Plate("PLHLT", scarf, heelTopZ, 4, 3, -phi));
                plates.Add(Plate("PLHRT", span - scarf, heelTopZ, 4, 3, phi));
                plates.Add(Plate("PL10", span - datum.X5_16 + halfWeb, bottomTop, 5, 3, 0));
                plates.Add(Plate("PL16", datum.X5_16 - halfWeb, bottomTop, 5, 3, 0));
                break;
            }

            case "SLIDER_2X4" or "SLIDER_2X6":
            {
                // Checked before use so a missing depth raises the truss calculation exception
                // instead of a generic InvalidOperationException from Value.
                if (!geometry.SliderDepthInches.HasValue)
                {
                    throw new CommonTrussCalculationException("The Penta Howe slider plate geometry is incomplete.");
                }

                var slider = geometry.SliderDepthInches.Value;
                var width = geometry.HeelType == "SLIDER_2X4" ? 6d : 7d;
                var plateCenterZ = bottomTop / 2d + 1.5 * Math.Tan(phi);
                var topMemberFaceX = span / 10d;
                // The corner starts on the line z = bottomTop + tan(phi)(x - scarf) at x = span/10
                // (24 in for a 240 in span). It is then pushed the slider depth along that line's
                // normal (-sin phi, cos phi).
                var sliderCornerX = topMemberFaceX - slider * Math.Sin(phi);
                var sliderCornerZ = Math.Tan(phi) * (topMemberFaceX - scarf) + bottomTop + slider * Math.Cos(phi);
                // The plate centre steps 2 in back down the slope, along (cos phi, sin phi).
                var sliderPlateCenterX = sliderCornerX - 2d * Math.Cos(phi);
                var sliderPlateCenterZ = sliderCornerZ - 2d * Math.Sin(phi);
                plates.Add(Plate("PLHL", scarf / 2d, plateCenterZ, width, 3, Math.PI / 2d));
                plates.Add(Plate("PLHR", span - scarf / 2d, plateCenterZ, width, 3, Math.PI / 2d));
                plates.Add(Plate("PL10", span - datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                plates.Add(Plate("PL16", datum.X5_16, bottomTop, 4, 2, Math.PI / 2d));
                plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4, 3, -phi));
                // The right slider plate reuses the left Z and mirrors X about the span.
                plates.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4, 3, phi));
                break;
            }

            default:
                throw new CommonTrussCalculationException(
                    $"Unsupported Penta Howe heel type for metal plates: {geometry.HeelType}.");
        }

        // Plates shared by all heel types are appended after the heel-specific ones, so the
        // returned list always begins with the heel plates.
        plates.Add(Plate("PL5", datum.X5, geometry.PeakZInches, 4, 4, 0d));
        plates.Add(Plate("PL2", datum.W6x2, datum.W6y3, 5, 3, -phi));
        plates.Add(Plate("PL2B", datum.W8x2, datum.W8y3, 5, 3, -phi));
        plates.Add(Plate("PL2C", datum.W10x2, datum.W10y3, 5, 3, -phi));
        plates.Add(Plate("PL3", datum.W4x2, datum.W4y3, 5, 3, -phi));
        plates.Add(Plate("PL4", datum.W2x2, datum.W2y3, 5, 3, -phi));
        plates.Add(Plate("PL6", datum.W2x2r, datum.W2y3, 5, 3, phi));
        plates.Add(Plate("PL7", datum.W4x2r, datum.W4y3, 5, 3, phi));
        plates.Add(Plate("PL8", datum.W6x2r, datum.W6y3, 5, 3, phi));
        plates.Add(Plate("PL8B", datum.W8x2r, datum.W8y3, 5, 3, phi));
        plates.Add(Plate("PL8C", datum.W10x2r, datum.W10y3, 5, 3, phi));
        plates.Add(Plate("PL13", datum.X13, bottomTop, 8, 4, 0));
        plates.Add(Plate("PL11", datum.X11 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL11B", span - datum.X16 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL11C", span - datum.X4_16 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL12", datum.X12 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL14", datum.X14 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15", datum.X15 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15B", datum.X16 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15C", datum.X4_16 - halfWeb, bottomTop, 5, 3, 0));

        return plates;
    }

    private static CommonTrussMetalPlateSpec Plate(
        string name,
        double centerX,
        double centerZ,
        double width,
        double height,
        double rotation)
    {
        // Rejects NaN or infinite coordinates, sizes or rotation, and zero or negative sizes, so
        // one bad datum fails the whole calculation instead of yielding a malformed plate.
        if (
            !double.IsFinite(centerX)
            || !double.IsFinite(centerZ)
            || !double.IsFinite(width)
            || !double.IsFinite(height)
            || !double.IsFinite(rotation)
            || width <= 0d
            || height <= 0d)
        {
            // The message names the plate, which identifies the datum or branch that produced the
            // bad value.
            throw new CommonTrussCalculationException(
                $"Penta Howe metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
