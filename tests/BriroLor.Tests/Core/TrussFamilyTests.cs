/*
 * Checks every common truss family's solver against shared geometric rules at a 300 in span and a
 * 5/12 pitch. Each case builds parameters with Parameters, has CommonTrussHeelResolver pick the
 * heel, then runs the family's solver and plate calculator through Solve. Member points and plate
 * centres are then compared against the expected apex, heel height, mirror symmetry and heel
 * plate.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using Xunit;

namespace BriroLor.Tests.Core;

public class TrussFamilyTests
{
    /// <summary>
    /// Mid-span is 150 in, and a point at X mirrors to 300 − X.
    /// </summary>
    private const double Span = 300;
    private const double Pitch = 5;

    /// <summary>Heel height asked for (0 = no raised heel), the heel the resolver must pick at 5/12
    /// with 3.5 in chords, and a plate only that heel branch places.</summary>
    private static readonly (double Height, string Heel, string Plate)[] Heels =
    [
        (0, "STANDARD", "PL1"), (6, "WEDGE", "PLHL"), (8.5, "SLIDER_2X4", "PLSL"),
        (10.5, "SLIDER_2X6", "PLSL"), (16, "VERTICAL", "PLHLT")
    ];

    /// <summary>
    /// One theory case per name in CommonTrussConstants.TrussTypes; a name without a branch in
    /// Solve fails with ArgumentOutOfRangeException.
    /// </summary>
    public static TheoryData<string> TrussTypes => new(CommonTrussConstants.TrussTypes);

    [Theory]
    [MemberData(nameof(TrussTypes))]
    public void EachHeelGivesASymmetricTrussPeakingAtMidSpanWithTheRequestedHeelHeight(string trussType)
    {
        // With 5/12, φ ≈ 22.62° and cos φ ≈ 0.923, so a 3.5 in chord measured vertically is about
        // 3.79 in.
        var phi = Math.Atan(Pitch / 12);
        foreach (var (height, heelType, heelPlate) in Heels)
        {
            var parameters = Parameters(trussType, height);
            var heel = CommonTrussHeelResolver.Resolve(parameters);
            Assert.Equal(heelType, heel.HeelType);
            var (members, plates) = Solve(trussType, parameters);
            // All member points are pooled, so the apex and symmetry checks span every member.
            var points = members.SelectMany(member => member.Points).ToList();

            var apex = points.MaxBy(point => point.Z);
            Assert.Equal(Span / 2, apex.X, 6);
            // Worked value: 5/12 × 150 + 3.79 ≈ 62.5 + 3.79 = 66.29 in above the heel datum.
            Assert.Equal(Pitch / 12 * Span / 2 + 3.5 / Math.Cos(phi), apex.Z, 6);
            // The top chord's top sits 3.5/cos φ above the heel datum; the bottom chord hangs the
            // heel height below it.
            var bottom = members.Single(member => member.Name == "BC").Points.Min(point => point.Z);
            // The expected height is the one the resolver returned, not the one asked for, so a
            // resolver that rounds or clamps the height is still matched.
            Assert.Equal(heel.HeelHeightInches, 3.5 / Math.Cos(phi) - bottom, 6);

            // Every point needs a partner at the same Z with X mirrored about 150, within Near's
            // 1e-6.
            Assert.All(points, p => Assert.Contains(points, q => Near(q.X, Span - p.X) && Near(q.Z, p.Z)));
            // Plate centres are held to the same mirror rule as member points.
            Assert.All(plates, p => Assert.Contains(plates, q => Near(q.CenterXInches, Span - p.CenterXInches) && Near(q.CenterZInches, p.CenterZInches)));
            // Each heel branch must place its own plate, which confirms the solver took the branch
            // the resolver chose.
            Assert.Contains(plates, plate => plate.Name == heelPlate);
            // A slider's grain runs with the top chord it lies under.
            Assert.All(members.Where(member => member.Name.StartsWith("SLDR", StringComparison.Ordinal)), slider =>
                Assert.Equal(members.Single(member => member.Name == "TC" + slider.Name[^1]).GrainAngleRadians, slider.GrainAngleRadians, 6));
            // A wedge heel must place no slider plate.
            Assert.True(heelType != "WEDGE" || plates.All(plate => plate.Name != "PLSL"));
        }
    }

    [Theory]
    [MemberData(nameof(TrussTypes))]
    public void EachSolverRejectsAnotherTrussType(string trussType)
    {
        // Any type other than Howe is paired with Howe, and Howe with Fan, so the named solver
        // always receives parameters for a different family.
        var other = trussType == "Howe" ? "Fan" : "Howe";
        Assert.Throws<CommonTrussCalculationException>(() => Solve(trussType, Parameters(other, 0)));
    }

    private static CommonTrussParameters Parameters(string trussType, double heelHeight)
    {
        var parameters = CommonTrussParameters.CreateDefaults(new GlobalSettings());
        parameters.TrussType = trussType;
        parameters.SpanInches = Span;
        parameters.PitchX12 = Pitch;
        parameters.BuildingLengthInches = 240;
        // Zero asks for no raised heel.
        parameters.RaisedHeel = heelHeight > 0 ? "YES" : "NO";
        // Without a raised heel, the default height from CreateDefaults is kept instead of being
        // set to zero.
        parameters.HeelHeightInches = heelHeight > 0 ? heelHeight : parameters.HeelHeightInches;
        return parameters;
    }

    /// <summary>The family's solver (Fink picks its solver by heel, as the plug-in does) and its
    /// plate calculator.</summary>
    private static (IReadOnlyList<CommonTrussMemberProfile> Members, IReadOnlyList<CommonTrussMetalPlateSpec> Plates) Solve(
        string family, CommonTrussParameters p) => family switch
    {
        "King Post" => KingPostCalculator.Calculate(p) is var g ? (g.NormalMembers, KingPostMetalPlateCalculator.Calculate(g)) : default,
        "Queen Post" => QueenPostCalculator.Calculate(p) is var g ? (g.NormalMembers, QueenPostMetalPlateCalculator.Calculate(g)) : default,
        "Fink" => CommonTrussHeelResolver.Resolve(p).HeelType switch
        {
            "STANDARD" => FinkStandardCalculator.Calculate(p) is var g ? (g.NormalMembers, FinkMetalPlateCalculator.Calculate(g)) : default,
            "WEDGE" => FinkWedgeCalculator.Calculate(p) is var g ? (g.NormalMembers, FinkMetalPlateCalculator.Calculate(g)) : default,
            "VERTICAL" => FinkVerticalCalculator.Calculate(p) is var g ? (g.NormalMembers, FinkMetalPlateCalculator.Calculate(g)) : default,
            _ => FinkSliderCalculator.Calculate(p) is var g ? (g.NormalMembers, FinkMetalPlateCalculator.Calculate(g)) : default
        },
        "Howe" => HoweCalculator.Calculate(p) is var g ? (g.NormalMembers, HoweMetalPlateCalculator.Calculate(g)) : default,
        "Fan" => FanCalculator.Calculate(p) is var g ? (g.NormalMembers, FanMetalPlateCalculator.Calculate(g)) : default,
        "Mod Queen" => ModQueenCalculator.Calculate(p) is var g ? (g.NormalMembers, ModQueenMetalPlateCalculator.Calculate(g)) : default,
        "Double Fink" => DoubleFinkCalculator.Calculate(p) is var g ? (g.NormalMembers, DoubleFinkMetalPlateCalculator.Calculate(g)) : default,
        "Double Howe" => DoubleHoweCalculator.Calculate(p) is var g ? (g.NormalMembers, DoubleHoweMetalPlateCalculator.Calculate(g)) : default,
        "Mod Fan" => ModFanCalculator.Calculate(p) is var g ? (g.NormalMembers, ModFanMetalPlateCalculator.Calculate(g)) : default,
        "Triple Fink" => TripleFinkCalculator.Calculate(p) is var g ? (g.NormalMembers, TripleFinkMetalPlateCalculator.Calculate(g)) : default,
        "Triple Howe" => TripleHoweCalculator.Calculate(p) is var g ? (g.NormalMembers, TripleHoweMetalPlateCalculator.Calculate(g)) : default,
        "Quad Fink" => QuadFinkCalculator.Calculate(p) is var g ? (g.NormalMembers, QuadFinkMetalPlateCalculator.Calculate(g)) : default,
        "Quad Howe" => QuadHoweCalculator.Calculate(p) is var g ? (g.NormalMembers, QuadHoweMetalPlateCalculator.Calculate(g)) : default,
        "Penta Howe" => PentaHoweCalculator.Calculate(p) is var g ? (g.NormalMembers, PentaHoweMetalPlateCalculator.Calculate(g)) : default,
        _ => throw new ArgumentOutOfRangeException(nameof(family))
    };

    /// <summary>
    /// The absolute 1e-6 tolerance matches the six decimal places used by the Assert.Equal checks.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < 1e-6;
}
