/*
 * Turns a resolved Fan truss geometry into named connector plate specs. FanGeometry holds the Fan
 * truss dimensions, its member profiles and a shared outer outline that is reused for gable
 * calculation. FanMetalPlateCalculator.Calculate gets datum points from
 * FanCalculator.CalculateDatums and derives one web plate angle from them. It then adds heel
 * plates chosen by HeelType, and finally the peak, web and bottom-chord plates that every
 * supported heel type shares. Each plate passes through Plate, which throws
 * CommonTrussCalculationException on non-finite values or a non-positive size.
 */
namespace BriroLor.Core.CommonTruss;

public sealed class FanGeometry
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
    /// Matches names exactly and case-sensitively; First throws InvalidOperationException when no
    /// member matches, and with duplicate names the earliest in NormalMembers wins.
    /// </summary>
    public CommonTrussMemberProfile Member(string name) =>
        NormalMembers.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Passes SharedOuterGeometry to the gable calculator, so the gable is built on the same outer
    /// outline as this truss.
    /// </summary>
    public CommonTrussGableGeometry CalculateSharedGable(CommonTrussParameters parameters) =>
        CommonTrussGableCalculator.Calculate(SharedOuterGeometry, parameters);
}

public static class FanMetalPlateCalculator
{
    /// <summary>
    /// Tolerance below which the plate rise counts as zero.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(FanGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var plates = new List<CommonTrussMetalPlateSpec>();
        double span = geometry.SpanInches;
        double scarf = geometry.ScarfTotalInches;
        double baseZ = geometry.BottomChordTopInches;
        double phi = geometry.PhiRadians;
        FanDatums datums = FanCalculator.CalculateDatums(geometry);
        // For example, Y2 = 30 and baseZ = 10 give a rise of 20; with X9 − X2 = 10 the angle is
        // atan(0.5) ≈ 0.464 rad.
        double plateDeltaZ = datums.Y2 - baseZ;
        if (!double.IsFinite(plateDeltaZ) || Math.Abs(plateDeltaZ) <= Epsilon)
        {
            throw new CommonTrussCalculationException("The Fan TC-web plate angle is invalid.");
        }
        // Angle is the run X9−X2 over the rise Y2−baseZ, so a zero rise is rejected above before
        // the divide; the same magnitude is mirrored as −angle at PL2 and +angle at PL6.
        double plateAngle = Math.Atan((datums.X9 - datums.X2) / plateDeltaZ);

        // Matching is exact and case-sensitive; any other string falls to default and throws.
        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Right-hand plates mirror the left ones about the span by using span − x at the
                // same height.
                plates.Add(Plate("PL1", scarf / 2d, baseZ / 2d, 5d, 3d, 0d));
                plates.Add(Plate("PL7", span - (scarf / 2d), baseZ / 2d, 5d, 3d, 0d));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2d, 4d, -plateAngle));
                plates.Add(Plate("PL6", datums.X6, datums.Y2, 2d, 4d, plateAngle));
                break;
            case "WEDGE":
                // A heel height of 5 gives a 4-inch plate, and 5.5 gives a 5-inch plate.
                double wedgePlateHeight = geometry.HeelHeightInches <= 5d ? 4d : 5d;
                plates.Add(Plate("PLHL", scarf / 2d, baseZ, 4d, wedgePlateHeight, 0d));
                plates.Add(Plate("PLHR", span - (scarf / 2d), baseZ, 4d, wedgePlateHeight, 0d));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2d, 4d, -plateAngle));
                plates.Add(Plate("PL6", datums.X6, datums.Y2, 2d, 4d, plateAngle));
                break;
            case "VERTICAL":
                plates.Add(Plate("PLHL", scarf, baseZ, 5d, 4d, 0d));
                plates.Add(Plate("PLHR", span - scarf, baseZ, 5d, 4d, 0d));
                // The top heel plates sit on a line of slope phi through the origin at half the
                // scarf, turned a quarter turn.
                plates.Add(Plate("PLHLT", scarf / 2d, (scarf / 2d) * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                plates.Add(Plate("PLHRT", span - (scarf / 2d), (scarf / 2d) * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                // These web plates use the W3 datums instead of X2/Y2 and are tilted by the pitch
                // angle phi, mirrored at PL6.
                plates.Add(Plate("PL2", datums.W3x3, datums.W3y3, 5d, 4d, -phi));
                plates.Add(Plate("PL6", span - datums.W3x3, datums.W3y3, 5d, 4d, phi));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // Slider heels need SliderDepthInches; a null depth reaches the else branch and
                // throws.
                if (geometry.SliderDepthInches is { } sliderDepth)
                {
                    double sliderPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6d : 7d;
                    double heelPlateCenterZ = (baseZ / 2d) + 1.5d * Math.Tan(phi);
                    // The bearing point is one eighth of the span; a 240-inch span gives 30.
                    double bearingX = span / 8d;
                    // Offsets the top-chord line z = tan(phi)·(x − scarf) + baseZ by sliderDepth
                    // along its normal (−sin phi, cos phi) to reach the slider's top edge.
                    double sliderTopX = bearingX - (sliderDepth * Math.Sin(phi));
                    double sliderTopZ = (Math.Tan(phi) * (bearingX - scarf)) + baseZ + (sliderDepth * Math.Cos(phi));
                    // Steps 2 inches back down the chord direction (cos phi, sin phi) to place the
                    // plate centre.
                    double sliderPlateCenterX = sliderTopX - (2d * Math.Cos(phi));
                    double sliderPlateCenterZ = sliderTopZ - (2d * Math.Sin(phi));
                    plates.Add(Plate("PLHL", scarf / 2d, heelPlateCenterZ, sliderPlateWidth, 3d, Math.PI / 2d));
                    plates.Add(Plate("PLHR", span - (scarf / 2d), heelPlateCenterZ, sliderPlateWidth, 3d, Math.PI / 2d));
                    plates.Add(Plate("PL2", datums.X2, datums.Y2, 2d, 4d, -plateAngle));
                    plates.Add(Plate("PL6", datums.X6, datums.Y2, 2d, 4d, plateAngle));
                    plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4d, 3d, -phi));
                    // The right slider plate keeps the same height, mirrors x about the span and
                    // flips the rotation sign.
                    plates.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4d, 3d, phi));
                }
                else
                {
                    throw new CommonTrussCalculationException("Fan slider plate geometry is incomplete.");
                }
                break;
            default:
                throw new CommonTrussCalculationException("Unsupported Fan heel type for metal plates: " + geometry.HeelType + ".");
        }

        // These shared plates are appended after the heel-specific ones, so the heel plates always
        // come first in the list.
        plates.Add(Plate("PL4", geometry.PeakXInches, geometry.PeakZInches, 4d, 4d, 0d));
        plates.Add(Plate("PL3", datums.X3, datums.Y3, 4d, 2d, Math.PI / 2d));
        plates.Add(Plate("PL5", datums.X5, datums.Y3, 4d, 2d, Math.PI / 2d));
        // PL8 and PL9 sit on the bottom-chord top under the X5 and X3 web datums.
        plates.Add(Plate("PL8", datums.X5, baseZ, 8d, 4d, 0d));
        plates.Add(Plate("PL9", datums.X3, baseZ, 8d, 4d, 0d));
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
        // A NaN or infinity from any upstream trigonometry, or a zero or negative size, makes the
        // whole calculation fail, naming the plate.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width)
            || !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0d || height <= 0d)
        {
            throw new CommonTrussCalculationException("Fan metal connector plate " + name + " is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
