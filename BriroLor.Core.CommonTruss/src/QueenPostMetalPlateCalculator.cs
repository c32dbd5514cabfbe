/*
 * Places the metal connector plates of a queen post truss, each as a name, center, width, height
 * and rotation. Calculate gets datum points from QueenPostCalculator.CalculateDatums, adds the
 * plates for the heel type, then the crown and bottom-center plates. Right-side plates mirror left
 * ones through x' = span - x, and the sloped ones also flip their rotation's sign. Every plate
 * passes through Plate, which throws CommonTrussCalculationException on bad values.
 */
namespace BriroLor.Core.CommonTruss;

public static class QueenPostMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(QueenPostGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var specs = new List<CommonTrussMetalPlateSpec>();
        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomZ = geometry.BottomChordTopInches;
        var crownX = geometry.PeakXInches;
        var crownZ = geometry.PeakZInches;
        var phi = geometry.PhiRadians;
        var datums = QueenPostCalculator.CalculateDatums(geometry);
        // The queen plate rotation is atan(dx/dz), where dz is the height of datum Y2 above the
        // bottom chord top. A zero dz would divide by zero, so it is checked first; dx 6 and dz 6
        // give π/4.
        var queenDenominator = datums.Y2 - bottomZ;
        EnsureDenominator(queenDenominator, "Queen TC/web plate rotation");
        var queenSlope = Math.Atan((datums.Kpx4 - datums.X2) / queenDenominator);

        switch (geometry.HeelType)
        {
            case "STANDARD":
                specs.Add(Plate("PL1", scarf / 2, bottomZ / 2, 5, 3, 0));
                specs.Add(Plate("PL5", span - scarf / 2, bottomZ / 2, 5, 3, 0));
                specs.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -queenSlope));
                specs.Add(Plate("PL4", span - datums.X2, datums.Y2, 2, 4, queenSlope));
                break;

            case "WEDGE":
                // Heels of 5 inches or less get 4-inch-tall plates and taller heels get 5-inch
                // plates, so 5.0 gives 4 and 5.25 gives 5.
                var wedgePlateHeight = geometry.HeelHeightInches <= 5 ? 4.0 : 5.0;
                specs.Add(Plate("PLHL", scarf / 2, bottomZ, 4, wedgePlateHeight, 0));
                specs.Add(Plate("PLHR", span - scarf / 2, bottomZ, 4, wedgePlateHeight, 0));
                specs.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -queenSlope));
                specs.Add(Plate("PL4", span - datums.X2, datums.Y2, 2, 4, queenSlope));
                break;

            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A slider heel without a slider depth cannot be placed, so it throws here instead
                // of computing NaN.
                if (geometry.SliderDepthInches is not { } sliderDepth)
                    throw new CommonTrussCalculationException("Queen Post slider plate geometry is incomplete.");
                var heelPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                var heelPlateCenterZ = bottomZ / 2 + 1.5 * Math.Tan(phi);
                var sliderEndX = span / 8;
                // The corner is taken from the pitch line z = tan(phi)(x - scarf) + bottomZ at x =
                // span/8, offset by sliderDepth perpendicular to that line. With phi = 0 this
                // gives x = span/8 and z = bottomZ + depth.
                var sliderCornerX = sliderEndX - sliderDepth * Math.Sin(phi);
                var sliderCornerZ = Math.Tan(phi) * (sliderEndX - scarf) + bottomZ +
                                    sliderDepth * Math.Cos(phi);
                // The plate center sits 2 inches back down the slope from that corner.
                var sliderPlateCenterX = sliderCornerX - 2 * Math.Cos(phi);
                var sliderPlateCenterZ = sliderCornerZ - 2 * Math.Sin(phi);
                specs.Add(Plate("PLHL", scarf / 2, heelPlateCenterZ, heelPlateWidth, 3, Math.PI / 2));
                specs.Add(Plate("PLHR", span - scarf / 2, heelPlateCenterZ, heelPlateWidth, 3, Math.PI / 2));
                specs.Add(Plate("PL2", datums.X2, datums.Y2, 2, 4, -queenSlope));
                specs.Add(Plate("PL4", span - datums.X2, datums.Y2, 2, 4, queenSlope));
                specs.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4, 3, -phi));
                specs.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4, 3, phi));
                break;

            case "VERTICAL":
                // Vertical heels put their plates at the full scarf, not half of it, and their
                // queen plates follow the top-chord pitch phi rather than the queen slope.
                specs.Add(Plate("PLHL", scarf, bottomZ, 5, 4, 0));
                specs.Add(Plate("PLHR", span - scarf, bottomZ, 5, 4, 0));
                // These top plates sit on a line that rises at phi from height zero at x = 0.
                specs.Add(Plate("PLHLT", scarf / 2, scarf / 2 * Math.Tan(phi), 4, 2, Math.PI / 2));
                specs.Add(Plate("PLHRT", span - scarf / 2, scarf / 2 * Math.Tan(phi), 4, 2, Math.PI / 2));
                specs.Add(Plate("PL2", datums.Cwx4, datums.Cwy4, 5, 4, -phi));
                specs.Add(Plate("PL4", span - datums.Cwx4, datums.Cwy4, 5, 4, phi));
                break;

            default:
                throw new CommonTrussCalculationException(
                    $"Unsupported Queen Post heel type for metal plates: {geometry.HeelType}.");
        }

        // Every supported heel gets these two plates; unknown heel types have already thrown in
        // the default case.
        specs.Add(Plate("PL3", crownX, crownZ, 4, 4, 0));
        specs.Add(Plate("PL6", crownX, bottomZ, 7, 4, 0));
        return specs;
    }

    private static CommonTrussMetalPlateSpec Plate(
        string name, double centerX, double centerZ, double width, double height, double rotation)
    {
        // NaN or infinite inputs, or a width or height of zero or less, reject the plate.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width) ||
            !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0 || height <= 0)
        {
            throw new CommonTrussCalculationException($"Queen Post metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }

    private static void EnsureDenominator(double value, string name)
    {
        // Values within 1e-9 of zero count as zero.
        if (!double.IsFinite(value) || Math.Abs(value) <= 1e-9)
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
    }
}
