/*
 * Builds the list of metal connector plates for a Mod Fan truss. It first derives the node datums
 * from the geometry through ModFanCalculator.CalculateDatums. It then adds the heel plates chosen
 * by the HeelType string, followed by the web and bottom chord plates that every heel shares.
 * Right-hand plates mirror left ones at span minus x, with the rotation negated. Plate checks each
 * spec, so one non-finite or non-positive value aborts the whole list.
 */
namespace BriroLor.Core.CommonTruss;

public static class ModFanMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(ModFanGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        double span = geometry.SpanInches;
        double scarf = geometry.ScarfTotalInches;
        double chordTop = geometry.BottomChordTopInches;
        double phi = geometry.PhiRadians;
        ModFanDatums datums = ModFanCalculator.CalculateDatums(geometry);
        // This is the web angle measured from vertical, as run over rise; a run of 10 over a rise
        // of 10 gives pi/4. When both are zero the result is NaN, and Plate rejects it.
        double topAngle = Math.Atan((datums.X12 - datums.X2) / (datums.Y2 - chordTop));

        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Standard heel plates sit midway along the scarf and halfway up to the chord top.
                plates.Add(Plate("PL1", scarf / 2.0, chordTop / 2.0, 5.0, 3.0, 0.0));
                plates.Add(Plate("PL9", span - scarf / 2.0, chordTop / 2.0, 5.0, 3.0, 0.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -topAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, topAngle));
                break;
            case "WEDGE":
                // A heel height of exactly 5.0 still gets the 4 inch plate.
                double wedgePlateHeight = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf / 2.0, chordTop, 4.0, wedgePlateHeight, 0.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, chordTop, 4.0, wedgePlateHeight, 0.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -topAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, topAngle));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A missing slider depth throws before any plate is built.
                double sliderDepth = geometry.SliderDepthInches
                                     ?? throw new CommonTrussCalculationException("The Mod Fan slider plate geometry is incomplete.");
                double heelPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                // The heel plate centre is raised 1.5·tan(phi) above the chord's mid-height.
                double heelCenterZ = chordTop / 2.0 + 1.5 * Math.Tan(phi);
                const double heelPlateHeight = 3.0;
                // The slider ends at one eighth of the span; for a 240 inch span that is 30
                // inches from the left end.
                double sliderEndX = span / 8.0;
                // The outer end is offset by the slider depth along the normal to the chord slope
                // at sliderEndX. With phi = 0 it lies at (sliderEndX, chordTop + depth).
                double slideOuterEndX = sliderEndX - sliderDepth * Math.Sin(phi);
                double slideOuterEndZ = Math.Tan(phi) * (sliderEndX - scarf)
                                        + chordTop + sliderDepth * Math.Cos(phi);
                // The centre is moved 2 inches back along the slope, which is half the 4 inch
                // plate width.
                double slideCenterX = slideOuterEndX - 2.0 * Math.Cos(phi);
                double slideCenterZ = slideOuterEndZ - 2.0 * Math.Sin(phi);
                // A rotation of pi/2 stands the heel plates upright.
                plates.Add(Plate("PLHL", scarf / 2.0, heelCenterZ, heelPlateWidth, heelPlateHeight, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, heelCenterZ, heelPlateWidth, heelPlateHeight, Math.PI / 2.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -topAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, topAngle));
                plates.Add(Plate("PLSL", slideCenterX, slideCenterZ, 4.0, 3.0, -phi));
                plates.Add(Plate("PLSR", span - slideCenterX, slideCenterZ, 4.0, 3.0, phi));
                break;
            case "VERTICAL":
                // Vertical heel plates sit at the full scarf length, not at half of it.
                plates.Add(Plate("PLHL", scarf, chordTop, 5.0, 4.0, 0.0));
                plates.Add(Plate("PLHR", span - scarf, chordTop, 5.0, 4.0, 0.0));
                // The Z value is the height of the slope line at half the scarf.
                plates.Add(Plate("PLHLT", scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4.0, 2.0, Math.PI / 2.0));
                plates.Add(Plate("PLHRT", span - scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4.0, 2.0, Math.PI / 2.0));
                // Vertical heels place the web plates at the W4 datum and rotate them by phi
                // rather than by topAngle.
                plates.Add(Plate("PL2", datums.W4x3, datums.W4y3, 5.0, 4.0, -phi));
                plates.Add(Plate("PL8", span - datums.W4x3, datums.W4y3, 5.0, 4.0, phi));
                break;
            default:
                // Unknown heel types throw here, so no partial list is returned.
                throw new CommonTrussCalculationException(
                    $"Unsupported Mod Fan heel type for metal plates: {geometry.HeelType}.");
        }

        plates.Add(Plate("PL5", datums.X5, geometry.PeakZInches, 4.0, 4.0, 0.0));
        // Every heel style adds its own mirror web plate PL8 above, so this is the only PL4 in the
        // result.
        plates.Add(Plate("PL4", datums.X4, datums.Y4, 4.0, 4.0, -phi));
        plates.Add(Plate("PL6", datums.X6, datums.Y4, 4.0, 4.0, phi));
        // These web plates stand upright, like the heel plates.
        plates.Add(Plate("PL3", datums.X3, datums.Y3, 4.0, 2.0, Math.PI / 2.0));
        plates.Add(Plate("PL7", datums.X7, datums.Y3, 4.0, 2.0, Math.PI / 2.0));
        // The bottom chord plates are centred at the chord top, under the X7, X3 and X5 nodes.
        plates.Add(Plate("PL10", datums.X7, chordTop, 8.0, 4.0, 0.0));
        plates.Add(Plate("PL12", datums.X3, chordTop, 8.0, 4.0, 0.0));
        plates.Add(Plate("PL11", datums.X5, chordTop, 8.0, 4.0, 0.0));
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
        // This catches NaN or infinite values coming from the datums or the trigonometry, along
        // with zero or negative plate sizes.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ)
            || !double.IsFinite(width) || !double.IsFinite(height)
            || !double.IsFinite(rotation) || width <= 0.0 || height <= 0.0)
        {
            throw new CommonTrussCalculationException($"Mod Fan metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
