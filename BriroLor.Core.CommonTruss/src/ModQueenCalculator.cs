using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss;

public static class ModQueenCalculator
{
    private const double Epsilon = 1e-9;

    public static ModQueenGeometry Calculate(CommonTrussParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        if (!string.Equals(parameters.TrussType, "Mod Queen", StringComparison.OrdinalIgnoreCase))
            throw new CommonTrussCalculationException("The Mod Queen solver requires Truss Type = Mod Queen.");

        // The heel plan is resolved before the outer geometry; the heel type it returns picks the
        // builder below.
        var heel = CommonTrussHeelResolver.Resolve(parameters);
        var shared = CommonTrussOuterGeometryCalculator.Calculate(parameters);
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
        var x = shared.SpanInches / 2.0;
        var z = Math.Tan(shared.PhiRadians) * x;
        var members = CoreMembers(
            shared.Members, shared.SpanInches, shared.ScarfTotalInches, x, z,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, x, z, parameters,
            members,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromWedge(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var x = shared.SpanInches / 2.0;
        var peakZ = Math.Tan(shared.PhiRadians) * x;
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, x, peakZ,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        var bottomZ = shared.BottomChordTopInches;
        // Wedges sit on top of the bottom chord, running from the bottom-chord scarf out to the
        // full scarf length, and rise by the wedge depth.
        var topZ = bottomZ + shared.WedgeDepthInches;
        members.Add(Profile("WDGL", 0.0,
            (shared.ScarfBottomChordInches, bottomZ),
            (shared.ScarfTotalInches, bottomZ),
            (shared.ScarfTotalInches, topZ)));
        members.Add(Profile("WDGR", 0.0,
            (shared.SpanInches - shared.ScarfBottomChordInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, bottomZ),
            (shared.SpanInches - shared.ScarfTotalInches, topZ)));
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, x, peakZ, parameters,
            members, wedgeDepth: shared.WedgeDepthInches,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromSlider(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var x = shared.SpanInches / 2.0;
        var z = Math.Tan(shared.PhiRadians) * x;
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, x, z,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        var phi = shared.PhiRadians;
        var span = shared.SpanInches;
        var tc = shared.BottomChordTopInches;
        var depth = shared.SliderDepthInches;
        // The slider's inner end is fixed at one-eighth of the span from each end.
        var innerX = span / 8.0;
        // innerZ is used as an x coordinate: the inner end cut is pulled back along the chord by
        // the slider depth.
        var innerZ = innerX - depth * Math.Sin(phi);
        var innerTop = Math.Tan(phi) * (innerX - shared.ScarfTotalInches) + tc;
        var outerTop = innerTop + depth * Math.Cos(phi);
        members.Add(Profile("SLDRL", phi,
            (0, 0), (0, tc), (shared.ScarfTotalInches, tc),
            (innerX, innerTop), (innerZ, outerTop)));
        members.Add(Profile("SLDRR", -phi,
            (span, 0), (span, tc), (span - shared.ScarfTotalInches, tc),
            (span - innerX, innerTop), (span - innerZ, outerTop)));
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, x, z, parameters,
            members, sliderDepth: depth,
            sharedOuter: shared);
    }

    private static ModQueenGeometry FromVertical(
        CommonTrussOuterGeometry shared,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel)
    {
        var x = shared.SpanInches / 2.0;
        var z = Math.Tan(shared.PhiRadians) * x;
        var members = CoreMembers(
                shared.Members, shared.SpanInches, shared.ScarfTotalInches, x, z,
                shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches)
            .ToList();
        var d = CalculateDatums(
            shared.SpanInches, shared.ScarfTotalInches, x, z,
            shared.BottomChordTopInches, shared.PhiRadians, parameters.WebDepthInches);
        members.AddRange(VerticalMembers(
            shared.SpanInches, shared.BottomChordTopInches, shared.PhiRadians,
            parameters.WebDepthInches, d));
        ValidateProfiles(members);
        return Result(
            heel, shared.SpanInches, shared.PitchX12, shared.PhiRadians,
            shared.ButtCutInches, shared.HeelHeightInches,
            shared.ScarfTotalInches, shared.BottomChordTopInches, x, z, parameters,
            members,
            sharedOuter: shared);
    }

    private static IReadOnlyList<CommonTrussMemberProfile> CoreMembers(
        IReadOnlyList<CommonTrussMemberProfile> sharedMembers,
        double span, double scarfTotal, double peakX, double peakZ, double bottomZ,
        double phi, double webDepth)
    {
        // The datums are recomputed here from the same inputs; FromVertical computes them again,
        // so both must get identical arguments.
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
        var t = webDepth / 2.0;
        // topZ is set to the web depth and used as an x coordinate: the inner face of each heel
        // post lies one web depth in from the truss end.
        var topZ = webDepth;
        // Top of each heel post where it meets the top chord: rise of the chord over one web depth
        // of run.
        var fsSlope = Math.Tan(phi) * webDepth;
        var rightX = span - topZ;
        var result = new List<CommonTrussMemberProfile>(4)
        {
            Profile("HWL", vertical,
                (0, 0), (0, bottomZ), (topZ, bottomZ), (topZ, fsSlope)),
            Profile("HWR", vertical,
                (span, 0), (span, bottomZ), (rightX, bottomZ), (rightX, fsSlope))
        };
        // The struts end at the W4 datum corner (W4x3, W4y3) and start at the heel post's inner
        // face (topZ), so their run is the distance between them.
        var x = d.W4x3;
        var z = d.W4y3;
        var denominator = x - topZ;
        EnsureDenominator(denominator, "Mod Queen heel-strut run");
        var theta = Math.Atan((z - bottomZ) / denominator);
        var scarfAngle = theta - phi;
        CommonTrussMemberProfile stl;
        CommonTrussMemberProfile str;
        // Above 10 degrees between strut and top chord, the strut is cut with a scarf along the
        // top chord (six points); otherwise it gets a five-point outline that stops against W4.
        if (scarfAngle * 180.0 / Math.PI > 10.0)
        {
            var theta6 = theta;
            var cosine = Math.Cos(theta6);
            var sine = Math.Sin(theta6);
            // Sine of the strut-to-chord angle; dividing t by it slides the strut edge along the
            // top chord to where it meets the chord line.
            var parallel = Math.Sin(scarfAngle);
            // Angle between the strut and the W4 normal; its cosine scales t into the offset along
            // W4 to the strut edge.
            var w4Angle = Math.PI / 2.0 - d.Theta4 - theta6;
            var w4Normal = Math.Cos(w4Angle);
            EnsureDenominator(cosine, "scarfed Mod Queen strut cosine");
            EnsureDenominator(sine, "scarfed Mod Queen strut sine");
            EnsureDenominator(parallel, "scarfed Mod Queen strut top-chord intersection");
            EnsureDenominator(w4Normal, "scarfed Mod Queen W4 intersection");
            var s2x2 = topZ;
            var s2y2 = bottomZ + t / cosine;
            var s2x3 = topZ + t / sine;
            var s2y3 = bottomZ;
            var s3x1 = x - Math.Cos(phi) * t / parallel;
            var s3y1 = z - Math.Sin(phi) * t / parallel;
            var s3x4 = x + Math.Cos(d.Theta4) * t / w4Normal;
            var s3y4 = z - Math.Sin(d.Theta4) * t / w4Normal;
            stl = Profile("STL", theta6,
                (topZ, bottomZ), (s2x2, s2y2), (s3x1, s3y1), (x, z),
                (s3x4, s3y4), (s2x3, s2y3));
            str = Profile("STR", -theta6,
                (span - topZ, bottomZ), (span - s2x2, s2y2), (span - s3x1, s3y1),
                (span - x, z), (span - s3x4, s3y4), (span - s2x3, s2y3));
        }
        else
        {
            // Holds Cos(theta), not a sine; it widens the half web depth t into a vertical offset
            // at the heel end.
            var sine = Math.Cos(theta);
            EnsureDenominator(sine, "Mod Queen low-angle strut cosine");
            // Low-angle strut: the slope is re-solved so the strut's lower edge, not its centre
            // line, meets the W4 corner; the result feeds back into its own cosine.
            var theta5 = Math.Atan((z - bottomZ - t / sine) / denominator);
            // Two fixed refinement passes on theta5 rather than a tolerance loop; each pass
            // re-reads the vertical offset t / cos(theta5) at the newest angle.
            for (var pass = 0; pass < 2; pass++)
            {
                var refinedSine = Math.Cos(theta5);
                EnsureDenominator(refinedSine, "Mod Queen low-angle refined strut cosine");
                theta5 = Math.Atan((z - bottomZ - t / refinedSine) / denominator);
            }
            var cosine = Math.Cos(theta5);
            var sine2 = Math.Sin(theta5);
            var w4Angle = Math.PI / 2.0 - d.Theta4 - theta5;
            var w4Normal = Math.Cos(w4Angle);
            EnsureDenominator(cosine, "Mod Queen low-angle strut cosine");
            EnsureDenominator(sine2, "Mod Queen low-angle strut sine");
            EnsureDenominator(w4Normal, "Mod Queen low-angle W4 intersection");
            var s2x2 = topZ;
            var s2y2 = bottomZ + t / cosine;
            var s2x3 = topZ + t / sine2;
            var s2y3 = bottomZ;
            // In the low-angle branch the offset along W4 uses the full web depth, not the half
            // depth t, since the strut's far edge is the one that bears on W4.
            var s3x1 = x + Math.Cos(d.Theta4) * webDepth / w4Normal;
            var s3y1 = z - Math.Sin(d.Theta4) * webDepth / w4Normal;
            stl = Profile("STL", theta5,
                (topZ, bottomZ), (s2x2, s2y2), (x, z), (s3x1, s3y1), (s2x3, s2y3));
            str = Profile("STR", -theta5,
                (span - topZ, bottomZ), (span - s2x2, s2y2), (span - x, z),
                (span - s3x1, s3y1), (span - s2x3, s2y3));
        }
        result.Add(stl);
        result.Add(str);
        return result;
    }

    internal static ModQueenDatums CalculateDatums(ModQueenGeometry geometry) =>
        CalculateDatums(
            geometry.SpanInches, geometry.ScarfTotalInches,
            geometry.PeakXInches, geometry.PeakZInches,
            geometry.BottomChordTopInches, geometry.PhiRadians, geometry.WebDepthInches);

    internal static ModQueenDatums CalculateDatums(
        double span, double scarfTotal, double peakX, double peakZ, double bottomZ, double phi, double webDepth)
    {
        var t = Math.Tan(phi);
        var w = webDepth / 2.0;
        // The web panel points split the span between the two scarf ends, so the scarf total is
        // taken off both sides before dividing into sixths and quarters.
        var span6 = (span - 2.0 * scarfTotal) / 6.0;
        var span4 = (span - 2.0 * scarfTotal) / 4.0;
        // x3 and x5 are the one-sixth and two-sixths panel points on the left; x4 is the
        // one-quarter point. For example a span of 360 with scarfTotal 12 gives span6 = 56, x3 =
        // 68, x5 = 124 and x4 = 96.
        var x3 = scarfTotal + span6;
        var x5 = scarfTotal + 2.0 * span6;
        var x4 = scarfTotal + span4;
        var apexX = peakX;
        // The right-side points mirror the left ones about the span, so the right members are
        // built from span minus each left x.
        var x8 = span - x5;
        var z8 = span - x3;
        var z7 = span - x4;
        // Top-chord heights over x3 and x5, measured from z = 0 at the truss end along tan(phi).
        var wz2 = t * x3;
        var wz5 = t * x5;
        var wx2 = peakX + w;
        var wz3 = peakZ - w * t;
        var wz4 = peakX - w;
        // W2 runs from the peak web's left face at apexX - w down to the x5 panel point; a zero
        // run means the peak web and the panel point coincide.
        var tx = apexX - x5 - w;
        EnsureDenominator(tx, "Mod Queen W2 run");
        var w2Slope = Math.Atan((wz5 - bottomZ) / tx);
        var sin2 = Math.Sin(w2Slope);
        var cos2 = Math.Cos(w2Slope);
        // Cosine of (90 degrees - slope - phi), which is sin(slope + phi); dividing half the web
        // depth by it gives the offset along the top chord where W2's faces cross it.
        var para2 = Math.Cos(Math.PI / 2.0 - w2Slope - phi);
        EnsureDenominator(sin2, "Mod Queen W2 sine");
        EnsureDenominator(cos2, "Mod Queen W2 cosine");
        EnsureDenominator(para2, "Mod Queen W2/top-chord intersection");
        var wx3 = apexX - w;
        // The bottom corner of W2 is pushed out by w / sin(slope) so the member's half depth is
        // kept at its slanted cut.
        var wx1 = wx3 - w / sin2;
        var wx4 = x5;
        var wz1 = wz5 - w / cos2;
        // wz6 holds an x value (x5) even though its name suggests a height; it is used as an x
        // coordinate in W2.
        var wz6 = x5;
        var wz7 = wz5;
        var wx6 = x5 + Math.Cos(phi) * w / para2;
        var wz9 = wz5 + Math.Sin(phi) * w / para2;
        var wx5 = wx3;
        var wz8 = bottomZ + w / cos2;
        var tx3 = x5 - x4;
        EnsureDenominator(tx3, "Mod Queen W3 run");
        var cc = Math.Atan((wz5 - bottomZ) / tx3);
        var cs = Math.Sin(cc);
        var cd = Math.Cos(cc);
        // For W3 the top-chord crossing uses sin(cc - phi), the angle between W3 and the chord; W3
        // slopes the other way from W2, so the signs differ.
        var cp = Math.Sin(cc - phi);
        EnsureDenominator(cs, "Mod Queen W3 sine");
        EnsureDenominator(cd, "Mod Queen W3 cosine");
        EnsureDenominator(cp, "Mod Queen W3/top-chord intersection");
        var cx1 = wz5 - w / cd;
        var cx2 = x4 + w / cs;
        var cx5 = bottomZ + w / cd;
        var cx3 = x5 - Math.Cos(phi) * w / cp;
        var cx4 = wz5 - Math.Sin(phi) * w / cp;
        var ns = x4 - x3;
        EnsureDenominator(ns, "Mod Queen W4 run");
        var ns2 = Math.Atan((wz2 - bottomZ) / ns);
        var ns1 = Math.Sin(ns2);
        var ns4 = Math.Cos(ns2);
        // Same W4 crossing rule as for W2: cos(90 degrees - slope - phi) equals sin(slope + phi).
        var ns5 = Math.Cos(Math.PI / 2.0 - ns2 - phi);
        EnsureDenominator(ns1, "Mod Queen W4 sine");
        EnsureDenominator(ns4, "Mod Queen W4 cosine");
        EnsureDenominator(ns5, "Mod Queen W4/top-chord intersection");
        // W4 toe on the bottom chord, set back from x4 by w / sin(slope) so the slanted cut keeps
        // half the web depth.
        var ns3 = x4 - w / ns1;
        var ns8 = x3 - Math.Cos(phi) * w / ns5;
        var ns7 = wz2 - Math.Sin(phi) * w / ns5;
        var ns9 = x3 + Math.Cos(phi) * w / ns5;
        var ns6 = wz2 + Math.Sin(phi) * w / ns5;
        var ns10 = bottomZ + w / ns4;
        return new ModQueenDatums(
            x3, wz2, x5, wz5, x8, z8, z7, apexX, x4, wx2, wz3, wz4,
            w2Slope, wx3, wx1, wx4, wz1, wz6, wz7, wx6, wz9, wx5, wz8,
            cc, cx1, cx2, cx5, cx3, cx4, ns2, ns3, ns8, ns7, ns9, ns6, ns10);
    }

    /// <summary>
    /// The shared outer geometry is optional only in signature; leaving it null always throws.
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
    /// First throws if the outer geometry has no member with this exact case-sensitive name.
    /// </summary>
    private static CommonTrussMemberProfile Existing(
        IReadOnlyList<CommonTrussMemberProfile> members, string name) =>
        members.First(member => string.Equals(member.Name, name, StringComparison.Ordinal));

    private static CommonTrussMemberProfile Profile(
        string name, double grainAngleRadians, params (double X, double Z)[] points) =>
        new(name, grainAngleRadians, points.Select(point => new CommonTrussPoint2(point.X, point.Z)).ToArray());

    /// <summary>
    /// Guards every divisor and angle input: NaN, infinity or any magnitude up to 1e-9 means the
    /// chosen dimensions give no usable shape, so the call fails with a readable message instead of
    /// returning broken points.
    /// </summary>
    private static void EnsureDenominator(double value, string name)
    {
        if (!double.IsFinite(value) || Math.Abs(value) <= Epsilon)
            throw new CommonTrussCalculationException($"The selected dimensions produce an invalid {name}.");
    }

    /// <summary>
    /// Each outline needs at least three points and only finite coordinates; one bad member rejects
    /// the whole truss.
    /// </summary>
    private static void ValidateProfiles(IEnumerable<CommonTrussMemberProfile> members)
    {
        foreach (var member in members)
        {
            if (member.Points.Count < 3)
                throw new CommonTrussCalculationException($"Mod Queen member {member.Name} does not contain a valid profile.");
            foreach (var point in member.Points)
                if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
                    throw new CommonTrussCalculationException($"Mod Queen member {member.Name} contains a non-finite point.");
        }
    }
}
