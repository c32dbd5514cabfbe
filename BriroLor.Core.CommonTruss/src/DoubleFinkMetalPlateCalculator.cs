/*
 * Builds the metal connector plate specs for a Double Fink truss from its geometry. It first gets
 * panel datums from DoubleFinkCalculator.CalculateDatums, then adds heel plates chosen by the heel
 * type, then the peak, top-chord and bottom-chord plates that every heel type shares. Each plate
 * is centred at an X and Z position with a width, a height and a rotation in radians. Every plate
 * goes through Plate, so one non-finite datum makes the whole call throw rather than return a
 * partial list.
 */
using System;
using System.Collections.Generic;
namespace BriroLor.Core.CommonTruss;
public static class DoubleFinkMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(DoubleFinkGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        DoubleFinkDatums d = DoubleFinkCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        double span = geometry.SpanInches,
               scarfTotal = geometry.ScarfTotalInches,
               bottomChordTop = geometry.BottomChordTopInches,
               phi = geometry.PhiRadians;
        // Angle of the line from the PL2 datum to X11 at the bottom-chord top, measured from
        // vertical; PL2 and PL6 use it with opposite signs so the two sides mirror.
        double w4Rotation = Math.Atan((d.X11 - d.X2) / (d.Y2 - bottomChordTop));
        // Matching on the heel type is exact and case-sensitive; lowercase or unknown values, and
        // null, reach the default branch and throw.
        switch (geometry.HeelType)
        {
            case "STANDARD":
                plates.Add(Plate("PL1", scarfTotal / 2d, bottomChordTop / 2d, 5d, 3d));
                plates.Add(Plate("PL7", span - scarfTotal / 2d, bottomChordTop / 2d, 5d, 3d));
                plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -w4Rotation));
                plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, w4Rotation));
                break;
            case "WEDGE":
                {
                    // Heel heights up to and including 5 inches get a 4-inch plate and taller
                    // heels a 5-inch one, so 5.0 gives 4 and 5.01 gives 5.
                    double height = geometry.HeelHeightInches <= 5d ? 4d : 5d;
                    plates.Add(Plate("PLHL", scarfTotal / 2d, bottomChordTop, 4d, height));
                    plates.Add(Plate("PLHR", span - scarfTotal / 2d, bottomChordTop, 4d, height));
                    plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -w4Rotation));
                    plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, w4Rotation));
                    break;
                }
            case "SLIDER_2X4" or "SLIDER_2X6":
                {
                    // Only slider heels read the nullable slider depth; a missing value throws
                    // here instead of placing plates at undefined positions.
                    double sliderDepth = geometry.SliderDepthInches
                        ?? throw new CommonTrussCalculationException("The Double Fink slider plate geometry is incomplete.");
                    // Both slider cases share this branch; the 2x4 slider gets a 6-inch wide heel
                    // plate and the 2x6 slider a 7-inch one.
                    double width = geometry.HeelType == "SLIDER_2X4" ? 6d : 7d;
                    // Split height is half the bottom-chord top plus the rise of the pitch over
                    // 1.5 inches, for example bottomChordTop = 3.5 at 45° gives 1.75 + 1.5 = 3.25.
                    double splitDepth = bottomChordTop / 2d + 1.5d * Math.Tan(phi);
                    // The slider reaches one eighth of the span from the left end, for example 30
                    // inches on a 240-inch span.
                    double sliderReachX = span / 8d;
                    // The upper slider point is stepped back from that reach by the slider depth
                    // along the pitch normal; its Z is the top-chord height at the reach, measured
                    // from the scarf, plus the depth's vertical share.
                    double sliderX = sliderReachX - sliderDepth * Math.Sin(phi);
                    double sliderZ = Math.Tan(phi) * (sliderReachX - scarfTotal) + bottomChordTop
                        + sliderDepth * Math.Cos(phi);
                    // The plate centre moves 2 inches back along the pitch direction, which equals
                    // half of the 4-inch width PLSL is given.
                    double sliderPlateCenterX = sliderX - 2d * Math.Cos(phi);
                    double sliderPlateCenterZ = sliderZ - 2d * Math.Sin(phi);
                    plates.Add(Plate("PLHL", scarfTotal / 2d, splitDepth, width, 3d, Math.PI / 2d));
                    plates.Add(Plate("PLHR", span - scarfTotal / 2d, splitDepth, width, 3d, Math.PI / 2d));
                    plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -w4Rotation));
                    plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, w4Rotation));
                    plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4d, 3d, -phi));
                    // The right side mirrors about the span, so X becomes span minus the left X while
                    // Z and the rotation magnitude stay the same.
                    plates.Add(Plate("PLSR", span - sliderPlateCenterX, sliderPlateCenterZ, 4d, 3d, phi));
                    break;
                }
            case "VERTICAL":
                // Vertical heels place the heel plates a full scarf length in from each end, not
                // half as the other heel types do.
                plates.Add(Plate("PLHL", scarfTotal, bottomChordTop, 5d, 4d));
                plates.Add(Plate("PLHR", span - scarfTotal, bottomChordTop, 5d, 4d));
                // The top heel plates sit at the top-chord rise over half the scarf, tan(phi)
                // times scarf/2, and are turned a quarter turn.
                plates.Add(Plate("PLHLT", scarfTotal / 2d, scarfTotal / 2d * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                plates.Add(Plate("PLHRT", span - scarfTotal / 2d, scarfTotal / 2d * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                // Vertical heels take PL2 from the W4x3 and W4y3 datums and rotate it with the
                // pitch instead of w4Rotation; PL6 mirrors it about the span.
                plates.Add(Plate("PL2", d.W4x3, d.W4y3, 5d, 4d, -phi));
                plates.Add(Plate("PL6", span - d.W4x3, d.W4y3, 5d, 4d, phi));
                break;
            default:
                throw new CommonTrussCalculationException(
                    "Unsupported Double Fink heel type for metal plates: " + geometry.HeelType + ".");
        }
        // The plates below are added for every supported heel type; the peak plate comes from the
        // geometry itself, not from the datums.
        plates.Add(Plate("PL4", geometry.PeakXInches, geometry.PeakZInches, 4d, 4d));
        // PL3 and PL5 share the Y3 height and take opposite pitch rotations so each lies along its
        // own top chord.
        plates.Add(Plate("PL3", d.X3, d.Y3, 4d, 4d, -phi));
        plates.Add(Plate("PL5", d.X5, d.Y3, 4d, 4d, phi));
        // The four bottom-chord plates all sit unrotated at the bottom-chord top height.
        plates.Add(Plate("PL8", d.X8, bottomChordTop, 4d, 4d));
        plates.Add(Plate("PL9", d.X9, bottomChordTop, 4d, 4d));
        plates.Add(Plate("PL10", d.X10, bottomChordTop, 4d, 4d));
        plates.Add(Plate("PL11", d.X11, bottomChordTop, 4d, 4d));
        return plates;
    }
    private static CommonTrussMetalPlateSpec Plate(
        string name, double centerX, double centerZ,
        double width, double height, double rotation = 0d)
    {
        // NaN or infinity from any datum arithmetic, or a zero or negative size, fails here with
        // the plate's name in the message.
        if (!double.IsFinite(centerX) || !double.IsFinite(centerZ)
            || !double.IsFinite(width) || !double.IsFinite(height)
            || !double.IsFinite(rotation) || width <= 0d || height <= 0d)
        {
            throw new CommonTrussCalculationException(
                "Double Fink metal connector plate " + name + " is invalid.");
        }
        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
