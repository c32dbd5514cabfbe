/*
 * Builds a cladding plan of flat panel specs that cover the gable end walls of a truss array and,
 * for a raised heel, the heel bands along both eave sides. The legacy overload resolves a heel
 * plan and typed options, then hands off to the typed overload, which validates its inputs and
 * cross-checks the array plan against the parameters. It then draws a gable outline in span-height
 * coordinates and a heel band outline in length-height coordinates. OrderedProfile puts each
 * outline in counter-clockwise order, and Panel pairs it with a depth range along Y or X plus the
 * shared material settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace BriroLor.Core.CommonTruss
{
    public static class CommonTrussGableCladdingCalculator
    {
        /// <summary>
        /// Tolerance used for matching ply and length, rejecting near-zero pitch trigonometry,
        /// panel depth extents and the doubled polygon areas.
        /// </summary>
        private const double Epsilon = 1.0e-9;
        /// <summary>
        /// Legacy entry point: derives the heel from the parameters and converts the legacy
        /// sections into typed options, so both entry points produce identical validation and
        /// geometry.
        /// </summary>
        public static CommonTrussGableCladdingPlan Calculate(
            CommonTrussParameters parameters,
            CommonTrussArrayPlan arrayPlan,
            CommonTrussLegacySections legacySections)
        {
            return Calculate(
                parameters,
                arrayPlan,
                CommonTrussHeelResolver.Resolve(parameters),
                CommonTrussGableCladdingOptions.FromLegacy(parameters, legacySections));
        }

        /// <summary>
        /// Throws CommonTrussCalculationException on any failed check; when cladding is disabled it
        /// still validates the parameters and array plan, but skips the option and heel checks.
        /// </summary>
        public static CommonTrussGableCladdingPlan Calculate(
            CommonTrussParameters parameters,
            CommonTrussArrayPlan arrayPlan,
            CommonTrussHeelPlan heel,
            CommonTrussGableCladdingOptions options)
        {
            ArgumentNullException.ThrowIfNull(parameters);
            ArgumentNullException.ThrowIfNull(arrayPlan);
            ArgumentNullException.ThrowIfNull(heel);
            ArgumentNullException.ThrowIfNull(options);
            CommonTrussTypeGuard.RequireSupported(parameters, "Common gable-wall cladding calculator");
            ValidatePositive(parameters.SpanInches, nameof(CommonTrussParameters.SpanInches));
            ValidatePositive(parameters.PitchX12, nameof(CommonTrussParameters.PitchX12));
            ValidatePositive(parameters.TopChordDepthInches, nameof(CommonTrussParameters.TopChordDepthInches));
            ValidatePositive(parameters.PlyThicknessInches, nameof(CommonTrussParameters.PlyThicknessInches));
            ValidatePositive(parameters.BuildingLengthInches, nameof(CommonTrussParameters.BuildingLengthInches));
            // The array plan must describe the same ply and building length as the parameters,
            // because both panel depths and the heel band width are computed from arrayPlan
            // values.
            if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
            {
                throw new CommonTrussCalculationException("The gable-wall cladding array plan ply does not match Common Truss parameters.");
            }

            if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
            {
                throw new CommonTrussCalculationException("The gable-wall cladding array length does not match Common Truss parameters.");
            }

            // A null or non-YES/NO value throws inside NormalizeYesNo before this comparison.
            var expectedAdvanced = NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(CommonTrussParameters.AdvancedRoofOptions)) == "YES";
            if (expectedAdvanced != options.AdvancedEnabled)
            {
                throw new CommonTrussCalculationException("The typed gable-wall cladding options do not match the Common Truss Advanced Roof Options state.");
            }

            // Trimmed and upper-cased, so " front " is accepted as FRONT; a null mode becomes null
            // and fails the check below.
            var gableMode = arrayPlan.GableMode?.Trim().ToUpperInvariant();
            if (gableMode is not ("ON" or "FRONT" or "OFF"))
            {
                throw new CommonTrussCalculationException("The gable-wall cladding array plan must use normalized gable mode ON, FRONT, or OFF.");
            }

            // The comparison is exact and case-sensitive: any heel type other than "STANDARD",
            // including a differently cased one or null, counts as raised.
            var raisedHeel = !string.Equals(heel.HeelType, "STANDARD", StringComparison.Ordinal);
            // A disabled plan keeps the heel and gable mode for reporting but zeroes every
            // dimension and carries no panels.
            if (!options.Enabled)
            {
                return new CommonTrussGableCladdingPlan
                {
                    AdvancedEnabled = options.AdvancedEnabled,
                    Enabled = false,
                    RaisedHeel = raisedHeel,
                    HeelType = heel.HeelType,
                    ButtCutInches = heel.ButtCutInches,
                    GableMode = gableMode,
                    MaterialId = "NONE",
                    ThicknessInches = 0.0,
                    GapInches = 0.0,
                    TopOffsetInches = 0.0,
                    BottomOffsetInches = 0.0,
                    MaterialVerticalOffsetInches = 0.0,
                    MaterialHorizontalOffsetInches = 0.0,
                    WallLayerOffsetInches = 0.0,
                    Panels = []
                };
            }

            // Offsets may be zero or negative; only thickness must be strictly positive.
            ValidatePositive(options.ThicknessInches, nameof(CommonTrussGableCladdingOptions.ThicknessInches));
            ValidateFinite(options.GapInches, nameof(CommonTrussGableCladdingOptions.GapInches));
            ValidateFinite(options.TopOffsetInches, nameof(CommonTrussGableCladdingOptions.TopOffsetInches));
            ValidateFinite(options.BottomOffsetInches, nameof(CommonTrussGableCladdingOptions.BottomOffsetInches));
            ValidateFinite(options.MaterialVerticalOffsetInches, nameof(CommonTrussGableCladdingOptions.MaterialVerticalOffsetInches));
            ValidateFinite(options.MaterialHorizontalOffsetInches, nameof(CommonTrussGableCladdingOptions.MaterialHorizontalOffsetInches));
            ValidateFinite(options.WallLayerOffsetInches, nameof(CommonTrussGableCladdingOptions.WallLayerOffsetInches));
            ValidateFinite(heel.ButtCutInches, nameof(CommonTrussHeelPlan.ButtCutInches));

            // For example, a pitch of 6 gives tanPhi 0.5 and cosPhi about 0.894. The check rejects
            // a pitch so small that its tangent is within Epsilon of zero.
            var tanPhi = parameters.PitchX12 / 12.0;
            var cosPhi = Math.Cos(Math.Atan(tanPhi));
            if (!double.IsFinite(cosPhi) || Math.Abs(cosPhi) <= Epsilon || !double.IsFinite(tanPhi) || Math.Abs(tanPhi) <= Epsilon)
            {
                throw new CommonTrussCalculationException("The selected pitch cannot produce Common/Fink gable-wall cladding.");
            }

            // Vertical height of the top chord measured plumb: a depth of 3.5 at pitch 6 gives
            // about 3.913.
            var topChordPlumbHeight = parameters.TopChordDepthInches / cosPhi;
            // Heights are measured from the heel's top at zero, so the wall's bottom sits below it
            // by the butt cut plus the bottom offset.
            var bottomZ = -heel.ButtCutInches - options.BottomOffsetInches;
            var shoulderZ = topChordPlumbHeight + options.TopOffsetInches;
            var span = parameters.SpanInches;
            var peakX = span / 2.0;
            // The peak is the rise over half the span plus the same lift as the shoulder; span 288
            // at pitch 6 with no top offset gives 72 + 3.913 = 75.913.
            var peakZ = (span / 2.0) * tanPhi + topChordPlumbHeight + options.TopOffsetInches;
            var profile = BuildGableProfile(span, peakX, peakZ, bottomZ, shoulderZ, tanPhi);

            // The capacity matches the largest panel count: front and back, plus two heel panels.
            var panels = new List<CommonTrussGableCladdingPanelSpec>(raisedHeel ? 4 : 2);
            // The front panel sits outside the ply at depth zero. With ply 1.5, wall offset 0.5,
            // gap 0.25 and thickness 0.5, it runs from -2.75 to -2.25, and its exterior is the MIN
            // side.
            var frontInner = -arrayPlan.PlyInches - options.WallLayerOffsetInches - options.GapInches;
            panels.Add(Panel("GABLE_CLADDING_FRONT", "FRONT", "Y", profile, frontInner - options.ThicknessInches, frontInner, "MIN", options));

            // Any mode except FRONT, including OFF, also gets a back panel mirrored past the
            // array's far end.
            if (!string.Equals(gableMode, "FRONT", StringComparison.Ordinal))
            {
                // With length 240 and the values above, backInner is 239.25, so the back panel
                // runs from 239.25 to 239.75.
                var backInner = arrayPlan.ArrayLengthInches - arrayPlan.PlyInches + options.WallLayerOffsetInches + options.GapInches;
                panels.Add(Panel("GABLE_CLADDING_BACK", "BACK", "Y", profile, backInner, backInner + options.ThicknessInches, "MAX", options));
            }

            if (raisedHeel)
            {
                // The rectangle spans the array length from -ply to length minus ply and the
                // height from -butt cut to zero. A zero butt cut makes it degenerate, and
                // OrderedProfile then throws.
                var heelBandProfile = OrderedProfile(
                    [
                        new CommonTrussPoint2(-arrayPlan.PlyInches, -heel.ButtCutInches),
                        new CommonTrussPoint2(arrayPlan.ArrayLengthInches - arrayPlan.PlyInches, -heel.ButtCutInches),
                        new CommonTrussPoint2(arrayPlan.ArrayLengthInches - arrayPlan.PlyInches, 0.0),
                        new CommonTrussPoint2(-arrayPlan.PlyInches, 0.0)
                    ],
                    "Raised-heel wall cladding");
                // The heel panels extrude along X, outside the span's two ends at 0 and
                // SpanInches, with the same wall and gap allowance used for the gable panels.
                var outerAllowance = options.WallLayerOffsetInches + options.GapInches;
                panels.Add(Panel("HEEL_CLADDING_R", "HEEL_RIGHT_RUBY", "X", heelBandProfile, -outerAllowance - options.ThicknessInches, -outerAllowance, "MIN", options));
                panels.Add(Panel("HEEL_CLADDING_L", "HEEL_LEFT_RUBY", "X", heelBandProfile, parameters.SpanInches + outerAllowance, parameters.SpanInches + outerAllowance + options.ThicknessInches, "MAX", options));
            }

            return new CommonTrussGableCladdingPlan
            {
                AdvancedEnabled = true,
                Enabled = true,
                RaisedHeel = raisedHeel,
                HeelType = heel.HeelType,
                ButtCutInches = heel.ButtCutInches,
                GableMode = gableMode,
                MaterialId = options.MaterialId,
                ThicknessInches = options.ThicknessInches,
                GapInches = options.GapInches,
                TopOffsetInches = options.TopOffsetInches,
                BottomOffsetInches = options.BottomOffsetInches,
                MaterialVerticalOffsetInches = options.MaterialVerticalOffsetInches,
                MaterialHorizontalOffsetInches = options.MaterialHorizontalOffsetInches,
                WallLayerOffsetInches = options.WallLayerOffsetInches,
                Panels = panels
            };
        }

        private static CommonTrussGableCladdingPanelSpec Panel(
            string name,
            string location,
            string axis,
            IReadOnlyList<CommonTrussPoint2> profile,
            double depthMin,
            double depthMax,
            string exteriorFace,
            CommonTrussGableCladdingOptions options)
        {
            // Requires a finite extent wider than Epsilon, so a panel never has zero or inverted
            // thickness.
            if (!double.IsFinite(depthMin) || !double.IsFinite(depthMax) || depthMax - depthMin <= Epsilon)
            {
                throw new CommonTrussCalculationException($"{name} has no valid cladding extrusion depth.");
            }

            return new CommonTrussGableCladdingPanelSpec
            {
                Name = name,
                Location = location,
                Axis = axis,
                Profile = profile,
                DepthMinInches = depthMin,
                DepthMaxInches = depthMax,
                ExteriorFace = exteriorFace,
                ThicknessInches = options.ThicknessInches,
                MaterialId = options.MaterialId,
                MaterialVerticalOffsetInches = options.MaterialVerticalOffsetInches,
                MaterialHorizontalOffsetInches = options.MaterialHorizontalOffsetInches
            };
        }

        /// <summary>
        /// Returns a pentagon (base corners, shoulders, peak) when the shoulder is at or above the
        /// bottom. Otherwise it returns a triangle cut off where the roof slope crosses the bottom
        /// line.
        /// </summary>
        private static IReadOnlyList<CommonTrussPoint2> BuildGableProfile(
            double span,
            double peakX,
            double peakZ,
            double bottomZ,
            double shoulderZ,
            double tanPhi)
        {
            // This happens when a negative top offset or a large bottom drop puts the bottom line
            // above the eave shoulders.
            if (shoulderZ < bottomZ)
            {
                // The slope rises tanPhi per unit from the shoulder, so it reaches bottomZ after
                // this run. With shoulder -2, bottom 0 and tanPhi 0.5, the run is 4, giving base
                // points 4 and 284 on a 288 span.
                var run = (bottomZ - shoulderZ) / tanPhi;
                var left = run;
                var right = span - run;
                if (!double.IsFinite(left) || !double.IsFinite(right) || right - left <= Epsilon)
                {
                    throw new CommonTrussCalculationException("The gable-wall cladding offsets remove the complete profile.");
                }

                return OrderedProfile(
                    [
                        new CommonTrussPoint2(left, bottomZ),
                        new CommonTrussPoint2(right, bottomZ),
                        new CommonTrussPoint2(peakX, peakZ)
                    ],
                    "Gable-wall cladding");
            }

            // When the shoulder equals the bottom, the side edges collapse to points, but the area
            // stays positive and the outline is still accepted.
            return OrderedProfile(
                [
                    new CommonTrussPoint2(0.0, bottomZ),
                    new CommonTrussPoint2(span, bottomZ),
                    new CommonTrussPoint2(span, shoulderZ),
                    new CommonTrussPoint2(peakX, peakZ),
                    new CommonTrussPoint2(0.0, shoulderZ)
                ],
                "Gable-wall cladding");
        }

        /// <summary>
        /// Validates the outline and returns a new array in counter-clockwise X-Z order, reversing
        /// the input when it is clockwise.
        /// </summary>
        private static IReadOnlyList<CommonTrussPoint2> OrderedProfile(IReadOnlyList<CommonTrussPoint2> points, string label)
        {
            if (points.Count < 3)
            {
                throw new CommonTrussCalculationException($"{label} requires at least three profile points.");
            }

            if (points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Z)))
            {
                throw new CommonTrussCalculationException($"{label} contains a non-finite profile point.");
            }

            // Shoelace sum: the result is twice the signed area, positive for counter-clockwise
            // points with Z up.
            var signedArea = 0.0;
            for (var index = 0; index < points.Count; index++)
            {
                var current = points[index];
                var next = points[(index + 1) % points.Count];
                signedArea += current.X * next.Z - next.X * current.Z;
            }

            if (Math.Abs(signedArea) <= Epsilon)
            {
                throw new CommonTrussCalculationException($"{label} produced a degenerate profile.");
            }

            // The heel rectangle and both gable outlines are listed counter-clockwise for positive
            // heights, so they return unreversed.
            return signedArea > 0.0 ? points.ToArray() : points.Reverse().ToArray();
        }

        /// <summary>
        /// Case and surrounding spaces are ignored; null or any other word throws.
        /// </summary>
        private static string NormalizeYesNo(string? value, string label)
        {
            return value?.Trim().ToUpperInvariant() switch
            {
                "YES" => "YES",
                "NO" => "NO",
                _ => throw new CommonTrussCalculationException($"{label} must be YES or NO.")
            };
        }

        /// <summary>
        /// Rejects NaN, infinities, zero and negatives.
        /// </summary>
        private static void ValidatePositive(double value, string name)
        {
            if (!double.IsFinite(value) || value <= 0.0)
            {
                throw new CommonTrussCalculationException($"{name} must be a finite value greater than zero.");
            }
        }

        private static void ValidateFinite(double value, string name)
        {
            if (!double.IsFinite(value))
            {
                throw new CommonTrussCalculationException($"{name} must be finite.");
            }
        }
    }
}
