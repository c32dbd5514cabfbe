/*
 * Lays out the connector plates for a solved Quad Howe geometry. It first gets the web and
 * bottom-chord datums from QuadHoweCalculator.CalculateDatums, then adds heel and end plates
 * chosen by heel type, then a fixed set of peak, top-chord and bottom-chord plates that every
 * supported heel type shares. Right-hand plates mirror left-hand ones: x becomes span minus x and
 * the rotation changes sign. Each plate passes through Plate, which rejects non-finite or
 * non-positive values.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Calculates the metal connector plate layout for Quad Howe trusses.
/// </summary>
public static class QuadHoweMetalPlateCalculator
{
    /// <summary>
    /// The returned list has the heel-specific plates first (4 for standard and wedge, 6 for slider
    /// and vertical), then the 16 shared plates.
    /// </summary>
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(QuadHoweGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var datums = QuadHoweCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();

        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomTop = geometry.BottomChordTopInches;
        var phi = geometry.PhiRadians;
        // Bottom-chord plates at web datums are shifted half a web depth to one side of the datum;
        // a 3.5-inch web shifts them 1.75 inches.
        var halfWeb = geometry.WebDepthInches * 0.5;

        switch (geometry.HeelType)
        {
            case "STANDARD":
                plates.Add(Plate("PL1", scarf * 0.5, bottomTop * 0.5, 6, 4, 0));
                plates.Add(Plate("PL9", span - scarf * 0.5, bottomTop * 0.5, 6, 4, 0));
                plates.Add(Plate("PL10", span - datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                break;
            case "WEDGE":
                // A heel of exactly 5.0 inches still gets a 4-inch plate; 5.25 inches gets a
                // 5-inch plate.
                var wedgePlateHeight = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf * 0.5, bottomTop, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PLHR", span - scarf * 0.5, bottomTop, 4, wedgePlateHeight, 0));
                plates.Add(Plate("PL10", span - datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // The property pattern binds a non-null slider depth to sliderDepth; a null depth
                // stops here before any slider plate is computed.
                if (geometry.SliderDepthInches is not { } sliderDepth)
                {
                    throw new CommonTrussCalculationException("The Quad Howe slider plate geometry is incomplete.");
                }

                // The 2x4 slider gets a 6-inch heel plate and the 2x6 slider gets a 7-inch one.
                var sliderPlateHeight = geometry.HeelType == "SLIDER_2X4" ? 6 : 7;
                // The heel plate sits at half the bottom-chord top height, raised by 1.5·tan(phi);
                // with tan(phi) = 0.5 that rise is 0.75 inches.
                var heelPlateCenterZ = bottomTop * 0.5 + 1.5 * Math.Tan(phi);
                // The slider ends one tenth of the span from each end; a 240-inch span puts that
                // end at 24 inches.
                var sliderEndX = span / 10.0;
                // The corner is the point at sliderEndX on the line that rises at phi from (scarf,
                // bottomTop), moved sliderDepth along that line's normal (-sin phi, cos phi).
                var sliderCornerX = sliderEndX - sliderDepth * Math.Sin(phi);
                var sliderCornerZ = Math.Tan(phi) * (sliderEndX - scarf) + bottomTop + sliderDepth * Math.Cos(phi);
                // The slider plate centre is moved 2 inches back along the top chord direction
                // from the slider corner.
                var sliderPlateCenterX = sliderCornerX - 2.0 * Math.Cos(phi);
                var sliderPlateCenterZ = sliderCornerZ - 2.0 * Math.Sin(phi);
                // The rotation is a quarter turn, so the slider-size value passed as width is
                // turned on its side.
                plates.Add(Plate("PLHL", scarf * 0.5, heelPlateCenterZ, sliderPlateHeight, 3, Math.PI / 2));
                plates.Add(Plate("PLHR", span - scarf * 0.5, heelPlateCenterZ, sliderPlateHeight, 3, Math.PI / 2));
                plates.Add(Plate("PL10", span - datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PL16", datums.X4_16, bottomTop, 4, 2, Math.PI / 2.0));
                // The left slider plate is rotated by -phi; the right one is mirrored in x,
                // rotated by +phi and keeps the same z.
                plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4, 3, -phi));
                plates.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4, 3, phi));
                break;
            case "VERTICAL":
                // This is the top-chord rise over one web depth; with tan(phi) = 0.5 and a
                // 3.5-inch web it is 1.75 inches.
                var heelStrutHeight = Math.Tan(phi) * geometry.WebDepthInches;
                plates.Add(Plate("PLHL", scarf * 0.5, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf * 0.5, bottomTop, 4, 2, Math.PI / 2.0));
                plates.Add(Plate("PLHLT", scarf, heelStrutHeight, 4, 3, -phi));
                plates.Add(Plate("PLHRT", span - scarf, heelStrutHeight, 4, 3, phi));
                // For a vertical heel, PL10 and PL16 move half a web inward from their datums and
                // become unrotated 5×3 plates instead of rotated 4×2 plates.
                plates.Add(Plate("PL10", span - datums.X4_16 + halfWeb, bottomTop, 5, 3, 0));
                plates.Add(Plate("PL16", datums.X4_16 - halfWeb, bottomTop, 5, 3, 0));
                break;
            default:
                // An unknown heel type throws before any shared plate is added, so no partial list
                // is returned.
                throw new CommonTrussCalculationException($"Unsupported Quad Howe heel type for metal plates: {geometry.HeelType}.");
        }

        plates.Add(Plate("PL5", datums.X5, geometry.PeakZInches, 4, 4, 0));
        // The four left web-to-top-chord plates use -phi and pair with the mirrored datums (the
        // "r" fields) below, which share the same z datum and use +phi.
        plates.Add(Plate("PL2", datums.W6x2, datums.W6y3, 5, 3, -phi));
        plates.Add(Plate("PL2B", datums.W8x2, datums.W8y3, 5, 3, -phi));
        plates.Add(Plate("PL3", datums.W4x2, datums.W4y3, 5, 3, -phi));
        plates.Add(Plate("PL4", datums.W2x2, datums.W2y3, 5, 3, -phi));
        plates.Add(Plate("PL6", datums.W2x2r, datums.W2y3, 5, 3, phi));
        plates.Add(Plate("PL7", datums.W4x2r, datums.W4y3, 5, 3, phi));
        plates.Add(Plate("PL8", datums.W6x2r, datums.W6y3, 5, 3, phi));
        plates.Add(Plate("PL8B", datums.W8x2r, datums.W8y3, 5, 3, phi));
        plates.Add(Plate("PL13", datums.X13, bottomTop, 8, 4, 0));
        plates.Add(Plate("PL11", datums.X11 + halfWeb, bottomTop, 5, 3, 0));
        // PL11B mirrors PL15B: it sits at span − X16 plus half a web, where PL15B sits at X16
        // minus half a web.
        plates.Add(Plate("PL11B", span - datums.X16 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL12", datums.X12 + halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL14", datums.X14 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15", datums.X15 - halfWeb, bottomTop, 5, 3, 0));
        plates.Add(Plate("PL15B", datums.X16 - halfWeb, bottomTop, 5, 3, 0));

        return plates;
    }

    private static CommonTrussMetalPlateSpec Plate(string name, double centerX, double centerZ, double width, double height, double rotation)
    {
        // Coordinates become NaN or infinite when a tangent or datum blows up. Rotation is only
        // checked for finiteness, while width and height must also be positive.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0 || height <= 0)
        {
            throw new CommonTrussCalculationException($"Quad Howe metal connector plate {name} is invalid.");
        }

        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
