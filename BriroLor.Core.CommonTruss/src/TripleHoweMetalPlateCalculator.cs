namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Calculates the metal connector plate layout for Triple Howe trusses: heel plates by heel type,
/// then a plate on the top chord at each vertical (W2, W4, W6 and their mirrors), the peak, the
/// king-post foot and the bottom-chord joints of the inner verticals.
/// </summary>
public static class TripleHoweMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(TripleHoweGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        // Panel points come from the Triple Howe datums (X16 = first panel point, X15 the second,
        // X14 the third; X11/X12 their right-hand mirrors), so the plates match the member outlines.
        var datums = TripleHoweCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();

        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomTop = geometry.BottomChordTopInches;
        var phi = geometry.PhiRadians;
        var halfWeb = geometry.WebDepthInches * 0.5;

        switch (geometry.HeelType)
        {
            case "STANDARD":
                plates.Add(Plate("PL1", scarf * 0.5, bottomTop * 0.5, 6, 4, 0));
                plates.Add(Plate("PL9", span - scarf * 0.5, bottomTop * 0.5, 6, 4, 0));
                plates.Add(Plate("PL10", span - datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                break;
            case "WEDGE":
                // Heels of 5 inches or less take a 4-inch-tall wedge plate; taller heels take 5.
                var wedgePlateHeight = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf * 0.5, bottomTop, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PLHR", span - scarf * 0.5, bottomTop, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PL10", span - datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                if (geometry.SliderDepthInches is not { } sliderDepth)
                {
                    throw new CommonTrussCalculationException("The Triple Howe slider plate geometry is incomplete.");
                }

                var sliderPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6 : 7;
                var bearingZ = bottomTop * 0.5 + 1.5 * Math.Tan(phi);
                // The Triple Howe slider reaches one tenth of the span, as in TripleHoweCalculator.
                var sliderX = span / 10.0;
                var sliderStartX = sliderX - sliderDepth * Math.Sin(phi);
                var sliderStartZ = Math.Tan(phi) * (sliderX - scarf) + bottomTop + sliderDepth * Math.Cos(phi);
                // The plate centre is moved 2 inches back along the top chord from the slider end.
                var sliderPlateX = sliderStartX - 2.0 * Math.Cos(phi);
                var sliderPlateZ = sliderStartZ - 2.0 * Math.Sin(phi);
                plates.Add(Plate("PLHL", scarf * 0.5, bearingZ, sliderPlateWidth, 3, Math.PI / 2));
                plates.Add(Plate("PLHR", span - scarf * 0.5, bearingZ, sliderPlateWidth, 3, Math.PI / 2));
                plates.Add(Plate("PL10", span - datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLSL", sliderPlateX, sliderPlateZ, 4, 3, -phi));
                plates.Add(Plate("PLSR", span - sliderPlateX, sliderPlateZ, 4, 3, phi));
                break;
            case "VERTICAL":
                // Strut plate height is the top chord rise over one web depth.
                var heelStrutHeight = Math.Tan(phi) * geometry.WebDepthInches;
                plates.Add(Plate("PLHL", scarf * 0.5, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf * 0.5, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHLT", scarf, heelStrutHeight, 4, 3, -phi));
                plates.Add(Plate("PLHRT", span - scarf, heelStrutHeight, 4, 3, phi));
                // The heel strut lands on the first panel, so its plates shift half a web outward.
                plates.Add(Plate("PL10", span - datums.X16 + halfWeb, bottomTop, 5, 3, 0));
                plates.Add(Plate("PL16", datums.X16 - halfWeb, bottomTop, 5, 3, 0));
                break;
            default:
                throw new CommonTrussCalculationException($"Unsupported Triple Howe heel type for metal plates: {geometry.HeelType}.");
        }

        // Web and peak plates are the same for every heel type.
        plates.Add(Plate("PL5", datums.X5, geometry.PeakZInches, 4, 4, 0));
        plates.Add(Plate("PL2", datums.W6x2, datums.W6y3, 5, 3, -phi));
        plates.Add(Plate("PL3", datums.W4x2, datums.W4y3, 5, 3, -phi));
        plates.Add(Plate("PL4", datums.W2x2, datums.W2y3, 5, 3, -phi));
        plates.Add(Plate("PL6", datums.W2x2r, datums.W2y3, 5, 3, phi));
        plates.Add(Plate("PL7", datums.W4x2r, datums.W4y3, 5, 3, phi));
        plates.Add(Plate("PL8", datums.W6x2r, datums.W6y3, 5, 3, phi));
        plates.Add(Plate("PL13", datums.X13, bottomTop, 8, 4, 0));
        plates.Add(Plate("PL11", datums.X11 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL12", datums.X12 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL14", datums.X14 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15", datums.X15 - halfWeb, bottomTop, 5, 3, 0));

        return plates;
    }

    private static CommonTrussMetalPlateSpec Plate(string name, double centerX, double centerZ, double width, double height, double rotation)
    {
        // Non-finite centres or angles, or a zero or negative size, fail the whole layout.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0 || height <= 0)
        {
            throw new CommonTrussCalculationException($"Triple Howe metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
