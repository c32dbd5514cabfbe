using System;
using System.Collections.Generic;
namespace BriroLor.Core.CommonTruss;
/// <summary>
/// Places the metal connector plates for a Double Fink truss, as a fixed base set plus a
/// heel-specific set chosen by the heel type.
/// </summary>
public static class DoubleFinkMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(DoubleFinkGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        DoubleFinkDatums d = DoubleFinkCalculator.CalculateDatums(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        double S = geometry.SpanInches,
               T = geometry.ScarfTotalInches,
               b = geometry.BottomChordTopInches,
               phi = geometry.PhiRadians;
        // Angle of the line from the PL2 datum to X11 at the bottom-chord top, measured from
        // vertical; PL2 and PL6 use it with opposite signs so the two sides mirror.
        double tcAngle = Math.Atan((d.X11 - d.X2) / (d.Y2 - b));
        switch (geometry.HeelType)
        {
            case "STANDARD":
                plates.Add(Plate("PL1", T / 2d, b / 2d, 5d, 3d));
                plates.Add(Plate("PL7", S - T / 2d, b / 2d, 5d, 3d));
                plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -tcAngle));
                plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, tcAngle));
                break;
            case "WEDGE":
                {
                    // Heels up to 5 inches take a 4-inch-tall plate, and taller heels take a
                    // 5-inch one.
                    double height = geometry.HeelHeightInches <= 5d ? 4d : 5d;
                    plates.Add(Plate("PLHL", T / 2d, b, 4d, height));
                    plates.Add(Plate("PLHR", S - T / 2d, b, 4d, height));
                    plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -tcAngle));
                    plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, tcAngle));
                    break;
                }
            case "SLIDER_2X4" or "SLIDER_2X6":
                {
                    double sliderDepth = geometry.SliderDepthInches
                        ?? throw new CommonTrussCalculationException("The Double Fink slider plate geometry is incomplete.");
                    double width = geometry.HeelType == "SLIDER_2X4" ? 6d : 7d;
                    // Split height is half the bottom-chord top plus the rise of the pitch over
                    // 1.5 inches, for example b = 3.5 at 45° gives 1.75 + 1.5 = 3.25.
                    double splitDepth = b / 2d + 1.5d * Math.Tan(phi);
                    // The slider point sits at one eighth of the span, which matches sliderX in
                    // the Double Howe slider profile.
                    double peakX = S / 8d;
                    double sliderX = peakX - sliderDepth * Math.Sin(phi);
                    double sliderZ = Math.Tan(phi) * (peakX - T) + b
                        + sliderDepth * Math.Cos(phi);
                    // The PLSL and PLSR centers step 2 inches back from the slider datum, using
                    // cos for X and sin for Z, to center them on the slider's sloped end.
                    double plateDepthX = sliderX - 2d * Math.Cos(phi);
                    double plateDepthZ = sliderZ - 2d * Math.Sin(phi);
                    plates.Add(Plate("PLHL", T / 2d, splitDepth, width, 3d, Math.PI / 2d));
                    plates.Add(Plate("PLHR", S - T / 2d, splitDepth, width, 3d, Math.PI / 2d));
                    plates.Add(Plate("PL2", d.X2, d.Y2, 2d, 4d, -tcAngle));
                    plates.Add(Plate("PL6", d.X6, d.Y2, 2d, 4d, tcAngle));
                    plates.Add(Plate("PLSL", plateDepthX, plateDepthZ, 4d, 3d, -phi));
                    // The right side mirrors about the span, so X becomes S minus the left X while
                    // Z and the rotation magnitude stay the same.
                    plates.Add(Plate("PLSR", S - plateDepthX, plateDepthZ, 4d, 3d, phi));
                    break;
                }
            case "VERTICAL":
                plates.Add(Plate("PLHL", T, b, 5d, 4d));
                plates.Add(Plate("PLHR", S - T, b, 5d, 4d));
                plates.Add(Plate("PLHLT", T / 2d, T / 2d * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                plates.Add(Plate("PLHRT", S - T / 2d, T / 2d * Math.Tan(phi), 4d, 2d, Math.PI / 2d));
                plates.Add(Plate("PL2", d.W4x3, d.W4y3, 5d, 4d, -phi));
                plates.Add(Plate("PL6", S - d.W4x3, d.W4y3, 5d, 4d, phi));
                break;
            default:
                throw new CommonTrussCalculationException(
                    "Unsupported Double Fink heel type for metal plates: " + geometry.HeelType + ".");
        }
        // These base plates are added for every supported heel type, after the heel-specific ones.
        // An unsupported type has already thrown, so they are never added for it.
        plates.Add(Plate("PL4", geometry.PeakXInches, geometry.PeakZInches, 4d, 4d));
        plates.Add(Plate("PL3", d.X3, d.Y3, 4d, 4d, -phi));
        plates.Add(Plate("PL5", d.X5, d.Y3, 4d, 4d, phi));
        plates.Add(Plate("PL8", d.X8, b, 4d, 4d));
        plates.Add(Plate("PL9", d.X9, b, 4d, 4d));
        plates.Add(Plate("PL10", d.X10, b, 4d, 4d));
        plates.Add(Plate("PL11", d.X11, b, 4d, 4d));
        return plates;
    }
    private static CommonTrussMetalPlateSpec Plate(
        string name, double centerX, double centerZ,
        double width, double height, double rotation = 0d)
    {
        // Every plate passes through this check, so a non-finite datum from degenerate geometry
        // fails here with the plate name rather than producing a bad spec.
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
