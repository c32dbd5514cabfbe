/*
 * Builds the wall-sheathing panel list for the gable ends and, when the heel is raised, the heel
 * walls of a common truss array. Calculate checks that the parameters, array plan, heel and typed
 * options agree. It returns an empty plan when Advanced Roof Options is off or both layers are
 * disabled. Otherwise it computes one gable profile in X/Z and an optional rectangular heel
 * profile in Y/Z, each checked and oriented by OrderedProfile. AddLayerPanels then runs once per
 * enabled layer, primary before secondary, and the secondary layer is pushed outward by the
 * primary thickness.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussGableSheathingCalculator
{
    /// <summary>
    /// Tolerance for comparing doubles that should be equal, and for rejecting near-zero trig
    /// values, widths and areas.
    /// </summary>
    private const double Epsilon = 0.000000001;

    /// <summary>
    /// Legacy entry point: it resolves the heel from the parameters, converts the legacy sections
    /// to typed options, and then runs the full overload.
    /// </summary>
    public static CommonTrussGableSheathingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussLegacySections legacySections)
    {
        return Calculate(
            parameters,
            arrayPlan,
            CommonTrussHeelResolver.Resolve(parameters),
            CommonTrussGableSheathingOptions.FromLegacy(parameters, legacySections));
    }

    public static CommonTrussGableSheathingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelPlan heel,
        CommonTrussGableSheathingOptions options)
    {
        // Every argument is checked before use, so a null fails here and not partway through the
        // geometry.
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(heel);
        ArgumentNullException.ThrowIfNull(options);
        CommonTrussTypeGuard.RequireSupported(
            parameters,
            "Common gable-wall sheathing calculator");
        ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidatePositive(
            parameters.TopChordDepthInches,
            nameof(parameters.TopChordDepthInches));
        ValidatePositive(
            parameters.PlyThicknessInches,
            nameof(parameters.PlyThicknessInches));
        ValidatePositive(
            parameters.BuildingLengthInches,
            nameof(parameters.BuildingLengthInches));
        // Panel depths are placed from arrayPlan.PlyInches and ArrayLengthInches, so these must
        // equal the validated parameter values within Epsilon or the call throws.
        if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The gable-wall sheathing array plan ply does not match Common Truss parameters.");
        }
        if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The gable-wall sheathing array length does not match Common Truss parameters.");
        }
        // Trimmed and case-insensitive, so " yes " counts as YES, while null or any other text
        // throws. A mismatch with the typed options throws rather than letting one source win.
        var advancedEnabled =
            NormalizeYesNo(parameters.AdvancedRoofOptions, nameof(parameters.AdvancedRoofOptions)) == "YES";
        if (advancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "The typed gable-wall sheathing options do not match the Common Truss Advanced Roof Options state.");
        }
        // A null mode stays null and fails the check below, so the plan only ever carries ON,
        // FRONT or OFF.
        var gableMode = arrayPlan.GableMode?.Trim().ToUpperInvariant();
        if (gableMode is not ("ON" or "FRONT" or "OFF"))
        {
            throw new CommonTrussCalculationException(
                "The gable-wall sheathing array plan must use normalized gable mode ON, FRONT, or OFF.");
        }
        // The empty plan still reports heel type, butt cut and gable mode, but it has both layers
        // off, materials "NONE", zero thicknesses and offsets, and no panels. PrimaryEnabled is
        // false even when the options enable it, if advanced is off.
        if (!options.AdvancedEnabled || (!options.PrimaryEnabled && !options.SecondaryEnabled))
        {
            return new CommonTrussGableSheathingPlan
            {
                AdvancedEnabled = options.AdvancedEnabled,
                PrimaryEnabled = false,
                SecondaryEnabled = false,
                RaisedHeel = !string.Equals(heel.HeelType, "STANDARD", StringComparison.Ordinal),
                HeelType = heel.HeelType,
                ButtCutInches = heel.ButtCutInches,
                GableMode = gableMode,
                PrimaryMaterialId = "NONE",
                SecondaryMaterialId = "NONE",
                PrimaryThicknessInches = 0,
                SecondaryThicknessInches = 0,
                TopOffsetInches = 0,
                BottomOffsetInches = 0,
                Panels = []
            };
        }
        // Rise per inch of run: pitch 6 gives tanPhi 0.5 and cosPhi about 0.894. The check below
        // rejects non-finite or near-zero results.
        var tanPhi = parameters.PitchX12 / 12;
        var cosPhi = Math.Cos(Math.Atan(tanPhi));
        if (!double.IsFinite(cosPhi)
            || Math.Abs(cosPhi) <= Epsilon
            || !double.IsFinite(tanPhi)
            || Math.Abs(tanPhi) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The selected pitch cannot produce Common/Fink gable-wall sheathing.");
        }
        ValidateFinite(heel.ButtCutInches, nameof(heel.ButtCutInches));
        // Turns the chord depth, measured square to the slope, into a vertical height: 3.5 / 0.894
        // is about 3.91 in at pitch 6.
        var topChordPlumbHeight = parameters.TopChordDepthInches / cosPhi;
        // Z is zero at the heel mount and the butt cut lies below it. A positive
        // BottomOffsetInches moves the bottom edge further down, and a negative one moves it up.
        var bottomZ = -heel.ButtCutInches - options.BottomOffsetInches;
        var buttCutZ = -heel.ButtCutInches;
        // shoulderZ is the height at X = 0 and X = span where the sloped top edges begin.
        var shoulderZ = topChordPlumbHeight + options.TopOffsetInches;
        var halfSpan = parameters.SpanInches / 2;
        // The peak height. At span 240 and pitch 6 it is 120 * 0.5 + 3.91 + TopOffset, about
        // 63.9 in plus the offset. halfSpan becomes the peak's X in BuildGableProfile.
        var peakZ = halfSpan * tanPhi + topChordPlumbHeight + options.TopOffsetInches;
        var gableProfile = BuildGableProfile(
            parameters.SpanInches,
            halfSpan,
            peakZ,
            bottomZ,
            shoulderZ,
            tanPhi);
        // Any heel type other than exactly "STANDARD" (case-sensitive) counts as raised.
        var raisedHeel = !string.Equals(
            heel.HeelType,
            "STANDARD",
            StringComparison.Ordinal);
        // The heel panel runs the full array length along Y, the profile's first coordinate here,
        // and is extruded along X. It runs in Z from the butt cut up to the heel mount at zero. It
        // starts at -PlyInches to match the front face depth.
        var heelProfile = raisedHeel
            ? OrderedProfile(
                [
                    new CommonTrussPoint2(-arrayPlan.PlyInches, buttCutZ),
                    new CommonTrussPoint2(
                        arrayPlan.ArrayLengthInches - arrayPlan.PlyInches,
                        buttCutZ),
                    new CommonTrussPoint2(
                        arrayPlan.ArrayLengthInches - arrayPlan.PlyInches,
                        0),
                    new CommonTrussPoint2(-arrayPlan.PlyInches, 0)
                ],
                "Raised-heel wall sheathing")
            : null;
        // Capacity 8 covers the most one call can add: front, back and two heel panels for each of
        // the two layers.
        var panels = new List<CommonTrussGableSheathingPanelSpec>(8);
        if (options.PrimaryEnabled)
        {
            AddLayerPanels(
                panels,
                parameters.SpanInches,
                arrayPlan,
                gableProfile,
                heelProfile,
                1,
                options.PrimaryThicknessInches,
                options.PrimaryMaterialId,
                0);
        }
        if (options.SecondaryEnabled)
        {
            // The secondary layer receives the primary thickness as its outward offset, so it sits
            // just outside the primary layer's faces.
            AddLayerPanels(
                panels,
                parameters.SpanInches,
                arrayPlan,
                gableProfile,
                heelProfile,
                2,
                options.SecondaryThicknessInches,
                options.SecondaryMaterialId,
                options.PrimaryThicknessInches);
        }
        // Thicknesses are reported as given even for a disabled layer. Only the material id falls
        // back to "NONE".
        return new CommonTrussGableSheathingPlan
        {
            AdvancedEnabled = true,
            PrimaryEnabled = options.PrimaryEnabled,
            SecondaryEnabled = options.SecondaryEnabled,
            RaisedHeel = raisedHeel,
            HeelType = heel.HeelType,
            ButtCutInches = heel.ButtCutInches,
            GableMode = gableMode,
            PrimaryMaterialId = options.PrimaryEnabled ? options.PrimaryMaterialId : "NONE",
            SecondaryMaterialId = options.SecondaryEnabled
                ? options.SecondaryMaterialId
                : "NONE",
            PrimaryThicknessInches = options.PrimaryThicknessInches,
            SecondaryThicknessInches = options.SecondaryThicknessInches,
            TopOffsetInches = options.TopOffsetInches,
            BottomOffsetInches = options.BottomOffsetInches,
            Panels = panels
        };
    }

    /// <summary>
    /// Returns a five-point pentagon, two vertical sides under a peaked top, unless the offsets
    /// lift the bottom above the shoulders. In that case the sides vanish and a triangle is
    /// returned.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> BuildGableProfile(
        double span,
        double peakX,
        double peakZ,
        double bottomZ,
        double shoulderZ,
        double tanPhi)
    {
        if (shoulderZ < bottomZ)
        {
            // Horizontal run at which the slope line z = shoulderZ + x * tanPhi reaches bottomZ.
            // With shoulderZ -1, bottomZ 1 and tanPhi 0.5 it is 4, so the triangle spans X 4 to
            // span - 4.
            var solidStart = (bottomZ - shoulderZ) / tanPhi;
            var minX = solidStart;
            var maxX = span - solidStart;
            // Throws when the cut reaches or passes the peak, for example when solidStart is at
            // least half the span.
            if (!double.IsFinite(minX) || !double.IsFinite(maxX) || maxX - minX <= Epsilon)
            {
                throw new CommonTrussCalculationException(
                    "The gable-wall sheathing offsets remove the complete profile.");
            }
            return OrderedProfile(
                [
                    new CommonTrussPoint2(minX, bottomZ),
                    new CommonTrussPoint2(maxX, bottomZ),
                    new CommonTrussPoint2(peakX, peakZ)
                ],
                "Gable-wall sheathing");
        }
        // Listed as bottom-left, bottom-right, right shoulder, peak, left shoulder; OrderedProfile
        // still fixes the orientation.
        return OrderedProfile(
            [
                new CommonTrussPoint2(0, bottomZ),
                new CommonTrussPoint2(span, bottomZ),
                new CommonTrussPoint2(span, shoulderZ),
                new CommonTrussPoint2(peakX, peakZ),
                new CommonTrussPoint2(0, shoulderZ)
            ],
            "Gable-wall sheathing");
    }

    /// <summary>
    /// Adds one layer's panels. outwardOffset stacks layers: with ply 1.5 and 0.5 thickness each,
    /// the primary front spans Y -2.0 to -1.5 and the secondary front spans -2.5 to -2.0.
    /// </summary>
    private static void AddLayerPanels(
        List<CommonTrussGableSheathingPanelSpec> panels,
        double span,
        CommonTrussArrayPlan arrayPlan,
        IReadOnlyList<CommonTrussPoint2> gableProfile,
        IReadOnlyList<CommonTrussPoint2>? heelProfile,
        int layer,
        double thickness,
        string materialId,
        double outwardOffset)
    {
        // Thickness is validated only here, so a disabled layer's thickness is never checked.
        ValidatePositive(
            thickness,
            layer == 1 ? "PrimaryThicknessInches" : "SecondaryThicknessInches");
        ValidateFinite(outwardOffset, "GableWallSheathingOutwardOffset");
        // Layer 2 names carry a "2", as in GABLE_SHEATHING2_FRONT, and layer 1 names have none.
        var prefix = layer == 2 ? "2" : "";
        panels.Add(new CommonTrussGableSheathingPanelSpec
        {
            Name = "GABLE_SHEATHING" + prefix + "_FRONT",
            Location = "FRONT",
            Layer = layer,
            Axis = "Y",
            Profile = gableProfile,
            DepthMinInches = -arrayPlan.PlyInches - outwardOffset - thickness,
            DepthMaxInches = -arrayPlan.PlyInches - outwardOffset,
            ExteriorFace = "MIN",
            ThicknessInches = thickness,
            MaterialId = materialId
        });
        // Compares the raw plan value, exactly and case-sensitively, so only "FRONT" drops the
        // back panel.
        if (!string.Equals(arrayPlan.GableMode, "FRONT", StringComparison.Ordinal))
        {
            // The back face starts at the far end of the array: with length 480, ply 1.5 and no
            // offset it spans 478.5 to 479.0.
            var depthMin = arrayPlan.ArrayLengthInches - arrayPlan.PlyInches
                + outwardOffset;
            panels.Add(new CommonTrussGableSheathingPanelSpec
            {
                Name = "GABLE_SHEATHING" + prefix + "_BACK",
                Location = "BACK",
                Layer = layer,
                Axis = "Y",
                Profile = gableProfile,
                DepthMinInches = depthMin,
                DepthMaxInches = depthMin + thickness,
                ExteriorFace = "MAX",
                ThicknessInches = thickness,
                MaterialId = materialId
            });
        }
        // A standard heel gets only gable panels, so heel panels exist only when a heel profile
        // was built.
        if (heelProfile is null)
        {
            return;
        }
        // Both heel panels share one profile and are extruded along X: the right one outward from
        // X = span, the left one outward from X = 0 into negative X.
        panels.Add(new CommonTrussGableSheathingPanelSpec
        {
            Name = "HEEL_SHEATHING" + prefix + "_R",
            Location = "HEEL_RIGHT",
            Layer = layer,
            Axis = "X",
            Profile = heelProfile,
            DepthMinInches = span + outwardOffset,
            DepthMaxInches = span + outwardOffset + thickness,
            ExteriorFace = "MAX",
            ThicknessInches = thickness,
            MaterialId = materialId
        });
        panels.Add(new CommonTrussGableSheathingPanelSpec
        {
            Name = "HEEL_SHEATHING" + prefix + "_L",
            Location = "HEEL_LEFT",
            Layer = layer,
            Axis = "X",
            Profile = heelProfile,
            DepthMinInches = -outwardOffset - thickness,
            DepthMaxInches = -outwardOffset,
            ExteriorFace = "MIN",
            ThicknessInches = thickness,
            MaterialId = materialId
        });
    }

    /// <summary>
    /// Rejects fewer than three points or any non-finite coordinate. It then orients the polygon by
    /// the shoelace sum, which is twice the signed area.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> OrderedProfile(
        IReadOnlyList<CommonTrussPoint2> points,
        string label)
    {
        if (points.Count < 3)
        {
            throw new CommonTrussCalculationException(
                label + " requires at least three profile points.");
        }
        if (points.Any(point => !double.IsFinite(point.X) || !double.IsFinite(point.Z)))
        {
            throw new CommonTrussCalculationException(
                label + " contains a non-finite profile point.");
        }
        var signedArea = 0.0;
        for (var index = 0; index < points.Count; index++)
        {
            var point = points[index];
            var next = points[(index + 1) % points.Count];
            // For the rectangle (0,0), (2,0), (2,1), (0,1) the terms are 0, 2, 2 and 0, so the sum
            // is 4, which is positive.
            signedArea += point.X * next.Z - next.X * point.Z;
        }
        // A sum near zero means the points are collinear or collapsed, so no usable profile
        // exists.
        if (Math.Abs(signedArea) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                label + " produced a degenerate profile.");
        }
        // A positive sum is kept in order and a negative one is reversed, so callers always get
        // profiles with positive signed area.
        return signedArea > 0 ? points.ToArray() : points.Reverse().ToArray();
    }

    /// <summary>
    /// Null matches no case and throws, the same as unrecognised text.
    /// </summary>
    private static string NormalizeYesNo(string? value, string label)
    {
        return value?.Trim().ToUpperInvariant() switch
        {
            "YES" => "YES",
            "NO" => "NO",
            _ => throw new CommonTrussCalculationException(label + " must be YES or NO.")
        };
    }

    private static void ValidatePositive(double value, string name)
    {
        // Rejects NaN, infinities, zero and negatives.
        if (!double.IsFinite(value) || value <= 0)
        {
            throw new CommonTrussCalculationException(
                name + " must be a finite value greater than zero.");
        }
    }

    private static void ValidateFinite(double value, string name)
    {
        // Allows zero and negatives, as needed for the butt cut and the outward offset.
        if (!double.IsFinite(value))
        {
            throw new CommonTrussCalculationException(name + " must be finite.");
        }
    }
}
