/*
 * Builds the list of metal plate placements for a gable truss from its geometry. Heel plates are
 * chosen by heel type, followed by two peak plates, then a top and bottom plate for each stud
 * member named "ST" plus an integer that has exactly four points. Each plate has a center X and Z
 * in inches, a width, a height and a rotation in radians. An unsupported heel type throws before
 * any list is returned.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussGableMetalPlateCalculator
{
    public static IReadOnlyList<CommonTrussMetalPlateSpec> Calculate(CommonTrussGableGeometry geometry)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        var plates = new List<CommonTrussMetalPlateSpec>();
        var scarf = geometry.ScarfTotalInches;
        var span = geometry.SpanInches;
        var chordTop = geometry.BottomChordTopInches;
        var trussAngle = geometry.PhiRadians;

        switch (geometry.HeelType)
        {
            case "STANDARD":
                // Standard heel plates sit half the scarf in from each end, at half the bottom
                // chord's top height, with no rotation.
                plates.Add(Plate("PLHL", scarf / 2, chordTop / 2, 4, 3, 0));
                plates.Add(Plate("PLHR", span - scarf / 2, chordTop / 2, 4, 3, 0));
                break;
            case "WEDGE":
                {
                    // Heel heights up to 5 inches get a 4-inch plate height, and taller heels get
                    // 5; for example, 5.0 gives 4 and 5.5 gives 5.
                    var height = geometry.HeelHeightInches <= 5 ? 4.0 : 5.0;
                    plates.Add(Plate("PLHL", scarf / 2, chordTop, 4, height, 0));
                    plates.Add(Plate("PLHR", span - scarf / 2, chordTop, 4, height, 0));
                    break;
                }
            case "SLIDER_2X4":
            case "SLIDER_2X6":
                {
                    var height = geometry.HeelType == "SLIDER_2X4" ? 6.0 : 7.0;
                    // The center is raised by 1.5 times the tangent of the truss angle, and slider
                    // plates are turned a quarter turn.
                    var z = chordTop / 2 + 1.5 * Math.Tan(trussAngle);
                    plates.Add(Plate("PLHL", scarf / 2, z, height, 3, Math.PI / 2));
                    plates.Add(Plate("PLHR", span - scarf / 2, z, height, 3, Math.PI / 2));
                    break;
                }
            case "VERTICAL":
                {
                    // topback is the rise of a line at the truss angle over half the scarf,
                    // starting from zero.
                    var topback = scarf / 2 * Math.Tan(trussAngle);
                    plates.Add(Plate("PLHL", scarf / 2, chordTop, 4, 1.5, Math.PI / 2));
                    plates.Add(Plate("PLHR", span - scarf / 2, chordTop, 4, 1.5, Math.PI / 2));
                    plates.Add(Plate("PLHLT", scarf / 2, topback, 4, 1.5, Math.PI / 2));
                    plates.Add(Plate("PLHRT", span - scarf / 2, topback, 4, 1.5, Math.PI / 2));
                    break;
                }
            default:
                throw new CommonTrussCalculationException($"Unsupported Fink heel type for gable plates: {geometry.HeelType}.");
        }

        // Uses the highest KP point whose X lies within 1e-9 of the peak X, or PeakZInches if no
        // point matches.
        var peakTopZ = geometry.Member("KP").Points
            .Where(point => Math.Abs(point.X - geometry.PeakXInches) <= 1e-9)
            .Select(point => point.Z)
            .DefaultIfEmpty(geometry.PeakZInches)
            .Max();
        plates.Add(Plate("PLPT", geometry.PeakXInches, peakTopZ, 4, 4, 0));
        plates.Add(Plate("PLPB", geometry.PeakXInches, chordTop, 1.5, 4, 0));

        foreach (var member in geometry.Members)
        {
            // For example, "ST3" yields id 3, while "STX" or a three-point stud is skipped.
            if (!member.Name.StartsWith("ST", StringComparison.Ordinal) ||
                !int.TryParse(member.Name[2..], out var id) ||
                member.Points.Count != 4)
            {
                continue;
            }

            var a = member.Points[0];
            var b = member.Points[1];
            var c = member.Points[2];
            var d = member.Points[3];
            // The plate X is the mean of all four points; the bottom Z averages points 0 and 1 and
            // the top Z averages points 2 and 3, so point order matters.
            var x = (a.X + b.X + c.X + d.X) / 4;
            var bottomZ = (a.Z + b.Z) / 2;
            var topZ = (c.Z + d.Z) / 2;
            plates.Add(Plate($"STT{id}", x, topZ, 1.5, 4, 0));
            plates.Add(Plate($"STB{id}", x, bottomZ, 1.5, 4, 0));
        }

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
        return new CommonTrussMetalPlateSpec(name, centerX, centerZ, width, height, rotation);
    }
}
