/*
 * Builds the list of metal connector plates for a Triple Fink truss from its geometry. Datums come
 * first from TripleFinkCalculator.CalculateDatums. The heel type string then picks the heel plates
 * and the PL2/PL8 pair. After that, the peak, top chord and bottom chord plates shared by every
 * supported heel type are appended. Every plate passes through Plate, so a single non-finite value
 * aborts the whole list with CommonTrussCalculationException.
 */
namespace BriroLor.Core.CommonTruss;

public static class TripleFinkMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(TripleFinkGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        TripleFinkDatums datums = TripleFinkCalculator.CalculateDatums(geometry);
        List<CommonTrussMetalPlateSpec> plates = [];
        double span = geometry.SpanInches;
        double scarf = geometry.ScarfTotalInches;
        double bottomTop = geometry.BottomChordTopInches;
        double phi = geometry.PhiRadians;
        // Tilt of the web from datum 2 down to X15 on the bottom chord top. If Y2 equals the
        // bottom chord top, Atan returns plus or minus pi/2; it is NaN only if X15 also equals X2.
        double webAngle = Math.Atan((datums.X15 - datums.X2) / (datums.Y2 - bottomTop));

        // The heel type is matched by exact string. An unknown value throws before any shared
        // plates are added.
        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Each right-side plate mirrors its left partner about the span: x becomes span
                // minus x, and any rotation flips sign.
                plates.Add(Plate("PL1", scarf / 2.0, bottomTop / 2.0, 5.0, 3.0, 0.0));
                plates.Add(Plate("PL9", span - scarf / 2.0, bottomTop / 2.0, 5.0, 3.0, 0.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -webAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, webAngle));
                break;
            case "WEDGE":
                // A heel of exactly 5 inches still gets the 4-inch plate; only taller heels get 5.
                double wedgePlateHeight = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf / 2.0, bottomTop, 4.0, wedgePlateHeight, 0.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, bottomTop, 4.0, wedgePlateHeight, 0.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -webAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, webAngle));
                break;
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                // A missing slider depth throws rather than falling back to a default placement.
                if (geometry.SliderDepthInches is not double sliderDepth) throw new CommonTrussCalculationException("The Triple Fink slider plate geometry is incomplete.");
                double heelPlateWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                // The heel plate centre sits 1.5 times tan(phi) above half the bottom chord top,
                // and the plate is stood upright at pi/2.
                double heelPlateCenterZ = bottomTop / 2.0 + 1.5 * Math.Tan(phi);
                // The slider ends at one eighth of the span; for example, a 240-inch span gives 30
                // inches.
                double sliderEndX = span / 8.0;
                // The corner is found by stepping sliderDepth off the top chord line along its
                // normal, (-sin phi, cos phi).
                double sliderCornerX = sliderEndX - sliderDepth * Math.Sin(phi);
                double sliderCornerZ = Math.Tan(phi) * (sliderEndX - scarf) + bottomTop + sliderDepth * Math.Cos(phi);
                // The plate centre is then moved 2 inches down-slope along the chord direction,
                // (cos phi, sin phi).
                double sliderX = sliderCornerX - 2.0 * Math.Cos(phi);
                double sliderZ = sliderCornerZ - 2.0 * Math.Sin(phi);
                plates.Add(Plate("PLHL", scarf / 2.0, heelPlateCenterZ, heelPlateWidth, 3.0, Math.PI / 2.0));
                plates.Add(Plate("PLHR", span - scarf / 2.0, heelPlateCenterZ, heelPlateWidth, 3.0, Math.PI / 2.0));
                plates.Add(Plate("PL2", datums.X2, datums.Y2, 2.0, 4.0, -webAngle));
                plates.Add(Plate("PL8", datums.X8, datums.Y2, 2.0, 4.0, webAngle));
                plates.Add(Plate("PLSL", sliderX, sliderZ, 4.0, 3.0, -phi));
                plates.Add(Plate("PLSR", span - sliderX, sliderZ, 4.0, 3.0, phi));
                break;
            case "VERTICAL":
                // Vertical heels get a plate at the full scarf on the chord top. They also get an
                // upright upper plate at half the scarf, raised tan(phi) times that distance.
                plates.Add(Plate("PLHL", scarf, bottomTop, 5.0, 4.0, 0.0));
                plates.Add(Plate("PLHR", span - scarf, bottomTop, 5.0, 4.0, 0.0));
                plates.Add(Plate("PLHLT", scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4.0, 2.0, Math.PI / 2.0));
                plates.Add(Plate("PLHRT", span - scarf / 2.0, scarf / 2.0 * Math.Tan(phi), 4.0, 2.0, Math.PI / 2.0));
                // Here PL2 and PL8 sit at the W6 datum and follow the top chord angle instead of
                // the web angle.
                plates.Add(Plate("PL2", datums.W6x3, datums.W6y3, 5.0, 4.0, -phi));
                plates.Add(Plate("PL8", span - datums.W6x3, datums.W6y3, 5.0, 4.0, phi));
                break;
            default:
                throw new CommonTrussCalculationException($"Unsupported Triple Fink heel type for metal plates: {geometry.HeelType}.");
        }

        // PL5 sits at the peak height. Each top chord pair shares one height and takes mirrored
        // rotations of minus and plus phi. PL10 to PL15 lie unrotated on the bottom chord top.
        plates.Add(Plate("PL5", datums.X5, geometry.PeakZInches, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL4", datums.X4, datums.Y4, 4.0, 4.0, -phi));
        plates.Add(Plate("PL6", datums.X6, datums.Y4, 4.0, 4.0, phi));
        plates.Add(Plate("PL3", datums.X3, datums.Y3, 4.0, 4.0, -phi));
        plates.Add(Plate("PL7", datums.X7, datums.Y3, 4.0, 4.0, phi));
        plates.Add(Plate("PL10", datums.X10, bottomTop, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL11", datums.X11, bottomTop, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL12", datums.X12, bottomTop, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL13", datums.X13, bottomTop, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL14", datums.X14, bottomTop, 4.0, 4.0, 0.0));
        plates.Add(Plate("PL15", datums.X15, bottomTop, 4.0, 4.0, 0.0));
        return plates;
    }

    private static CommonTrussMetalPlateSpec Plate(string name, double centerX, double centerZ, double width, double height, double rotation)
    {
        // A NaN web angle or any other non-finite datum is caught here, and the error names the
        // plate.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ) || !double.IsFinite(width) || !double.IsFinite(height) || !double.IsFinite(rotation) || width <= 0.0 || height <= 0.0)
        {
            throw new CommonTrussCalculationException($"Triple Fink metal connector plate {name} is invalid.");
        }
        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
