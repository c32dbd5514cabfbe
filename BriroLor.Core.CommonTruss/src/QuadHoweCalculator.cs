/*
 * Builds the two-dimensional member outlines of a Quad Howe truss. After checking the truss type
 * it resolves the heel plan and the shared outer geometry, then hands both to one builder per heel
 * type. Each builder puts the peak at mid-span and reuses the chords from the outer solver. It
 * adds a king post plus four verticals and four diagonals per side, all placed by CalculateDatums,
 * then any heel-specific parts. Finally it validates the profiles and packs everything into a
 * QuadHoweGeometry. Coordinates are in inches, with x measured along the span from the left end
 * and z measured upward; right-side members mirror the left ones as span - x.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static System.Math;

namespace BriroLor.Core.CommonTruss;

public static class QuadHoweCalculator
{
    /// <summary>
    /// Tolerance used by EnsureDenominator: any divisor whose magnitude is at or below this counts
    /// as zero and aborts the calculation.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Entry point. Bad dimensions are reported as a CommonTrussCalculationException, either from
    /// the guards in this class or from the heel and outer solvers it calls first.
    /// </summary>
    public static QuadHoweGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        // The truss type is compared case-insensitively, so "quad howe" passes, but heel types in
        // the switch below must match exactly.
        if (!string.Equals(parameters.TrussType, "Quad Howe", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("The Quad Howe solver requires Truss Type = Quad Howe.");

        // Both the heel plan and the outer geometry are computed before dispatch, because every
        // builder needs the chords, scarf and bottom-chord values from the outer result.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
        // SLIDER_2X4 and SLIDER_2X6 share one builder; the slider depth they differ by comes from
        // the shared outer geometry.
        return heel.HeelType switch
        {
            "STANDARD" => FromStandard(shared, parameters, heel),
            "WEDGE" => FromWedge(shared, parameters, heel),
            "SLIDER_2X4" or "SLIDER_2X6" => FromSlider(shared, parameters, heel),
            "VERTICAL" => FromVertical(shared, parameters, heel),
            _ => throw new CommonTrussCalculationException("Unsupported Quad Howe heel configuration: " + heel.HeelType + ".")
        };
    }

    private static QuadHoweGeometry FromStandard(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        // The peak height is tan(phi) times half the span, so the top-chord line is taken to pass
        // through z = 0 at x = 0; CalculateDatums measures top-chord heights the same way.
        var peakZ = Tan(shared.PhiRadians) * peakX;
        var core = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ,
            parameters, core, sharedOuter: shared);
    }

    private static QuadHoweGeometry FromWedge(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();

        // The wedge geometry is added only around the two scarf cuts.
        var z0 = shared.BottomChordTopInches;
        // The wedge occupies the band from the bottom-chord top up by the wedge depth.
        var z1 = z0 + shared.WedgeDepthInches;
        // Each wedge is a right triangle with its grain at 0. It runs from the bottom-chord scarf
        // point to the full scarf point along the chord top, then rises vertically at the full
        // scarf point. The right-hand wedge mirrors the left as span - x.
        members.Add(Profile("WDGL", 0, (shared.ScarfBottomChordInches, z0), (shared.ScarfTotalInches, z0), (shared.ScarfTotalInches, z1)));
        members.Add(Profile("WDGR", 0, (shared.SpanInches - shared.ScarfBottomChordInches, z0), (shared.SpanInches - shared.ScarfTotalInches, z0), (shared.SpanInches - shared.ScarfTotalInches, z1)));
        // Validation runs again because the wedge profiles were added after CoreMembers validated
        // its own list.
        ValidateProfiles(members);

        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ,
            parameters, members, wedgeDepth: shared.WedgeDepthInches, sharedOuter: shared);
    }

    private static QuadHoweGeometry FromSlider(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();

        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var bottom = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;

        // The slider datum is taken at span/10.
        var datum = span / 10.0;
        // With span 240 and tan(phi) = 0.5 (sin 0.447, cos 0.894), datum = 24. With a depth of
        // 5.5, sinkX = 24 - 5.5*0.447 ≈ 21.54.
        var sinkX = datum - depth * Sin(phi);
        // Gives the height at x = datum on a line rising at phi from the scarf point on the
        // bottom-chord top. With scarf 10 and bottom 3.5 this is 0.5*14 + 3.5 = 10.5. Adding
        // depth*cos(phi) then gives 10.5 + 4.92 ≈ 15.42 for bottomSinkZ.
        var sinkZ = Tan(phi) * (datum - shared.ScarfTotalInches) + bottom;
        var bottomSinkZ = sinkZ + depth * Cos(phi);
        // The slider outline starts at the heel corner (0, 0), climbs the end to the chord top and
        // follows the chord to the scarf and then the datum. It closes at a point offset by the
        // slider depth perpendicular to the pitch. Its grain is phi on the left and -phi on the
        // right.
        members.Add(Profile("SLDRL", phi, (0, 0), (0, bottom), (shared.ScarfTotalInches, bottom), (datum, sinkZ), (sinkX, bottomSinkZ)));
        members.Add(Profile("SLDRR", -phi, (span, 0), (span, bottom), (span - shared.ScarfTotalInches, bottom), (span - datum, sinkZ), (span - sinkX, bottomSinkZ)));
        ValidateProfiles(members);

        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ,
            parameters, members, sliderDepth: depth, sharedOuter: shared);
    }

    private static QuadHoweGeometry FromVertical(CommonTrussOuterGeometry shared, CommonTrussParameters parameters, CommonTrussHeelPlan heel)
    {
        var peakX = shared.SpanInches / 2.0;
        var peakZ = Tan(shared.PhiRadians) * peakX;
        var members = CoreMembers(shared.Members, shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches).ToList();
        // The datums are recomputed here only to give VerticalMembers the W8 foot position; the
        // inputs match those CoreMembers used, so the values agree.
        var datums = CalculateDatums(shared.SpanInches, shared.ScarfTotalInches, peakX, peakZ,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);

        members.AddRange(VerticalMembers(shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians,
            parameters.WebDepthInches, datums));
        ValidateProfiles(members);
        return Result(heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians, shared.ButtCutInches,
            shared.HeelHeightInches, shared.ScarfTotalInches, shared.BottomChordTopInches, peakX, peakZ,
            parameters, members, sharedOuter: shared);
    }

    /// <summary>
    /// Assembles the 20 members shared by every heel type: three chords taken from the outer
    /// solver, the king post, and eight mirrored pairs of webs. Odd-numbered webs are diagonals
    /// with grain at their theta; even-numbered webs are verticals with grain PI/2.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var d = CalculateDatums(span, scarfTotal, peakX, peakZ, bottomZ, phi, webDepth);
        var members = new List<CommonTrussMemberProfile>(20);

        // Top and bottom chords are produced by the common outer solver.
        members.Add(Existing(sharedMembers, "BC"));
        // Existing uses LINQ First, so a missing chord name throws InvalidOperationException
        // rather than the calculation exception.
        members.Add(Existing(sharedMembers, "TCL"));
        members.Add(Existing(sharedMembers, "TCR"));

        // The king post is a pentagon. Its sides stand at peakX ± half the web depth, its top
        // corners sit on the two top-chord lines and its apex is the peak.
        members.Add(Profile("KP", PI / 2, (d.Kpx1, bottomZ), (d.Kpx1, d.Kpy2), (peakX, peakZ), (d.Kpx4, d.Kpy2), (d.Kpx4, bottomZ)));

        // Each diagonal has six points: a foot on the bottom chord, a bevel up the near face, a
        // top-chord bearing and the vertical's face, then back to the chord. The right copy
        // negates x about the span and flips the grain sign.
        members.Add(Profile("W1L", -d.Theta1, (d.W1x1, bottomZ), (d.W1x1, d.W1y2), (d.W1x3, d.W1y3), (d.W1x4, d.W1y4), (d.W1x5, d.W1y5), (d.W1x6, bottomZ)));
        members.Add(Profile("W1R", d.Theta1, (span - d.W1x1, bottomZ), (span - d.W1x1, d.W1y2), (span - d.W1x3, d.W1y3), (span - d.W1x4, d.W1y4), (span - d.W1x5, d.W1y5), (span - d.W1x6, bottomZ)));

        // Vertical outline: two feet on the bottom chord, then the top corners at the heights
        // where the sloping top chord crosses each face. The right copies use the mirrored x
        // values precomputed in the datums.
        members.Add(Profile("W2L", PI / 2, (d.W2x1, bottomZ), (d.W2x2, bottomZ), (d.W2x2, d.W2y3), (d.W2x1, d.W2y4)));
        members.Add(Profile("W2R", PI / 2, (d.W2x1r, bottomZ), (d.W2x2r, bottomZ), (d.W2x2r, d.W2y3), (d.W2x1r, d.W2y4)));

        members.Add(Profile("W3L", -d.Theta2, (d.W3x1, bottomZ), (d.W3x1, d.W3y2), (d.W3x3, d.W3y3), (d.W3x4, d.W3y4), (d.W3x5, d.W3y5), (d.W3x6, bottomZ)));
        members.Add(Profile("W3R", d.Theta2, (span - d.W3x1, bottomZ), (span - d.W3x1, d.W3y2), (span - d.W3x3, d.W3y3), (span - d.W3x4, d.W3y4), (span - d.W3x5, d.W3y5), (span - d.W3x6, bottomZ)));
        members.Add(Profile("W4L", PI / 2, (d.W4x1, bottomZ), (d.W4x2, bottomZ), (d.W4x2, d.W4y3), (d.W4x1, d.W4y4)));
        members.Add(Profile("W4R", PI / 2, (d.W4x1r, bottomZ), (d.W4x2r, bottomZ), (d.W4x2r, d.W4y3), (d.W4x1r, d.W4y4)));

        members.Add(Profile("W5L", -d.Theta3, (d.W5x1, bottomZ), (d.W5x1, d.W5y2), (d.W5x3, d.W5y3), (d.W5x4, d.W5y4), (d.W5x5, d.W5y5), (d.W5x6, bottomZ)));
        members.Add(Profile("W5R", d.Theta3, (span - d.W5x1, bottomZ), (span - d.W5x1, d.W5y2), (span - d.W5x3, d.W5y3), (span - d.W5x4, d.W5y4), (span - d.W5x5, d.W5y5), (span - d.W5x6, bottomZ)));
        members.Add(Profile("W6L", PI / 2, (d.W6x1, bottomZ), (d.W6x2, bottomZ), (d.W6x2, d.W6y3), (d.W6x1, d.W6y4)));
        members.Add(Profile("W6R", PI / 2, (d.W6x1r, bottomZ), (d.W6x2r, bottomZ), (d.W6x2r, d.W6y3), (d.W6x1r, d.W6y4)));

        members.Add(Profile("W7L", -d.Theta4, (d.W7x1, bottomZ), (d.W7x1, d.W7y2), (d.W7x3, d.W7y3), (d.W7x4, d.W7y4), (d.W7x5, d.W7y5), (d.W7x6, bottomZ)));
        members.Add(Profile("W7R", d.Theta4, (span - d.W7x1, bottomZ), (span - d.W7x1, d.W7y2), (span - d.W7x3, d.W7y3), (span - d.W7x4, d.W7y4), (span - d.W7x5, d.W7y5), (span - d.W7x6, bottomZ)));
        members.Add(Profile("W8L", PI / 2, (d.W8x1, bottomZ), (d.W8x2, bottomZ), (d.W8x2, d.W8y3), (d.W8x1, d.W8y4)));
        members.Add(Profile("W8R", PI / 2, (d.W8x1r, bottomZ), (d.W8x2r, bottomZ), (d.W8x2r, d.W8y3), (d.W8x1r, d.W8y4)));
        // Every profile must have at least three points and finite coordinates. Degenerate
        // trigonometry that slipped past the denominator checks is caught here as non-finite
        // values.
        ValidateProfiles(members);
        return members;
    }

    /// <summary>
    /// Builds the extra members for the VERTICAL heel: a post at each end one web depth wide, and a
    /// strut on each side. The strut runs from the W8 foot on the bottom chord up to the inner face
    /// of that end post.
    /// </summary>
    private static IReadOnlyList<CommonTrussMemberProfile> VerticalMembers(double span, double bottomZ, double phi,
        double webDepth, QuadHoweDatums d)
    {
        var thickHalf = webDepth * 0.5;
        var thickFull = webDepth;
        // This is the top-chord height at x = webDepth, the inner face of the end post, measured
        // from the same z = 0 origin as the peak.
        var pitchZ = Tan(phi) * webDepth;
        var members = new List<CommonTrussMemberProfile>(4);

        // The end post is a four-point outline from the heel corner up to the chord top, across
        // one web depth and up to the top chord.
        members.Add(Profile("HWL", PI / 2, (0, 0), (0, bottomZ), (thickFull, bottomZ), (thickFull, pitchZ)));
        members.Add(Profile("HWR", PI / 2, (span, 0), (span, bottomZ), (span - thickFull, bottomZ), (span - thickFull, pitchZ)));

        var strutFootX = d.W8x1;
        // The run is the horizontal gap between the strut foot and the end post's inner face. If
        // it shrinks to zero, EnsureDenominator throws instead of Atan receiving an infinite
        // slope.
        var run = strutFootX - thickFull;
        EnsureDenominator(run, "Quad Howe heel-strut run");
        // The rise can be negative. With tan(phi) = 0.5 and web depth 3.5, pitchZ = 1.75; with
        // bottom 3.5 and a foot at 30.25, theta = atan(-1.75/26.75) ≈ -3.7°, which takes the
        // low-angle branch.
        var theta = Atan((pitchZ - bottomZ) / run);
        // The angle is converted to degrees for the 10° threshold. Steeper struts get a six-point
        // outline with a cut near the bottom chord; shallower ones get a five-point outline with a
        // re-solved angle.
        if (theta * 180 / PI > 10)
        {
            var strutAngle = theta;
            var cos = Cos(strutAngle);
            var sin = Sin(strutAngle);
            var sinPhiTheta = Sin(strutAngle + phi);
            EnsureDenominator(cos, "scarfed Quad Howe strut cosine");
            EnsureDenominator(sin, "scarfed Quad Howe strut sine");
            EnsureDenominator(sinPhiTheta, "scarfed Quad Howe strut top-chord intersection");
            var k1x = strutFootX;
            // half/cos(angle) is the vertical offset of a line lying half a web depth, measured
            // perpendicular, from the strut centreline. Likewise half/sin(angle) at k5 is the
            // matching horizontal offset along the bottom chord.
            var k1z = bottomZ + thickHalf / cos;
            var k2x = thickFull;
            var k2z = pitchZ;
            var k3x = thickFull;
            var k3z = pitchZ - thickHalf / cos;
            // This point lies on the top-chord line, displaced from the post corner by
            // half/sin(angle + phi) along the chord direction (cos phi, sin phi). That is where
            // the strut's upper edge meets the chord.
            var k4x = thickFull + Cos(phi) * thickHalf / sinPhiTheta;
            var k4z = pitchZ + Sin(phi) * thickHalf / sinPhiTheta;
            var k5x = strutFootX - thickHalf / sin;
            var k5z = bottomZ;
            members.Add(Profile("STL", -strutAngle, (strutFootX, bottomZ), (k1x, k1z), (k4x, k4z), (k2x, k2z), (k3x, k3z), (k5x, k5z)));
            members.Add(Profile("STR", strutAngle, (span - strutFootX, bottomZ), (span - k1x, k1z), (span - k4x, k4z), (span - k2x, k2z), (span - k3x, k3z), (span - k5x, k5z)));
        }
        else
        {
            var thetaCos = Cos(theta);
            EnsureDenominator(thetaCos, "Quad Howe low-angle strut cosine");
            // The first estimate lowers the strut's top end by half the web depth divided by
            // cos(theta), using the unrefined angle.
            var flatTheta = Atan((pitchZ - bottomZ - thickHalf / thetaCos) / run);
            // Two fixed-point refinements follow, each recomputing the cosine from the latest
            // angle. In all, the formula is evaluated three times and there is no convergence
            // test.
            for (var i = 0; i < 2; i++)
            {
                var refinedCos = Cos(flatTheta);
                EnsureDenominator(refinedCos, "Quad Howe low-angle refined strut cosine");
                flatTheta = Atan((pitchZ - bottomZ - thickHalf / refinedCos) / run);
            }
            var strutAngle = flatTheta;
            var cos = Cos(strutAngle);
            var sinPhiTheta = Sin(strutAngle + phi);
            EnsureDenominator(cos, "Quad Howe low-angle strut cosine");
            EnsureDenominator(sinPhiTheta, "Quad Howe low-angle strut top-chord intersection");
            var k1x = strutFootX;
            // Unlike the steep branch, this offset uses the full web depth, so the low-angle
            // outline's near-chord corner sits a whole web depth above the foot.
            var k1z = bottomZ + webDepth / cos;
            var k2x = thickFull;
            var k2z = pitchZ;
            var k3x = thickFull + Cos(phi) * thickHalf / sinPhiTheta;
            var k3z = pitchZ + Sin(phi) * thickHalf / sinPhiTheta;
            var k4x = thickFull;
            var k4z = pitchZ - thickHalf / cos;
            members.Add(Profile("STL", -strutAngle, (strutFootX, bottomZ), (k1x, k1z), (k3x, k3z), (k2x, k2z), (k4x, k4z)));
            members.Add(Profile("STR", strutAngle, (span - strutFootX, bottomZ), (span - k1x, k1z), (span - k3x, k3z), (span - k2x, k2z), (span - k4x, k4z)));
        }

        return members;
    }

    /// <summary>
    /// Recomputes the datums from a finished geometry. It uses the same stored inputs that Result
    /// recorded, so it reproduces the values the members were built from.
    /// </summary>
    internal static QuadHoweDatums CalculateDatums(QuadHoweGeometry geometry)
        => CalculateDatums(geometry.SpanInches, geometry.ScarfTotalInches, geometry.PeakXInches,
            geometry.PeakZInches, geometry.BottomChordTopInches, geometry.PhiRadians, geometry.WebDepthInches);

    /// <summary>
    /// Places every web from the scarf positions and the peak. Verticals sit at the first four
    /// interval marks from the scarf, and each diagonal runs from the next vertical toward the
    /// centre (or from the king post) up to the outer face of the vertical beyond it.
    /// </summary>
    internal static QuadHoweDatums CalculateDatums(double span, double scarfTotal, double peakX, double peakZ,
        double bottomZ, double phi, double webDepth)
    {
        var tanPhi = Tan(phi);
        var sinPhi = Sin(phi);
        var cosPhi = Cos(phi);
        var webHalf = webDepth * 0.5;
        // With span 240 and scarf total 10, interval = 22, giving vertical centres at 32, 54, 76
        // and 98 and a peak at 120.
        var interval = (span - 2.0 * scarfTotal) / 10.0;

        // Panel datums are spaced by a tenth of the run between the scarf cuts.
        double pxs, pxsbot, pxss2, pxss3, pxss4, pxep, pxss4r, pxss3r, pxss2r;
        double pxs2, pxs3, pxs4, pxep1, pxs2r, pxs3r, pxs4r;

        // pxs equals pxsbot, and each pxssN equals pxsN. Both copies are passed into
        // QuadHoweDatums.
        pxs = scarfTotal + interval;
        pxsbot = scarfTotal + interval;
        pxss2 = scarfTotal + 2.0 * interval;
        pxss3 = scarfTotal + 3.0 * interval;
        pxss4 = scarfTotal + 4.0 * interval;
        pxep = peakX;
        pxss4r = span - pxss4;
        pxss3r = span - pxss3;
        pxss2r = span - pxss2;
        pxs2 = scarfTotal + 2.0 * interval;
        pxs3 = scarfTotal + 3.0 * interval;
        pxs4 = scarfTotal + 4.0 * interval;
        pxep1 = peakX;
        pxs2r = span - pxs2;
        pxs3r = span - pxs3;
        pxs4r = span - pxs4;

        // The top-chord height over a vertical's centre is tan(phi) times its x: with tan(phi) =
        // 0.5, y4 = 49 at x = 98.
        var y4_2 = tanPhi * pxsbot;
        var y2 = tanPhi * pxs2;
        var y3 = tanPhi * pxs3;
        var y4 = tanPhi * pxs4;

        // kpx1 is the king post's right face and kpx4 its left face. kpy2 is the top-chord height
        // at either face, one half web depth below the peak.
        var kpx1 = peakX + webHalf;
        var kpx4 = peakX - webHalf;
        var kpy2 = peakZ - webHalf * tanPhi;
        // Each vertical is one web depth wide, centred on its datum. Its outer (x2) top corner is
        // raised by half*tan(phi) and its inner (x1) corner lowered by the same amount, following
        // the chord slope.
        var w2x1 = pxs4 - webHalf;
        var w2x2 = pxs4 + webHalf;
        var w2y3 = y4 + webHalf * tanPhi;
        var w2y4 = y4 - webHalf * tanPhi;

        var w2x1r = span - w2x1;
        var w2x2r = span - w2x2;
        // The run is the clear gap between the king post and W2's faces: 120 - 98 - 3.5 = 18.5.
        // With bottom 3.5 the rise is 49.875 - 3.5 = 46.375, so theta1 = atan(2.507) ≈ 68°.
        var theta1 = DiagonalTheta(w2y3 - bottomZ, peakX - pxs4 - webDepth, "Quad Howe W1");
        var w1 = Diagonal(kpx4, w2x2, w2y3, theta1, phi, webHalf, bottomZ, cosPhi, sinPhi, "Quad Howe W1");

        var w4x1 = pxs3 - webHalf;
        var w4x2 = pxs3 + webHalf;
        var w4y3 = y3 + webHalf * tanPhi;
        var w4y4 = y3 - webHalf * tanPhi;
        var w4x1r = span - w4x1;
        var w4x2r = span - w4x2;
        // W3 spans the gap between W4 and W2, measured face to face. It starts at W2's inner foot
        // and aims at W4's outer top corner.
        var theta2 = DiagonalTheta(w4y3 - bottomZ, pxs4 - pxs3 - webDepth, "Quad Howe W3");
        var w3 = Diagonal(w2x1, w4x2, w4y3, theta2, phi, webHalf, bottomZ, cosPhi, sinPhi, "Quad Howe W3");

        var w6x1 = pxs2 - webHalf;
        var w6x2 = pxs2 + webHalf;
        var w6y3 = y2 + webHalf * tanPhi;
        var w6y4 = y2 - webHalf * tanPhi;
        var w6x1r = span - w6x1;
        var w6x2r = span - w6x2;
        var theta3 = DiagonalTheta(w6y3 - bottomZ, pxs3 - pxs2 - webDepth, "Quad Howe W5");
        var w5 = Diagonal(w4x1, w6x2, w6y3, theta3, phi, webHalf, bottomZ, cosPhi, sinPhi, "Quad Howe W5");

        // W8 sits at the first interval mark. W7 fills the gap from W6's inner foot to W8's outer
        // top corner.
        var w8x1 = pxsbot - webHalf;
        var w8x2 = pxsbot + webHalf;
        var w8y3 = y4_2 + webHalf * tanPhi;
        var w8y4 = y4_2 - webHalf * tanPhi;
        var w8x1r = span - w8x1;
        var w8x2r = span - w8x2;
        var theta4 = DiagonalTheta(w8y3 - bottomZ, pxs2 - pxsbot - webDepth, "Quad Howe W7");
        var w7 = Diagonal(w6x1, w8x2, w8y3, theta4, phi, webHalf, bottomZ, cosPhi, sinPhi, "Quad Howe W7");

        // The argument order must match QuadHoweDatums' constructor exactly. Many values are
        // doubles of the same unit, so a swap would compile silently.
        return new QuadHoweDatums(
            pxs, y4_2, pxsbot, pxss2, y2, pxss3, y3, pxss4, y4,
            pxep, pxss4r, pxss3r, pxss2r, pxs2r, pxs3r, pxs4r, pxep1, pxs4, pxs3, pxs2,
            kpx1, kpx4, kpy2, w2x1, w2x2, w2y3, w2y4, w2x1r, w2x2r, theta1,
            w1.X1, w1.Y2, w1.X3, w1.Y3, w1.X4, w1.Y4, w1.X5, w1.Y5, w1.X6,
            w4x1, w4x2, w4y3, w4y4, w4x1r, w4x2r, theta2,
            w3.X1, w3.Y2, w3.X3, w3.Y3, w3.X4, w3.Y4, w3.X5, w3.Y5, w3.X6,
            w6x1, w6x2, w6y3, w6y4, w6x1r, w6x2r, theta3,
            w5.X1, w5.Y2, w5.X3, w5.Y3, w5.X4, w5.Y4, w5.X5, w5.Y5, w5.X6,
            w8x1, w8x2, w8y3, w8y4, w8x1r, w8x2r, theta4,
            w7.X1, w7.Y2, w7.X3, w7.Y3, w7.X4, w7.Y4, w7.X5, w7.Y5, w7.X6);
    }

    /// <summary>
    /// Guards the run before dividing, so a web depth equal to or larger than the panel interval
    /// throws instead of producing an infinite or NaN angle.
    /// </summary>
    private static double DiagonalTheta(double rise, double run, string label)
    {
        EnsureDenominator(run, label + " run");
        return Atan(rise / run);
    }

    /// <summary>
    /// Turns a diagonal's centre angle into six outline points, offsetting each edge by half the
    /// web depth. Sine, cosine and sin(phi + theta) are all checked, because each one is used as a
    /// divisor below.
    /// </summary>
    private static QuadHoweDiagonalDatums Diagonal(double startX, double targetX2, double targetY3, double theta,
        double phi, double webHalf, double bottomZ, double cosPhi, double sinPhi, string label)
    {
        var sinTheta = Sin(theta);
        var cosTheta = Cos(theta);
        var intersection = Sin(phi + theta);
        EnsureDenominator(sinTheta, label + " sine");
        EnsureDenominator(cosTheta, label + " cosine");
        EnsureDenominator(intersection, label + "/top-chord intersection");
        var x1 = startX;
        // This vertical offset equals a perpendicular offset of half the web depth for a line at
        // angle theta.
        var y2 = bottomZ + webHalf / cosTheta;
        // This is where the diagonal's upper edge meets the top chord: the target corner moved
        // half/sin(phi + theta) along the chord direction.
        var x3 = targetX2 + cosPhi * webHalf / intersection;
        var y3 = targetY3 + sinPhi * webHalf / intersection;
        var x4 = targetX2;
        var y4 = targetY3;
        var x5 = targetX2;
        var y5 = targetY3 - webHalf / cosTheta;
        // This foot offset is horizontal: half/sin(theta) is the run covered by a perpendicular
        // offset of half the web depth.
        var x6 = x1 - webHalf / sinTheta;
        return new QuadHoweDiagonalDatums(x1, y2, x3, y3, x4, y4, x5, y5, x6);
    }

    /// <summary>
    /// Packs the result. Web and bottom-chord depths come from the parameters; the wedge and slider
    /// depths stay null unless the caller passes them. Every builder passes sharedOuter; a null
    /// value throws.
    /// </summary>
    private static QuadHoweGeometry Result(
        CommonTrussHeelPlan heel,
        double span,
        double pitch,
        double phi,
        double buttCut,
        double heelHeight,
        double scarfTotal,
        double bottomChordTop,
        double peakX,
        double peakZ,
        CommonTrussParameters parameters,
        IReadOnlyList<CommonTrussMemberProfile> members,
        double? wedgeDepth = null,
        double? sliderDepth = null,
        CommonTrussOuterGeometry? sharedOuter = null)
        => new()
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
            SharedOuterGeometry = sharedOuter ?? throw new CommonTrussCalculationException("Shared Common outer geometry is required.")
        };

    /// <summary>
    /// The match is ordinal and case-sensitive on the member name.
    /// </summary>
    private static CommonTrussMemberProfile Existing(IReadOnlyList<CommonTrussMemberProfile> members, string name) =>
        members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    /// <summary>
    /// Converts tuple points into CommonTrussPoint2 in the given order, which is the profile's
    /// traversal order.
    /// </summary>
    private static CommonTrussMemberProfile Profile(string name, double grainAngleRadians, params (double X, double Z)[] points)
        => new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    private static void EnsureDenominator(double value, string name)
    {
        // NaN and infinities fail double.IsFinite, so results of earlier invalid trigonometry are
        // rejected here too.
        if (!double.IsFinite(value) || Abs(value) <= Epsilon)
            throw new CommonTrussCalculationException("The selected dimensions produce an invalid " + name + ".");
    }

    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            // Fewer than three points cannot enclose an area, so such a member is rejected before
            // any coordinate is checked.
            if (member.Points.Count < 3)
                throw new CommonTrussCalculationException("Quad Howe member " + member.Name + " does not contain a valid profile.");
            foreach (var point in member.Points)
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                    throw new CommonTrussCalculationException("Quad Howe member " + member.Name + " contains a non-finite point.");
        }
    }
}
