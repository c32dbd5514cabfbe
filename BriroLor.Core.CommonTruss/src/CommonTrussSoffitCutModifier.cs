/*
 * Trims the overhanging tails of top-chord member profiles for a fascia or soffit detail, working
 * on either a plain member list or a gable geometry. Both public entry points pass a set of target
 * member names to a shared loop. The loop picks a side from each name's prefix and reshapes that
 * member's four-point outline using the fascia type, the soffit mode and that side's overhang. If
 * no member changes, the caller's own list comes back, so the gable path can detect this by
 * reference and reuse its input.
 */
using System;
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public static class CommonTrussSoffitCutModifier
{
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Only the two main top chords, TCL and TCR, are reshaped; every other member passes through
    /// untouched.
    /// </summary>
    public static IReadOnlyList<CommonTrussMemberProfile> ApplyNormalMembers(
        IReadOnlyList<CommonTrussMemberProfile> members,
        CommonTrussParameters parameters,
        CommonTrussSoffitOptions options)
    {
        return ApplyMembers(
            members,
            parameters,
            options,
            new HashSet<string>(StringComparer.Ordinal)
            {
                "TCL",
                "TCR",
            });
    }

    /// <summary>
    /// Gables also reshape TCL1 and TCR1; because those names begin with TCL or TCR, they take the
    /// same left or right overhang as the main chords.
    /// </summary>
    public static CommonTrussGableGeometry ApplyGable(
        CommonTrussGableGeometry geometry,
        CommonTrussParameters parameters,
        CommonTrussSoffitOptions options)
    {
        ArgumentNullException.ThrowIfNull(geometry);

        IReadOnlyList<CommonTrussMemberProfile> members = ApplyMembers(
            geometry.Members,
            parameters,
            options,
            new HashSet<string>(StringComparer.Ordinal)
            {
                "TCL",
                "TCR",
                "TCL1",
                "TCR1",
            });

        // ApplyMembers returns the same list instance when nothing was modified, so reference
        // equality means no new geometry is needed.
        if (ReferenceEquals(members, geometry.Members))
        {
            return geometry;
        }

        return new CommonTrussGableGeometry
        {
            HeelType = geometry.HeelType,
            SpanInches = geometry.SpanInches,
            PhiRadians = geometry.PhiRadians,
            ScarfTotalInches = geometry.ScarfTotalInches,
            BottomChordTopInches = geometry.BottomChordTopInches,
            HeelHeightInches = geometry.HeelHeightInches,
            PeakXInches = geometry.PeakXInches,
            PeakZInches = geometry.PeakZInches,
            Members = members,
        };
    }

    private static IReadOnlyList<CommonTrussMemberProfile> ApplyMembers(
        IReadOnlyList<CommonTrussMemberProfile> members,
        CommonTrussParameters parameters,
        CommonTrussSoffitOptions options,
        HashSet<string> targetNames)
    {
        ArgumentNullException.ThrowIfNull(members);
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(options);

        // With tail modification off, no member is inspected and the input list itself is
        // returned.
        if (!options.TopChordTailModificationActive)
        {
            return members;
        }

        bool changed = false;
        CommonTrussMemberProfile[] modified = new CommonTrussMemberProfile[members.Count];
        for (int index = 0; index < members.Count; index++)
        {
            CommonTrussMemberProfile profile = members[index];
            if (!targetNames.Contains(profile.Name))
            {
                modified[index] = profile;
                continue;
            }

            // Any target name that does not start with TCL is treated as the right side.
            string side = profile.Name.StartsWith("TCL", StringComparison.Ordinal)
                ? "LEFT"
                : "RIGHT";
            CommonTrussMemberProfile result = ApplyTopChord(profile, side, parameters, options);
            modified[index] = result;
            changed |= !ReferenceEquals(result, profile);
        }

        // Returning the original list instead of an equivalent array keeps the reference check in
        // ApplyGable meaningful.
        return changed ? modified : members;
    }

    private static CommonTrussMemberProfile ApplyTopChord(
        CommonTrussMemberProfile profile,
        string side,
        CommonTrussParameters parameters,
        CommonTrussSoffitOptions options)
    {
        bool left = side == "LEFT";
        double overhang = left ? parameters.OverhangLeftInches : parameters.OverhangRightInches;
        // A zero or negative overhang leaves the member unchanged, and this happens before the
        // point count is checked.
        if (overhang <= 0.0)
        {
            return profile;
        }

        if (profile.Points.Count != 4)
        {
            throw new CommonTrussCalculationException(
                "Soffit-cut source member " + profile.Name + " must have four profile points.");
        }

        CommonTrussPoint2 p0 = profile.Points[0];
        CommonTrussPoint2 p1 = profile.Points[1];
        CommonTrussPoint2 p2 = profile.Points[2];
        CommonTrussPoint2 p3 = profile.Points[3];
        // Slope equals pitch/12, since it is the tangent of atan(pitch/12); a zero pitch is
        // rejected because the cut run below divides by slope.
        double angle = Math.Atan(parameters.PitchX12 / 12.0);
        double slope = Math.Tan(angle);
        double cosine = Math.Cos(angle);
        double sine = Math.Sin(angle);
        if (Math.Abs(slope) <= Epsilon)
        {
            throw new CommonTrussCalculationException("The pitch cannot produce a valid soffit cut.");
        }

        // SQUARE moves only p0: along X by depth times slope times cosine (toward larger X on the
        // left, smaller on the right) and up Z by depth times slope times sine. At pitch 12 and
        // depth 3.5, both shifts are about 2.47. This runs even when the soffit cut is off.
        if (options.FasciaType == "SQUARE")
        {
            double direction = left ? 1.0 : -1.0;
            var squareP0 = new CommonTrussPoint2(
                p0.X + (direction * parameters.TopChordDepthInches * slope * cosine),
                p0.Z + (parameters.TopChordDepthInches * slope * sine));
            return new CommonTrussMemberProfile(
                profile.Name,
                profile.GrainAngleRadians,
                new[] { squareP0, p1, p2, p3 });
        }

        if (!options.SoffitCutActive)
        {
            return profile;
        }

        if (options.FasciaType is not ("DROP"
            or "BEVEL"
            or "FLUSH"))
        {
            throw new CommonTrussCalculationException(
                "Sub-fascia type must be DROP, BEVEL, FLUSH, or SQUARE.");
        }

        // DROP lowers the fascia bottom by an extra fascia width times slope; BEVEL and FLUSH
        // subtract only the fascia depth from p3.Z.
        double bottomFasciaZ = options.FasciaType == "DROP"
            ? p3.Z - (options.FasciaWidthInches * slope) - options.FasciaDepthInches
            : p3.Z - options.FasciaDepthInches;
        // A FLUSH cut mode sits exactly at the fascia bottom; any other mode raises it by the
        // offset.
        double cutZ = options.SoffitCutMode == "FLUSH"
            ? bottomFasciaZ
            : bottomFasciaZ + options.SoffitCutOffsetInches;
        // If the cut line is not above p0, there is nothing to remove.
        if (cutZ <= p0.Z + Epsilon)
        {
            return profile;
        }

        double outerX = left ? 0.0 : parameters.SpanInches;
        // A cut line above zero replaces p0 with a step across to the outer wall line (X of 0 or
        // the span) and then down to Z of 0, giving six points.
        if (cutZ > 0.0)
        {
            return new CommonTrussMemberProfile(
                profile.Name,
                profile.GrainAngleRadians,
                new[]
                {
                    new CommonTrussPoint2(p0.X, cutZ),
                    new CommonTrussPoint2(outerX, cutZ),
                    new CommonTrussPoint2(outerX, 0.0),
                    p1,
                    p2,
                    p3,
                });
        }

        double cutDirection = left ? 1.0 : -1.0;
        // Otherwise the new edge is horizontal at cutZ and ends where a line rising from p0 at the
        // slope reaches cutZ. For example, p0.Z of -10, cutZ of -4 and slope 0.5 give a run of 12,
        // which produces five points.
        double cutRun = (cutZ - p0.Z) / slope;
        return new CommonTrussMemberProfile(
            profile.Name,
            profile.GrainAngleRadians,
            new[]
            {
                new CommonTrussPoint2(p0.X, cutZ),
                new CommonTrussPoint2(p0.X + (cutDirection * cutRun), cutZ),
                p1,
                p2,
                p3,
            });
    }
}
