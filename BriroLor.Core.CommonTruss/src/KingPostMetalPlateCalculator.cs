/*
 * Places the metal connector plates for a finished King Post geometry. Calculate reads span,
 * scarf, heights and phi from the geometry and adds the plates for its heel type; an unknown heel
 * type throws before anything is returned. The peak plate PL2 is appended last for every accepted
 * heel. Each plate is a centre, width, height and rotation in radians, and Plate checks it for
 * finite values and a positive size.
 */
namespace BriroLor.Core.CommonTruss;

public static class KingPostMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(KingPostGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);
        var plates = new List<CommonTrussMetalPlateSpec>();
        var span = geometry.SpanInches;
        var scarf = geometry.ScarfTotalInches;
        var bottomZ = geometry.BottomChordTopInches;
        var peakX = geometry.PeakXInches;
        var peakZ = geometry.PeakZInches;
        var phi = geometry.PhiRadians;

        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Standard heel plates are centred half the scarf length in from each end and
                // halfway up the bottom chord top. PL4 at the king post foot is turned a quarter
                // turn.
                plates.Add(Plate("PL1", scarf / 2.0, bottomZ / 2.0, 4.0, 3.0, rotation: 0.0));
                plates.Add(Plate(
                    "PL3",
                    span - scarf / 2.0,
                    bottomZ / 2.0,
                    4.0,
                    3.0,
                    rotation: 0.0));
                plates.Add(Plate(
                    "PL4",
                    peakX,
                    bottomZ,
                    4.0,
                    2.0,
                    rotation: Math.PI / 2.0));
                break;
            case "WEDGE":
            {
                // Heel heights up to and including 5 in take a 4 in tall plate, and taller heels
                // take 5 in: 5.0 gives 4, while 5.25 gives 5.
                var height = geometry.HeelHeightInches <= 5.0 ? 4.0 : 5.0;
                plates.Add(Plate("PLHL", scarf / 2.0, bottomZ, 4.0, height, rotation: 0.0));
                plates.Add(Plate(
                    "PLHR",
                    span - scarf / 2.0,
                    bottomZ,
                    4.0,
                    height,
                    rotation: 0.0));
                plates.Add(Plate(
                    "PL4",
                    peakX,
                    bottomZ,
                    4.0,
                    2.0,
                    rotation: Math.PI / 2.0));
                break;
            }
            case "SLIDER_2X4" or "SLIDER_2X6":
            {
                var sliderDepth = geometry.SliderDepthInches
                    ?? throw new CommonTrussCalculationException(
                        "King Post slider plate geometry is incomplete.");
                var sliderWidth = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                // The heel plate centre sits above half the bottom chord top by the rise of slope
                // phi over 1.5 in.
                var heelPlateCenterZ = bottomZ / 2.0 + 1.5 * Math.Tan(phi);
                // sliderEndX, innerX and innerZ repeat the slider's inner top corner from
                // KingPostCalculator.FromSlider, so the two sets of formulas must change together.
                var sliderEndX = span / 8.0;
                var innerX = sliderEndX - sliderDepth * Math.Sin(phi);
                var innerZ = Math.Tan(phi) * (sliderEndX - scarf) + bottomZ + sliderDepth * Math.Cos(phi);
                // The slider plate centre steps 2 in back down the slope from that corner, along
                // (cos phi, sin phi). Example: phi 0.4636 rad moves it about 1.79 in left and 0.89
                // in down.
                var sliderPlateCenterX = innerX - 2.0 * Math.Cos(phi);
                var sliderPlateCenterZ = innerZ - 2.0 * Math.Sin(phi);
                plates.Add(Plate(
                    "PLHL",
                    scarf / 2.0,
                    heelPlateCenterZ,
                    sliderWidth,
                    3.0,
                    Math.PI / 2.0));
                plates.Add(Plate(
                    "PLHR",
                    span - scarf / 2.0,
                    heelPlateCenterZ,
                    sliderWidth,
                    3.0,
                    Math.PI / 2.0));
                plates.Add(Plate(
                    "PL4",
                    peakX,
                    bottomZ,
                    4.0,
                    2.0,
                    rotation: Math.PI / 2.0));
                // The right slider plate mirrors x about the span and flips the sign of the
                // rotation.
                plates.Add(Plate("PLSL", sliderPlateCenterX, sliderPlateCenterZ, 4.0, 3.0, -phi));
                plates.Add(Plate(
                    "PLSR",
                    span - sliderPlateCenterX,
                    sliderPlateCenterZ,
                    4.0,
                    3.0,
                    phi));
                break;
            }
            case "VERTICAL":
            {
                // Same height as the heel web top in the vertical builder: the rise of slope phi
                // over one web depth.
                var closure = Math.Tan(phi) * geometry.WebDepthInches;
                plates.Add(Plate(
                    "PLHL",
                    scarf / 2.0,
                    bottomZ,
                    4.0,
                    2.0,
                    rotation: Math.PI / 2.0));
                plates.Add(Plate(
                    "PLHR",
                    span - scarf / 2.0,
                    bottomZ,
                    4.0,
                    2.0,
                    rotation: Math.PI / 2.0));
                // The top heel plates sit at the scarf point at that height, rotated to the chord
                // slope: -phi on the left and +phi on the right.
                plates.Add(Plate("PLHLT", scarf, closure, 4.0, 3.0, rotation: -phi));
                plates.Add(Plate("PLHRT", span - scarf, closure, 4.0, 3.0, rotation: phi));
                // Here the king post foot plate is 7 by 4 and unrotated, unlike the 4 by 2
                // quarter-turn plate used for the other heels.
                plates.Add(Plate(
                    "PL4",
                    peakX,
                    bottomZ,
                    7.0,
                    4.0,
                    rotation: 0.0));
                break;
            }
            default:
                throw new CommonTrussCalculationException(
                    "Unsupported King Post heel type for metal plates: " + geometry.HeelType + ".");
        }

        plates.Add(Plate(
            "PL2",
            peakX,
            peakZ,
            4.0,
            4.0,
            rotation: 0.0));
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
        // Rejects NaN, infinities, and zero or negative sizes; the rotation may be any finite
        // angle.
        if (!double.IsFinite(centerX)
            || !double.IsFinite(centerZ)
            || !double.IsFinite(width)
            || !double.IsFinite(height)
            || !double.IsFinite(rotation)
            || width <= 0.0
            || height <= 0.0)
        {
            throw new CommonTrussCalculationException(
                "King Post metal connector plate " + name + " is invalid.");
        }
        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
