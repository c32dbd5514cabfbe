/*
 * Builds the outline polygons of a Mod Queen truss for one of four heel types. It first rejects
 * any other truss type, then resolves the heel plan and the shared outer geometry and picks a
 * builder by heel type. Each builder places the peak at mid-span and takes the chords and W1–W4
 * webs from CoreMembers. It then appends the heel-specific members: wedges, sliders, or heel posts
 * with struts. Every web coordinate comes from CalculateDatums, which checks each divisor through
 * EnsureDenominator. Member lists are checked by ValidateProfiles before Result packages them with
 * the shared outer geometry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss;

public static class ModQueenCalculator
{
    /// <summary>
    /// A divisor whose magnitude is at most this value, or that is NaN or infinite, is rejected by
    /// EnsureDenominator rather than being allowed to blow up a coordinate.
    /// </summary>
    private const double Epsilon = 1e-9;

    public static ModQueenGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The type check ignores case, so "mod queen" passes. A null TrussType fails the
        // comparison and throws.
        if (!string.Equals(parameters.TrussType, "Mod Queen", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("The Mod Queen solver requires Truss Type = Mod Queen.");

        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // Heel type matching here is exact and case-sensitive, unlike the truss type check. Both
        // slider sizes share one builder because the slider depth already comes from the shared
        // outer geometry.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException($"Unsupported Mod Queen heel configuration: {heel.HeelType}.")
        };
    }

    private static ModQueenGeometry FromStandard(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        // The peak sits at mid-span. Its height is tan(phi) times its distance from the truss end,
        // using the same z reference as the y2 and y3 datums. For example, a span of 360 with
        // tan(phi) = 0.5 gives peakX 180 and peakZ 90.
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
            shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        // The standard heel adds no members beyond the core set, so neither wedge nor slider depth
        // is passed and both stay null in the result.
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters,
            members,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        // ToList makes a mutable copy of the validated core list so the two wedge members can be
        // appended.
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        var bottomZ = shared.BottomChordTopInches;
        var topZ = bottomZ + shared.WedgeDepthInches;
        // Each wedge is a right triangle. Its base runs along the bottom chord top from
        // ScarfBottomChordInches to ScarfTotalInches, and it rises vertically there by the wedge
        // depth. A grain angle of 0 keeps it horizontal. WDGR mirrors these points with x becoming
        // span minus x.
        members.Add(Profile("WDGL", 0.0,
            (shared.ScarfBottomChordInches, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (shared.ScarfTotalInches, topZ)));
        members.Add(Profile("WDGR", 0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, topZ)));
        // Validation runs again over the whole list, so both the core members and the added wedges
        // are checked.
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters,
            members, wedgeDepth: shared.WedgeDepthInches,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottomZ = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider's inner end sits at one eighth of the span, so a span of 360 gives innerX =
        // 45.
        var innerX = span / 8.0;
        // The inner end cut is pulled back along the chord by the slider depth.
        var cutX = innerX - depth * Math.Sin(phi);
        // Height at innerX of a line that rises at slope phi from bottomZ at the scarf end. For
        // example, span 360, scarfTotal 12, tan(phi) 0.5 and bottomZ 3.5 give innerTop = 0.5 × 33
        // + 3.5 = 20.
        var innerTop = Math.Tan(phi) * (innerX - shared.ScarfTotalInches) + bottomZ;
        // Together with cutX, this moves the top corner by depth along the direction perpendicular
        // to the slope, (−sin phi, cos phi). That makes the slider's end cut square to its length.
        var outerTop = innerTop + depth * Math.Cos(phi);
        // The left slider outline starts at the truss end on z = 0. It rises to bottomZ, runs
        // along the chord to the scarf point, climbs the slope to innerX, then steps to the
        // squared top corner. The right slider mirrors x and negates the grain angle.
        members.Add(Profile("SLDRL", phi,
            (0, 0), (0, bottomZ), (shared.ScarfTotalInches, bottomZ),
            (innerX, innerTop), (cutX, outerTop)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0), (span, bottomZ), (span - shared.ScarfTotalInches, bottomZ),
            (span - innerX, innerTop), (span - cutX, outerTop)));
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters,
            members, sliderDepth: depth,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        // The datums are recomputed with exactly the inputs CoreMembers used, so the heel struts
        // end on the same W4 corner as the W4 webs.
        var d = CalculateDatums(
            shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(
            shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians,
            parameters.WebDepthInches, d));
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ, parameters,
            members,
            sharedOuter: shared);
    }

    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span, double scarfTotal, double peakX, double peakZ, double bottomZ,
        double phi, double webDepth)
    {
        var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
        var result = new List<CommonTrussMemberProfile>(10)
        {
            Existing(sharedMembers, "BC"),
            Existing(sharedMembers, "TCL"),
            Existing(sharedMembers, "TCR"),
            Profile("W1", Math.PI / 2.0,
                (d.W1x1, bottomZ), (d.W1x1, d.W1y2), (peakX, peakZ),
                (d.W1x4, d.W1y2), (d.W1x4, bottomZ)),
            Profile("W2L", -d.Theta2,
                (d.W2x1, bottomZ), (d.W2x2, bottomZ), (d.W2x3, d.W2y3),
                (d.W2x4, d.W2y4), (d.W2x5, d.W2y5), (d.W2x6, d.W2y6)),
            Profile("W2R", d.Theta2,
                (span - d.W2x1, bottomZ), (span - d.W2x2, bottomZ),
                (span - d.W2x3, d.W2y3), (span - d.W2x4, d.W2y4),
                (span - d.W2x5, d.W2y5), (span - d.W2x6, d.W2y6)),
            Profile("W3L", d.Theta3,
                (d.X3, d.Y3), (d.X3, d.W3y2), (d.W3x3, bottomZ),
                (d.X10, bottomZ), (d.X10, d.W3y5), (d.W3x6, d.W3y6)),
            Profile("W3R", -d.Theta3,
                (d.X5, d.Y3), (d.X5, d.W3y2), (span - d.W3x3, bottomZ),
                (d.X8, bottomZ), (d.X8, d.W3y5), (span - d.W3x6, d.W3y6)),
            Profile("W4L", -d.Theta4,
                (d.X10, bottomZ), (d.W4x2, bottomZ), (d.W4x3, d.W4y3),
                (d.W4x4, d.W4y4), (d.X10, d.W4y5)),
            Profile("W4R", d.Theta4,
                (d.X8, bottomZ), (span - d.W4x2, bottomZ), (span - d.W4x3, d.W4y3),
                (span - d.W4x4, d.W4y4), (d.X8, d.W4y5))
        };
        ValidateProfiles(result);
        return result;
    }

    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(
        double span, double bottomZ, double phi, double webDepth, ModQueenDatums d)
    {
        const double vertical = Math.PI / 2.0;
        var halfDepth = webDepth / 2.0;
        // The inner face of each heel post lies one web depth in from the truss end.
        var heelInnerX = webDepth;
        // The heel post's top is the height of the line z = tan(phi)·x at the post's inner face.
        // For example, webDepth 3.5 with tan(phi) 0.5 gives 1.75.
        var heelTopZ = Math.Tan(phi) * webDepth;
        var rightX = span - heelInnerX;
        var result = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", vertical,
                (0, 0), (0, bottomZ), (heelInnerX, bottomZ), (heelInnerX, heelTopZ)),
            Profile("HWR", vertical,
                (span, 0), (span, bottomZ), (rightX, bottomZ), (rightX, heelTopZ))
        };
        // The struts end at the W4 datum corner (W4x3, W4y3) and start at the heel post's inner
        // face (heelInnerX), so their run is the distance between them.
        var x = d.W4x3;
        var z = d.W4y3;
        var strutRun = x - heelInnerX;
        EnsureDenominator(strutRun, "Mod Queen heel-strut run");
        // Theta is the angle of the line from the heel post's inner face at bottomZ up to the W4
        // corner (x, z).
        var theta = Math.Atan((z - bottomZ) / strutRun);
        var scarfAngle = theta - phi;
        CommonTrussMemberProfile stl;
        CommonTrussMemberProfile str;
        // The strut is scarfed only when it is steeper than the top chord by more than 10 degrees.
        // For example, phi about 26.6° with theta 40° gives 13.4° and takes this branch. A
        // difference of 8° takes the low-angle branch.
        if (scarfAngle * 180.0 / Math.PI > 10.0)
        {
            var theta6 = theta;
            var cosine = Math.Cos(theta6);
            var sine = Math.Sin(theta6);
            // Sine of the strut-to-chord angle; dividing halfDepth by it slides the strut edge
            // along the top chord to where it meets the chord line.
            var sinScarfAngle = Math.Sin(scarfAngle);
            // Angle between the strut and the W4 normal; its cosine scales halfDepth into the
            // offset along W4 to the strut edge.
            var w4Angle = Math.PI / 2.0 - d.Theta4 - theta6;
            var w4Normal = Math.Cos(w4Angle);
            EnsureDenominator(cosine, "scarfed Mod Queen strut cosine");
            EnsureDenominator(sine, "scarfed Mod Queen strut sine");
            EnsureDenominator(sinScarfAngle, "scarfed Mod Queen strut top-chord intersection");
            EnsureDenominator(w4Normal, "scarfed Mod Queen W4 intersection");
            var s2x2 = heelInnerX;
            // The strut's upper edge meets the post face halfDepth / cos(theta) above bottomZ.
            var s2y2 = bottomZ + halfDepth / cosine;
            // The strut's lower edge meets the bottom chord halfDepth / sin(theta) beyond the post
            // face.
            var s2x3 = heelInnerX + halfDepth / sine;
            var s2y3 = bottomZ;
            // The point slides back from (x, z) along the top-chord direction (cos phi, sin phi).
            // This is where the strut's upper edge crosses the chord line.
            var s3x1 = x - Math.Cos(phi) * halfDepth / sinScarfAngle;
            var s3y1 = z - Math.Sin(phi) * halfDepth / sinScarfAngle;
            // The point moves along the W4 direction (cos theta4, −sin theta4) from (x, z). This
            // is where the strut's lower edge meets W4.
            var s3x4 = x + Math.Cos(d.Theta4) * halfDepth / w4Normal;
            var s3y4 = z - Math.Sin(d.Theta4) * halfDepth / w4Normal;
            // The six-point outline runs from the post foot, up the post face, and along the top
            // chord to the W4 corner. It then goes down W4 and back along the bottom chord. STR
            // mirrors x and negates the grain angle.
            stl = Profile("STL", theta6,
                (heelInnerX, bottomZ), (s2x2, s2y2), (s3x1, s3y1), (x, z),
                (s3x4, s3y4), (s2x3, s2y3));
            str = Profile("STR", -theta6,
                (span - heelInnerX, bottomZ), (span - s2x2, s2y2), (span - s3x1, s3y1),
                (span - x, z), (span - s3x4, s3y4), (span - s2x3, s2y3));
        }
        else
        {
            // Dividing halfDepth by cos(theta) widens it into a vertical offset at the heel end.
            var cosTheta = Math.Cos(theta);
            EnsureDenominator(cosTheta, "Mod Queen low-angle strut cosine");
            // The first estimate lowers the strut's rise by the vertical half-depth, using the
            // cosine of the unrefined angle theta.
            var theta5 = Math.Atan((z - bottomZ - halfDepth / cosTheta) / strutRun);
            // Two fixed refinement passes on theta5 rather than a tolerance loop; each pass
            // re-reads the vertical offset halfDepth / cos(theta5) at the newest angle.
            for (var pass = 0; pass < 2; pass++)
            {
                var refinedCos = Math.Cos(theta5);
                EnsureDenominator(refinedCos, "Mod Queen low-angle refined strut cosine");
                theta5 = Math.Atan((z - bottomZ - halfDepth / refinedCos) / strutRun);
            }
            var cosine = Math.Cos(theta5);
            var sine = Math.Sin(theta5);
            var w4Angle = Math.PI / 2.0 - d.Theta4 - theta5;
            var w4Normal = Math.Cos(w4Angle);
            EnsureDenominator(cosine, "Mod Queen low-angle strut cosine");
            EnsureDenominator(sine, "Mod Queen low-angle strut sine");
            EnsureDenominator(w4Normal, "Mod Queen low-angle W4 intersection");
            var s2x2 = heelInnerX;
            var s2y2 = bottomZ + halfDepth / cosine;
            var s2x3 = heelInnerX + halfDepth / sine;
            var s2y3 = bottomZ;
            // In the low-angle branch the offset along W4 uses the full web depth, not halfDepth,
            // since the strut's far edge is the one that bears on W4.
            var s3x1 = x + Math.Cos(d.Theta4) * webDepth / w4Normal;
            var s3y1 = z - Math.Sin(d.Theta4) * webDepth / w4Normal;
            // The low-angle strut has five points. Its upper end comes to the W4 corner (x, z)
            // itself, with a single extra point along W4, instead of the scarfed end's chord and
            // W4 pair.
            stl = Profile("STL", theta5,
                (heelInnerX, bottomZ), (s2x2, s2y2), (x, z), (s3x1, s3y1), (s2x3, s2y3));
            str = Profile("STR", -theta5,
                (span - heelInnerX, bottomZ), (span - s2x2, s2y2), (span - x, z),
                (span - s3x1, s3y1), (span - s2x3, s2y3));
        }
        result.Add(stl);
        result.Add(str);
        return result;
    }

    /// <summary>
    /// This overload reads the inputs back from a finished geometry. Result stores the same values
    /// the builders used, so callers get the datums the members were drawn from.
    /// </summary>
    internal static ModQueenDatums CalculateDatums(ModQueenGeometry geometry) =>
        CalculateDatums(
            geometry.SpanInches, geometry.ScarfTotalInches,
            geometry.PeakXInches, geometry.PeakZInches,
            geometry.BottomChordTopInches, geometry.PhiRadians, geometry.WebDepthInches);

    internal static ModQueenDatums CalculateDatums(
        double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var tanPhi = Math.Tan(phi);
        var halfDepth = webDepth / 2.0;
        // Both fractions divide the clear span between the two scarf ends, not the full span.
        var span6 = (span - 2.0 * scarfTotal) / 6.0;
        var span4 = (span - 2.0 * scarfTotal) / 4.0;
        // x2 and x3 are the one-sixth and two-sixths panel points on the left; x10 is the
        // one-quarter point. For example a span of 360 with scarfTotal 12 gives span6 = 56, x2 =
        // 68, x3 = 124 and x10 = 96.
        var x2 = scarfTotal + span6;
        var x3 = scarfTotal + 2.0 * span6;
        var x10 = scarfTotal + span4;
        // x9 is the peak line. x5, x6 and x8 are the right-hand mirrors of x3, x2 and x10 about
        // the span.
        var x9 = peakX;
        var x5 = span - x3;
        var x6 = span - x2;
        var x8 = span - x10;
        // Top-chord heights over x2 and x3, measured from z = 0 at the truss end along tan(phi).
        var y2 = tanPhi * x2;
        var y3 = tanPhi * x3;
        // W1 is the vertical peak web with faces at peakX ± halfDepth. At either face the top
        // chord is halfDepth·tan(phi) below the peak. For example, peakZ 90, halfDepth 1.75 and
        // tan(phi) 0.5 give w1y2 = 89.125.
        var w1x1 = peakX + halfDepth;
        var w1y2 = peakZ - halfDepth * tanPhi;
        var w1x4 = peakX - halfDepth;
        // W2 runs from the peak web's left face at x9 - halfDepth down to the x3 panel point; a
        // zero run means the peak web and the panel point coincide.
        var w2Run = x9 - x3 - halfDepth;
        EnsureDenominator(w2Run, "Mod Queen W2 run");
        // theta2 is W2's slope above the bottom chord. It rises from bottomZ at the peak web face
        // to the top chord height y3 at x3.
        var theta2 = Math.Atan((y3 - bottomZ) / w2Run);
        var sin2 = Math.Sin(theta2);
        var cos2 = Math.Cos(theta2);
        // cos(π/2 − theta2 − phi) equals sin(theta2 + phi), the sine of the angle W2 makes with
        // the top chord. It scales halfDepth into the offset along the chord.
        var w2ChordSine = Math.Cos(Math.PI / 2.0 - theta2 - phi);
        EnsureDenominator(sin2, "Mod Queen W2 sine");
        EnsureDenominator(cos2, "Mod Queen W2 cosine");
        EnsureDenominator(w2ChordSine, "Mod Queen W2/top-chord intersection");
        var w2x1 = x9 - halfDepth;
        // The bottom corner of W2 is pushed out by halfDepth / sin(slope) so the member's half
        // depth is kept at its slanted cut.
        var w2x2 = w2x1 - halfDepth / sin2;
        var w2x3 = x3;
        var w2y3 = y3 - halfDepth / cos2;
        var w2x4 = x3;
        var w2y4 = y3;
        // The two points straddle (x3, y3) along the top-chord direction, one at w2y3 below the
        // chord and one at w2y5 above. They give W2 its cut where it meets the chord.
        var w2x5 = x3 + Math.Cos(phi) * halfDepth / w2ChordSine;
        var w2y5 = y3 + Math.Sin(phi) * halfDepth / w2ChordSine;
        var w2x6 = w2x1;
        // Where W2 meets the peak web face, its upper edge sits halfDepth / cos(theta2) above
        // bottomZ.
        var w2y6 = bottomZ + halfDepth / cos2;
        // W3 runs from the quarter point x10 on the bottom chord up to x3 on the top chord. With
        // the example numbers, the run is 124 − 96 = 28.
        var w3Run = x3 - x10;
        EnsureDenominator(w3Run, "Mod Queen W3 run");
        var theta3 = Math.Atan((y3 - bottomZ) / w3Run);
        var sinTheta3 = Math.Sin(theta3);
        var cosTheta3 = Math.Cos(theta3);
        // For W3 the top-chord crossing uses sin(theta3 - phi), the angle between W3 and the
        // chord; W3 slopes the other way from W2, so the signs differ.
        var w3ChordSine = Math.Sin(theta3 - phi);
        EnsureDenominator(sinTheta3, "Mod Queen W3 sine");
        EnsureDenominator(cosTheta3, "Mod Queen W3 cosine");
        EnsureDenominator(w3ChordSine, "Mod Queen W3/top-chord intersection");
        // These are W3's offsets. The vertical offsets are halfDepth / cos(theta3) at x3 and at
        // x10, the horizontal offset is halfDepth / sin(theta3) along the bottom chord, and the
        // chord-direction offset comes from w3ChordSine.
        var w3y2 = y3 - halfDepth / cosTheta3;
        var w3x3 = x10 + halfDepth / sinTheta3;
        var w3y5 = bottomZ + halfDepth / cosTheta3;
        var w3x6 = x3 - Math.Cos(phi) * halfDepth / w3ChordSine;
        var w3y6 = y3 - Math.Sin(phi) * halfDepth / w3ChordSine;
        // W4 runs from the quarter point x10 back up to the x2 panel point on the top chord. With
        // the example numbers, the run is 96 − 68 = 28.
        var w4Run = x10 - x2;
        EnsureDenominator(w4Run, "Mod Queen W4 run");
        var theta4 = Math.Atan((y2 - bottomZ) / w4Run);
        var sinTheta4 = Math.Sin(theta4);
        var cosTheta4 = Math.Cos(theta4);
        var w4ChordSine = Math.Cos(Math.PI / 2.0 - theta4 - phi);
        EnsureDenominator(sinTheta4, "Mod Queen W4 sine");
        EnsureDenominator(cosTheta4, "Mod Queen W4 cosine");
        EnsureDenominator(w4ChordSine, "Mod Queen W4/top-chord intersection");
        // W4 toe on the bottom chord, set back from x10 by halfDepth / sin(slope) so the slanted
        // cut keeps half the web depth.
        var w4x2 = x10 - halfDepth / sinTheta4;
        // W4's two top-chord corners straddle (x2, y2) along the chord direction. The lower one,
        // (w4x3, w4y3), is also where the heel struts end in VerticalMembers.
        var w4x3 = x2 - Math.Cos(phi) * halfDepth / w4ChordSine;
        var w4y3 = y2 - Math.Sin(phi) * halfDepth / w4ChordSine;
        var w4x4 = x2 + Math.Cos(phi) * halfDepth / w4ChordSine;
        var w4y4 = y2 + Math.Sin(phi) * halfDepth / w4ChordSine;
        // Where W4 meets the x10 line, its upper edge sits halfDepth / cos(theta4) above bottomZ.
        var w4y5 = bottomZ + halfDepth / cosTheta4;
        return new ModQueenDatums(
            x2, y2, x3, y3, x5, x6, x8, x9, x10, w1x1, w1y2, w1x4,
            theta2, w2x1, w2x2, w2x3, w2y3, w2x4, w2y4, w2x5, w2y5, w2x6, w2y6,
            theta3, w3y2, w3x3, w3y5, w3x6, w3y6, theta4, w4x2, w4x3, w4y3, w4x4, w4y4, w4y5);
    }

    /// <summary>
    /// Scalars are copied as given. Web and bottom chord depths come straight from parameters. A
    /// missing shared outer geometry throws even though every builder in this class supplies it.
    /// </summary>
    private static ModQueenGeometry Result(
        CommonTrussHeelPlan heel,
        double span, double pitch, double phi, double buttCut, double heelHeight,
        double scarfTotal, double bottomChordTop, double peakX, double peakZ,
        CommonTrussParameters parameters,
        IReadOnlyList<CommonTrussMemberProfile> members,
        double? wedgeDepth = null, double? sliderDepth = null,
        CommonTrussOuterGeometry? sharedOuter = null) => new()
    {
        HeelType = heel.HeelType,
        HeelPlan = heel,
        SpanInches = span,
        PitchX12 = pitch,
        PhiRadians = phi,
        ButtCutInches = buttCut,
        HeelHeightInches = heelHeight,
        ScarfTotalInches = scarfTotal,
        BottomChordTopInches = bottomChordTop,
        PeakXInches = peakX,
        PeakZInches = peakZ,
        WebDepthInches = parameters.WebDepthInches,
        BottomChordDepthInches = parameters.BottomChordDepthInches,
        WedgeDepthInches = wedgeDepth,
        SliderDepthInches = sliderDepth,
        NormalMembers = members,
        SharedOuterGeometry = sharedOuter
            ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
    };

    /// <summary>
    /// Lookup is ordinal and case-sensitive. Enumerable.First throws InvalidOperationException when
    /// no shared member has the name.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members, string name) =>
        members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Converts each (X, Z) tuple into a CommonTrussPoint2 in the order given. The grain angle is
    /// stored unchanged, so mirrored members pass their angle already negated.
    /// </summary>
    private static CommonTrussMemberProfile Profile(
        string name, double grainAngleRadians, params (double X, double Z)[] points) =>
        new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // Near-zero and non-finite values fail alike, so NaN from an earlier step is caught here
        // too.
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
    }

    /// <summary>
    /// A member passes only if it has at least three points and every coordinate is finite. The
    /// first failing member stops the check and names itself in the exception.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // Fewer than three points cannot enclose an area.
            if (member.Points.Count < 3)
                throw new CommonTrussCalculationException($"Mod Queen member {member.Name} does not contain a valid profile.");
            foreach (var point in member.Points)
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                    throw new CommonTrussCalculationException($"Mod Queen member {member.Name} contains a non-finite point.");
        }
    }
}
