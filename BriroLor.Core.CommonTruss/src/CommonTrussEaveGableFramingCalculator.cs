/*
 * Builds the optional eave and gable framing for a Common/Fink roof as a list of solid specs. Each
 * spec pairs a closed X-Z cross-section with a Y extrusion range, and covers one of three kinds:
 * sub-fascia along both eaves, rake boards at the gable ends, and outlookers stepped up each
 * slope. The first two overloads derive whatever inputs are missing, such as the roof envelope,
 * the options and the structural-outlooker layout, then hand off to the full overload. The full
 * overload checks that all inputs agree, then appends solids in a fixed order: sub-fascia, rake
 * boards, outlookers. Every profile passes through OrderedProfile, which removes repeated points
 * and orients the polygon to a positive signed area. The only shared state is the Epsilon
 * tolerance.
 */
namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Calculates the optional Common/Fink sub-fascia, rake-board and outlooker framing.
/// </summary>
/// <remarks>
/// Outlooker spacing offsets are multiplied by cos(phi). Roof-return-aware
/// sub-fascia, rake boards and outlookers use the shared Roof Return plan.
/// </remarks>
public static class CommonTrussEaveGableFramingCalculator
{
    /// <summary>
    /// Tolerance used for every floating comparison here: input matching, duplicate-point removal,
    /// zero-area profiles, minimum extrusion length, and near-zero sinPhi or cosPhi.
    /// </summary>
    private const double Epsilon = 1e-9;

    /// <summary>
    /// Legacy entry point that derives the envelope, options and structural layout from the
    /// parameters and legacy sections. It passes no Roof Return plan, so options with roof return
    /// enabled throw in the full overload whenever any framing part is active.
    /// </summary>
    public static CommonTrussEaveGableFramingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussLegacySections legacySections)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(legacySections);
        // The envelope and options must both exist before the structural layout can be computed,
        // because the layout calculator takes both.
        var envelope = CommonTrussRoofEnvelopeCalculator.Calculate(
            parameters,
            arrayPlan,
            legacySections);
        var options = CommonTrussEaveGableFramingOptions.FromLegacy(
            parameters,
            legacySections);
        var structuralLayout = CommonTrussStructuralOutlookerLayoutCalculator.Calculate(
            parameters,
            envelope,
            options);
        return Calculate(
            parameters,
            arrayPlan,
            envelope,
            options,
            structuralLayout);
    }

    /// <summary>
    /// Entry point for callers that already hold an envelope and options. Only the structural
    /// layout is computed here; the Roof Return plan is passed through unchanged.
    /// </summary>
    public static CommonTrussEaveGableFramingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options,
        CommonTrussRoofReturnPlan? roofReturnPlan = null)
    {
        var structuralLayout = CommonTrussStructuralOutlookerLayoutCalculator.Calculate(
            parameters,
            envelope,
            options);
        return Calculate(
            parameters,
            arrayPlan,
            envelope,
            options,
            structuralLayout,
            roofReturnPlan);
    }

    /// <summary>
    /// Full calculation. Consistency checks run first, then the enabled parts are appended to one
    /// list, so a later part's exception discards any earlier parts.
    /// </summary>
    public static CommonTrussEaveGableFramingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options,
        CommonTrussStructuralOutlookerLayout structuralLayout,
        CommonTrussRoofReturnPlan? roofReturnPlan = null)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(structuralLayout);
        CommonTrussTypeGuard.RequireSupported(
            parameters,
            "Common eave/gable framing calculator");
        // Both ply checks allow a difference of up to Epsilon. For example, 1.5 and 1.5000000001
        // are treated as equal.
        if (Math.Abs(parameters.PlyThicknessInches - arrayPlan.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The array-plan ply does not match Common Truss parameters.");
        }
        if (Math.Abs(parameters.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The array-plan length does not match Common Truss parameters.");
        }
        // The envelope and the options must agree on Advanced, because the envelope's geometry is
        // only meaningful for the state it was built in.
        if (envelope.AdvancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "The eave/gable framing options do not match the roof-envelope Advanced state.");
        }
        // A null gable mode stays null through the ?. chain and then fails the pattern test. That
        // is why the later gableMode! and the GableMode helper, which dereferences without a null
        // check, always see one of the three values.
        var gableMode = arrayPlan.GableMode?.Trim().ToUpperInvariant();
        if (gableMode is not ("ON" or "FRONT" or "OFF"))
        {
            throw new CommonTrussCalculationException(
                "The array plan must use normalized gable mode ON, FRONT, or OFF.");
        }
        // This early return runs before the roof-return, structural-layout and envelope checks, so
        // a mismatch in those inputs is not reported when nothing would be built. The returned
        // plan carries zero dimensions and no solids.
        if (!options.AdvancedEnabled ||
            (!options.SubFasciaEnabled &&
             !options.RakeBoardEnabled &&
             !options.OutlookerEnabled))
        {
            return new CommonTrussEaveGableFramingPlan
            {
                AdvancedEnabled = options.AdvancedEnabled,
                SubFasciaEnabled = false,
                RakeBoardEnabled = false,
                OutlookerEnabled = false,
                StructuralOutlookers = false,
                RetainedFasciaType = options.RetainedFasciaType,
                OutlookerWidthInches = 0.0,
                OutlookerDepthInches = 0.0,
                GableFactorLeft = 0,
                GableFactorRight = 0,
                GableSliderLeftInches = 0.0,
                GableSliderRightInches = 0.0,
                GableMode = gableMode,
                Solids = Array.Empty<CommonTrussEaveGableFramingSolidSpec>()
            };
        }
        // The roof-return flag and the plan must agree in both directions. A plan that is present
        // but disabled, while the option is off, is accepted and treated as absent, because every
        // later use also tests Enabled.
        if (options.RoofReturnEnabled)
        {
            if (roofReturnPlan is null || !roofReturnPlan.Enabled)
            {
                throw new CommonTrussCalculationException(
                    "Common/Fink roof-return-aware sub-fascia, rake boards, and outlookers require the shared active Roof Return plan.");
            }
        }
        else if (roofReturnPlan is not null && roofReturnPlan.Enabled)
        {
            throw new CommonTrussCalculationException(
                "An active Roof Return plan does not match the eave/gable framing options state.");
        }
        // The layout must be active exactly when the options ask for structural outlookers, since
        // the gable factors and outlooker sizes are read from the layout.
        if (options.StructuralOutlookers != structuralLayout.Active)
        {
            throw new CommonTrussCalculationException(
                "The shared structural-outlooker layout does not match the eave/gable framing options state.");
        }
        // ValidateEnvelope also rejects a near-zero or non-finite cosPhi. This protects the
        // divisions by cosPhi in the rake-board and outlooker geometry below.
        ValidateEnvelope(parameters, arrayPlan, envelope);
        // Resulting order: left and right sub-fascia, then the rake boards, then the outlookers
        // side by side.
        var solids = new List<CommonTrussEaveGableFramingSolidSpec>();
        if (options.SubFasciaEnabled)
        {
            AppendSubFascia(solids, arrayPlan, envelope, options, roofReturnPlan);
        }
        if (options.RakeBoardEnabled)
        {
            AppendRakeBoards(
                solids,
                parameters,
                arrayPlan,
                envelope,
                options,
                roofReturnPlan);
        }
        // The dimensions stay zero when outlookers are off, and the returned plan reports these
        // values.
        var outlookerWidth = 0.0;
        var outlookerDepth = 0.0;
        if (options.OutlookerEnabled)
        {
            // Non-structural outlookers take their size from the option strings. Structural ones
            // use the layout's dimensions so they agree with the shared layout.
            if (!structuralLayout.Active)
            {
                (outlookerWidth, outlookerDepth) = OutlookerDimensions(options);
            }
            else
            {
                outlookerWidth = structuralLayout.OutlookerWidthInches;
                outlookerDepth = structuralLayout.OutlookerDepthInches;
            }
            AppendOutlookers(
                solids,
                parameters,
                arrayPlan,
                envelope,
                options,
                structuralLayout,
                outlookerWidth,
                outlookerDepth,
                roofReturnPlan);
        }
        // AdvancedEnabled can only be true here because of the early return. The gable factors and
        // sliders are copied from the layout even when outlookers are off.
        return new CommonTrussEaveGableFramingPlan
        {
            AdvancedEnabled = true,
            SubFasciaEnabled = options.SubFasciaEnabled,
            RakeBoardEnabled = options.RakeBoardEnabled,
            OutlookerEnabled = options.OutlookerEnabled,
            StructuralOutlookers = structuralLayout.Active,
            RetainedFasciaType = options.RetainedFasciaType,
            OutlookerWidthInches = outlookerWidth,
            OutlookerDepthInches = outlookerDepth,
            GableFactorLeft = structuralLayout.GableFactorLeft,
            GableFactorRight = structuralLayout.GableFactorRight,
            GableSliderLeftInches = structuralLayout.GableSliderLeftInches,
            GableSliderRightInches = structuralLayout.GableSliderRightInches,
            GableMode = gableMode!,
            Solids = solids
        };
    }

    /// <summary>
    /// Builds one eave sub-fascia profile per side, anchored at the envelope's structural upper
    /// tail. The left profile extends toward -X and the right mirrors it toward +X. The profile
    /// shape depends on the retained fascia type, and both solids share one Y range.
    /// </summary>
    private static void AppendSubFascia(
        List<CommonTrussEaveGableFramingSolidSpec> solids,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options,
        CommonTrussRoofReturnPlan? roofReturnPlan)
    {
        var width = options.SubFasciaWidthInches;
        var depth = options.SubFasciaDepthInches;
        ValidatePositive(width, nameof(options.SubFasciaWidthInches));
        ValidatePositive(depth, nameof(options.SubFasciaDepthInches));
        var lx = envelope.LeftStructuralUpperTail.X;
        var lz = envelope.LeftStructuralUpperTail.Z;
        var rx = envelope.RightStructuralUpperTail.X;
        var rz = envelope.RightStructuralUpperTail.Z;
        var sinPhi = envelope.SinPhi;
        var cosPhi = envelope.CosPhi;
        var tanPhi = envelope.TanPhi;
        IReadOnlyList<CommonTrussPoint2> leftProfile;
        IReadOnlyList<CommonTrussPoint2> rightProfile;
        // The type strings are matched exactly, so only the upper-case spellings are accepted.
        switch (options.RetainedFasciaType)
        {
            // DROP is an upright width-by-depth rectangle whose top edge sits width * tanPhi below
            // the tail, which is the roof rise across the board width. For example, width 1.5 and
            // tanPhi 0.5 put the top 0.75 below the tail.
            case "DROP":
                leftProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(lx, lz - width * tanPhi),
                    new CommonTrussPoint2(lx - width, lz - width * tanPhi),
                    new CommonTrussPoint2(lx - width, lz - width * tanPhi - depth),
                    new CommonTrussPoint2(lx, lz - width * tanPhi - depth)
                }, "SUBFASCIA_LEFT");
                rightProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(rx, rz - width * tanPhi),
                    new CommonTrussPoint2(rx + width, rz - width * tanPhi),
                    new CommonTrussPoint2(rx + width, rz - width * tanPhi - depth),
                    new CommonTrussPoint2(rx, rz - width * tanPhi - depth)
                }, "SUBFASCIA_RIGHT");
                break;
            // BEVEL follows the roof slope on its top edge, from the tail down to the outer
            // corner, and keeps a flat bottom at tail height minus depth.
            case "BEVEL":
                leftProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(lx, lz),
                    new CommonTrussPoint2(lx - width, lz - width * tanPhi),
                    new CommonTrussPoint2(lx - width, lz - depth),
                    new CommonTrussPoint2(lx, lz - depth)
                }, "SUBFASCIA_LEFT");
                rightProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(rx, rz),
                    new CommonTrussPoint2(rx + width, rz - width * tanPhi),
                    new CommonTrussPoint2(rx + width, rz - depth),
                    new CommonTrussPoint2(rx, rz - depth)
                }, "SUBFASCIA_RIGHT");
                break;
            // FLUSH is an axis-aligned rectangle whose top is level with the tail.
            case "FLUSH":
                leftProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(lx, lz),
                    new CommonTrussPoint2(lx - width, lz),
                    new CommonTrussPoint2(lx - width, lz - depth),
                    new CommonTrussPoint2(lx, lz - depth)
                }, "SUBFASCIA_LEFT");
                rightProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(rx, rz),
                    new CommonTrussPoint2(rx + width, rz),
                    new CommonTrussPoint2(rx + width, rz - depth),
                    new CommonTrussPoint2(rx, rz - depth)
                }, "SUBFASCIA_RIGHT");
                break;
            // SQUARE rotates the rectangle by phi: the width runs down the slope along (cosPhi,
            // sinPhi) and the depth runs perpendicular to it. For example, cosPhi 0.8, sinPhi 0.6,
            // width 5 and depth 1 give left corners at offsets (0,0), (-4,-3), (-3.4,-3.8) and
            // (0.6,-0.8).
            case "SQUARE":
                leftProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(lx, lz),
                    new CommonTrussPoint2(lx - width * cosPhi, lz - width * sinPhi),
                    new CommonTrussPoint2(
                        lx - width * cosPhi + depth * sinPhi,
                        lz - width * sinPhi - depth * cosPhi),
                    new CommonTrussPoint2(lx + depth * sinPhi, lz - depth * cosPhi)
                }, "SUBFASCIA_LEFT");
                rightProfile = OrderedProfile(new[]
                {
                    new CommonTrussPoint2(rx, rz),
                    new CommonTrussPoint2(rx + width * cosPhi, rz - width * sinPhi),
                    new CommonTrussPoint2(
                        rx + width * cosPhi - depth * sinPhi,
                        rz - width * sinPhi - depth * cosPhi),
                    new CommonTrussPoint2(rx - depth * sinPhi, rz - depth * cosPhi)
                }, "SUBFASCIA_RIGHT");
                break;
            default:
                throw new CommonTrussCalculationException(
                    "Active sub-fascia requires DROP, BEVEL, FLUSH, or SQUARE.");
        }
        // By default the sub-fascia runs the envelope's base length along Y.
        var yMin = envelope.BaseFrontYInches;
        var yMax = envelope.BaseBackYInches;
        // With an active roof return, the run extends by the return extension past the front,
        // offset by one ply. The back is extended the same way unless the gable mode is FRONT.
        if (roofReturnPlan is not null && roofReturnPlan.Enabled)
        {
            yMin = -roofReturnPlan.ExtensionInches - arrayPlan.PlyInches;
            yMax = arrayPlan.ArrayLengthInches - arrayPlan.PlyInches;
            if (GableMode(arrayPlan) != "FRONT")
            {
                yMax += roofReturnPlan.ExtensionInches;
            }
        }
        else if (options.RakeBoardEnabled)
        {
            yMin = -options.FrontGableOverhangInches
                   - options.RakeBoardWidthInches
                   - arrayPlan.PlyInches;
            yMax = GableMode(arrayPlan) == "FRONT"
                ? envelope.BaseBackYInches
                : arrayPlan.ArrayLengthInches
                  + options.BackGableOverhangInches
                  + options.RakeBoardWidthInches
                  - arrayPlan.PlyInches;
        }
        ValidateDepth(yMin, yMax, "Sub-fascia");
        // Sub-fascia solids use panel index 0 and an empty location. Grain mode Y with angle 0
        // means the grain runs along the extrusion.
        solids.Add(Solid(
            "SUBFASCIA_LEFT",
            "SUBFASCIA",
            "LEFT",
            "",
            0,
            leftProfile,
            yMin,
            yMax,
            "Y",
            0.0));
        solids.Add(Solid(
            "SUBFASCIA_RIGHT",
            "SUBFASCIA",
            "RIGHT",
            "",
            0,
            rightProfile,
            yMin,
            yMax,
            "Y",
            0.0));
    }

    /// <summary>
    /// Builds four rake-board profiles (left/right by front/back) in the X-Z plane. Each is
    /// extruded along Y as a thin board at a gable end, with XZ grain at +phi on the left and -phi
    /// on the right so it follows each slope.
    /// </summary>
    private static void AppendRakeBoards(
        List<CommonTrussEaveGableFramingSolidSpec> solids,
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options,
        CommonTrussRoofReturnPlan? roofReturnPlan)
    {
        ValidatePositive(options.RakeBoardWidthInches, nameof(options.RakeBoardWidthInches));
        ValidatePositive(options.RakeBoardDepthInches, nameof(options.RakeBoardDepthInches));
        ValidateNonNegative(
            options.FrontGableOverhangInches,
            nameof(options.FrontGableOverhangInches));
        ValidateNonNegative(
            options.BackGableOverhangInches,
            nameof(options.BackGableOverhangInches));
        var depth = options.RakeBoardDepthInches;
        var sinPhi = envelope.SinPhi;
        var cosPhi = envelope.CosPhi;
        var left = envelope.LeftStructuralUpperTail;
        var right = envelope.RightStructuralUpperTail;
        var ridge = envelope.UpperRoofRidge;
        IReadOnlyList<CommonTrussPoint2> leftFrontProfile;
        IReadOnlyList<CommonTrussPoint2> rightFrontProfile;
        IReadOnlyList<CommonTrussPoint2> leftBackProfile;
        IReadOnlyList<CommonTrussPoint2> rightBackProfile;
        if (roofReturnPlan is not null && roofReturnPlan.Enabled)
        {
            // The roof-return geometry divides by sinPhi, so a flat roof is rejected before any
            // division.
            if (Math.Abs(sinPhi) <= Epsilon)
            {
                throw new CommonTrussCalculationException(
                    "Roof-return rake geometry requires a sloped roof.");
            }
            var extension = roofReturnPlan.ExtensionInches;
            var tanPhi3 = Math.Tan(roofReturnPlan.Phi3Radians);
            var tanZeta = Math.Tan(roofReturnPlan.ZetaRadians);
            var returnExt2Mod = roofReturnPlan.ReturnExt2ModInches;
            var fasciaWidth = roofReturnPlan.FasciaWidthInches;
            var rakeLeftX = -parameters.OverhangLeftInches;
            var rakeRightX = parameters.SpanInches + parameters.OverhangRightInches;
            var leftTailZ = left.Z;
            var rightTailZ = right.Z;
            (CommonTrussPoint2 Outer, CommonTrussPoint2 Inner) GateL(double gableOverhang)
            {
                var dL = extension - gableOverhang;
                var gateZ = leftTailZ + (dL * tanPhi3) + roofReturnPlan.Tcy4ModInches;
                return (
                    new CommonTrussPoint2(
                        rakeLeftX + (dL * tanZeta) + returnExt2Mod,
                        gateZ),
                    new CommonTrussPoint2(
                        rakeLeftX + (dL * tanZeta) + (depth / sinPhi) + returnExt2Mod,
                        gateZ));
            }
            (CommonTrussPoint2 Outer, CommonTrussPoint2 Inner) GateR(double gableOverhang)
            {
                var dR = extension - gableOverhang;
                var gateZ = rightTailZ + (dR * tanPhi3) + roofReturnPlan.Tcy4RModInches;
                return (
                    new CommonTrussPoint2(
                        rakeRightX - (dR * tanZeta) - returnExt2Mod,
                        gateZ),
                    new CommonTrussPoint2(
                        rakeRightX - (dR * tanZeta) - (depth / sinPhi) - returnExt2Mod,
                        gateZ));
            }
            CommonTrussPoint2 fullFrontOuterLeft;
            CommonTrussPoint2 fullFrontInnerLeft;
            CommonTrussPoint2 fullBackOuterLeft;
            CommonTrussPoint2 fullBackInnerLeft;
            CommonTrussPoint2 fullFrontOuterRight;
            CommonTrussPoint2 fullFrontInnerRight;
            CommonTrussPoint2 fullBackOuterRight;
            CommonTrussPoint2 fullBackInnerRight;
            // The fixed points at the rake edge plus the fascia width are used only when both
            // overhangs reach the extension; in that case front and back share them. If either
            // overhang falls short, all four corners come from the gates, and a longer overhang
            // gives a negative dL.
            if (options.FrontGableOverhangInches >= extension &&
                options.BackGableOverhangInches >= extension)
            {
                fullFrontOuterLeft = new CommonTrussPoint2(
                    rakeLeftX - fasciaWidth,
                    roofReturnPlan.Fy2LeftInches);
                fullBackOuterLeft = fullFrontOuterLeft;
                fullFrontInnerLeft = new CommonTrussPoint2(
                    rakeLeftX - fasciaWidth + (depth / sinPhi),
                    roofReturnPlan.Fy2LeftInches);
                fullBackInnerLeft = fullFrontInnerLeft;
                fullFrontOuterRight = new CommonTrussPoint2(
                    rakeRightX + fasciaWidth,
                    roofReturnPlan.Fy2RightInches);
                fullBackOuterRight = fullFrontOuterRight;
                fullFrontInnerRight = new CommonTrussPoint2(
                    rakeRightX + fasciaWidth - (depth / sinPhi),
                    roofReturnPlan.Fy2RightInches);
                fullBackInnerRight = fullFrontInnerRight;
            }
            else
            {
                (fullFrontOuterLeft, fullFrontInnerLeft) = GateL(
                    options.FrontGableOverhangInches);
                (fullBackOuterLeft, fullBackInnerLeft) = GateL(
                    options.BackGableOverhangInches);
                (fullFrontOuterRight, fullFrontInnerRight) = GateR(
                    options.FrontGableOverhangInches);
                (fullBackOuterRight, fullBackInnerRight) = GateR(
                    options.BackGableOverhangInches);
            }
            // depth / cosPhi is the vertical thickness of a board whose perpendicular depth is
            // depth. For example, depth 1.5 and cosPhi 0.894 lower the ridge point by about 1.68.
            var centre = new CommonTrussPoint2(ridge.X, ridge.Z - depth / cosPhi);
            leftFrontProfile = OrderedProfile(new[]
            {
                fullFrontOuterLeft,
                ridge,
                centre,
                fullFrontInnerLeft
            }, "RAKEBOARD_LEFT_FRONT");
            rightFrontProfile = OrderedProfile(new[]
            {
                fullFrontOuterRight,
                ridge,
                centre,
                fullFrontInnerRight
            }, "RAKEBOARD_RIGHT_FRONT");
            leftBackProfile = OrderedProfile(new[]
            {
                fullBackOuterLeft,
                ridge,
                centre,
                fullBackInnerLeft
            }, "RAKEBOARD_LEFT_BACK");
            rightBackProfile = OrderedProfile(new[]
            {
                fullBackOuterRight,
                ridge,
                centre,
                fullBackInnerRight
            }, "RAKEBOARD_RIGHT_BACK");
        }
        else
        {
            // For SQUARE, the inner edge is offset perpendicular to the slope by (depth * sinPhi,
            // depth * cosPhi). For other types it drops straight down by depth / cosPhi with no X
            // shift. The left moves toward +X and the right toward -X.
            var inwardX = options.RetainedFasciaType == "SQUARE"
                ? depth * sinPhi
                : 0.0;
            var inwardZ = options.RetainedFasciaType == "SQUARE"
                ? depth * cosPhi
                : depth / cosPhi;
            var leftOuterAtRidge = new CommonTrussPoint2(
                ridge.X + inwardX,
                ridge.Z - inwardZ);
            var rightOuterAtRidge = new CommonTrussPoint2(
                ridge.X - inwardX,
                ridge.Z - inwardZ);
            // Without a roof return, the front and back boards on a side share one profile
            // instance.
            leftFrontProfile = leftBackProfile = OrderedProfile(new[]
            {
                left,
                ridge,
                leftOuterAtRidge,
                new CommonTrussPoint2(left.X + inwardX, left.Z - inwardZ)
            }, "RAKEBOARD_LEFT");
            rightFrontProfile = rightBackProfile = OrderedProfile(new[]
            {
                right,
                ridge,
                rightOuterAtRidge,
                new CommonTrussPoint2(right.X - inwardX, right.Z - inwardZ)
            }, "RAKEBOARD_RIGHT");
        }
        // The front board sits just outside the front gable overhang. For example, overhang 12,
        // width 1.5 and ply 1.5 span -15 to -13.5.
        var frontYMin = -options.FrontGableOverhangInches
                        - options.RakeBoardWidthInches
                        - arrayPlan.PlyInches;
        var frontYMax = frontYMin + options.RakeBoardWidthInches;
        ValidateDepth(frontYMin, frontYMax, "Front rake board");
        solids.Add(Solid(
            "RAKEBOARD_LEFT_FRONT",
            "RAKEBOARD",
            "LEFT",
            "FRONT",
            0,
            leftFrontProfile,
            frontYMin,
            frontYMax,
            "XZ",
            envelope.PhiRadians));
        solids.Add(Solid(
            "RAKEBOARD_RIGHT_FRONT",
            "RAKEBOARD",
            "RIGHT",
            "FRONT",
            0,
            rightFrontProfile,
            frontYMin,
            frontYMax,
            "XZ",
            -envelope.PhiRadians));
        // FRONT gable mode gets only the two front rake boards.
        if (GableMode(arrayPlan) == "FRONT")
        {
            return;
        }
        // The back board begins at the far end of the back overhang. For example, length 240,
        // overhang 12 and ply 1.5 give 250.5 to 252.
        var backYMin = arrayPlan.ArrayLengthInches
                       + options.BackGableOverhangInches
                       - arrayPlan.PlyInches;
        var backYMax = backYMin + options.RakeBoardWidthInches;
        ValidateDepth(backYMin, backYMax, "Rear rake board");
        solids.Add(Solid(
            "RAKEBOARD_LEFT_BACK",
            "RAKEBOARD",
            "LEFT",
            "BACK",
            0,
            leftBackProfile,
            backYMin,
            backYMax,
            "XZ",
            envelope.PhiRadians));
        solids.Add(Solid(
            "RAKEBOARD_RIGHT_BACK",
            "RAKEBOARD",
            "RIGHT",
            "BACK",
            0,
            rightBackProfile,
            backYMin,
            backYMax,
            "XZ",
            -envelope.PhiRadians));
    }

    /// <summary>
    /// For each side, steps outlookers from the eave edge toward the ridge at a horizontal pitch of
    /// spacing * cosPhi, optionally adds a peak outlooker, and emits front and back solids for each
    /// one. In FRONT mode only front solids are emitted.
    /// </summary>
    private static void AppendOutlookers(
        List<CommonTrussEaveGableFramingSolidSpec> solids,
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussEaveGableFramingOptions options,
        CommonTrussStructuralOutlookerLayout structuralLayout,
        double outlookerWidth,
        double outlookerDepth,
        CommonTrussRoofReturnPlan? roofReturnPlan)
    {
        ValidateNonNegative(
            options.FrontGableOverhangInches,
            nameof(options.FrontGableOverhangInches));
        ValidateNonNegative(
            options.BackGableOverhangInches,
            nameof(options.BackGableOverhangInches));
        // Outlookers are added only when both gable overhangs are greater than zero; otherwise the
        // method returns without adding anything.
        if (options.FrontGableOverhangInches <= 0.0 ||
            options.BackGableOverhangInches <= 0.0)
        {
            return;
        }
        ValidatePositive(options.OutlookerSpacingInches, nameof(options.OutlookerSpacingInches));
        var spacing = options.OutlookerSpacingInches;
        var cosPhi = envelope.CosPhi;
        var sinPhi = envelope.SinPhi;
        var tanPhi = envelope.TanPhi;
        var ridgeZ = envelope.UpperRoofRidge.Z;
        var ridgeX = envelope.UpperRoofRidge.X;
        // Z-intercept of the outlooker line: the roof line through the ridge with slope tanPhi,
        // evaluated at x = 0, then lowered by the outlooker depth measured vertically
        // (outlookerDepth / cosPhi). For example, ridge (120, 40), tanPhi 0.5, outlookerDepth 1.5,
        // cosPhi 0.894 gives 40 - 60 - 1.68 = -21.68.
        var lowestPanelRoofLineOffset = ridgeZ - (ridgeX * tanPhi) - (outlookerDepth / cosPhi);
        // Front solids extend inward, toward +Y, from this outer edge. Back solids extend outward
        // up to backOutlookEnd.
        var frontOutlookStart = -options.FrontGableOverhangInches - arrayPlan.PlyInches;
        var backOutlookEnd = arrayPlan.ArrayLengthInches
                             + options.BackGableOverhangInches
                             - arrayPlan.PlyInches;
        // The loop stops once the remaining run is no more than 1.1 times the projected spacing
        // plus width. For example, spacing 24, width 3.5 and cosPhi 0.894 give about 27.04.
        var minimumRemainingRun = 1.1 * (spacing + outlookerWidth) * cosPhi;
        var structuralOutlookers = structuralLayout.Active;
        // Interior widths reach past the overhang by one array spacing minus half a ply, so
        // structural outlookers run back into the framing. For example, overhang 12, spacing 24
        // and ply 1.5 give 35.25.
        var interiorFrontWidth = options.FrontGableOverhangInches
                                 + arrayPlan.SpacingInches
                                 - arrayPlan.PlyInches * 0.5;
        var interiorBackWidth = options.BackGableOverhangInches
                                + arrayPlan.SpacingInches
                                - arrayPlan.PlyInches * 0.5;
        var sides = new[]
        {
            (
                Name: "LEFT",
                Overhang: parameters.OverhangLeftInches,
                ExteriorX: envelope.LeftEffectiveRoofEdge.X,
                GableFactor: structuralLayout.GableFactorLeft
            ),
            (
                Name: "RIGHT",
                Overhang: parameters.OverhangRightInches,
                ExteriorX: envelope.RightEffectiveRoofEdge.X,
                GableFactor: structuralLayout.GableFactorRight
            )
        };
        foreach (var side in sides)
        {
            // Acts as a countdown of remaining horizontal run, not a coordinate. It starts at
            // ridgeX plus the side's overhang and drops by one projected spacing per pass.
            var panelRoofLine = ridgeX + side.Overhang;
            // The first outlooker sits one projected spacing inside the effective roof edge,
            // shifted by the depth component outlookerDepth * sinPhi. Left moves toward +X and
            // right toward -X, so step carries the matching sign.
            var lastX = side.Name == "LEFT"
                ? side.ExteriorX + outlookerDepth * sinPhi + spacing * cosPhi
                : side.ExteriorX - outlookerDepth * sinPhi - spacing * cosPhi;
            var step = side.Name == "LEFT"
                ? spacing * cosPhi
                : -spacing * cosPhi;
            // The index advances on every pass, even when an outlooker is rejected, so indices
            // keep their panel slot. A peak outlooker takes the next index after the last pass.
            var panelIndex = 1;
            var profiles =
                new List<(int Index, IReadOnlyList<CommonTrussPoint2> Profile, bool IsPeak)>();
            // Each pass emits at most one outlooker, so the number of panels is roughly (ridgeX +
            // overhang - minimumRemainingRun) / (spacing * cosPhi). A non-positive run yields no
            // panel outlookers, and the peak outlooker may still be added.
            while (panelRoofLine > minimumRemainingRun)
            {
                var acceptableOutlook = true;
                // With an active roof return, outlookers whose centre lies within ReturnExt2 plus
                // half the outlooker width and half a ply of the rake edge are skipped.
                if (roofReturnPlan is not null && roofReturnPlan.Enabled)
                {
                    acceptableOutlook = side.Name == "LEFT"
                        ? lastX >= roofReturnPlan.ReturnExt2Inches + (outlookerWidth * 0.5)
                            + (arrayPlan.PlyInches * 0.5) - parameters.OverhangLeftInches
                        : lastX <= parameters.SpanInches + parameters.OverhangRightInches
                            - roofReturnPlan.ReturnExt2Inches - (outlookerWidth * 0.5)
                            - (arrayPlan.PlyInches * 0.5);
                }
                if (acceptableOutlook)
                {
                    profiles.Add((
                        panelIndex,
                        BuildOutlookerProfile(
                            side.Name,
                            lastX,
                            parameters.SpanInches,
                            envelope,
                            outlookerWidth,
                            outlookerDepth,
                            lowestPanelRoofLineOffset),
                        false));
                }
                panelRoofLine -= spacing * cosPhi;
                lastX += step;
                panelIndex += 1;
            }
            // The peak outlooker is centred half its projected width to that side of the ridge, so
            // its edge meets the ridge line.
            if (options.OutlookerAtPeak)
            {
                var peakX = side.Name == "LEFT"
                    ? ridgeX - 0.5 * outlookerWidth * cosPhi
                    : ridgeX + 0.5 * outlookerWidth * cosPhi;
                profiles.Add((
                    panelIndex,
                    BuildOutlookerProfile(
                        side.Name,
                        peakX,
                        parameters.SpanInches,
                        envelope,
                        outlookerWidth,
                        outlookerDepth,
                        lowestPanelRoofLineOffset),
                    true));
            }
            foreach (var outlooker in profiles)
            {
                var visibleName = "OUTLOOKER" + outlooker.Index;
                // With structural outlookers, the peak and any panel whose index is at or above
                // the side's gable factor use the interior width; lower panels stay within the
                // overhang. For example, a gable factor of 3 keeps panels 1 and 2 short.
                var frontWidth = structuralOutlookers &&
                                 (outlooker.IsPeak ||
                                  outlooker.Index >= side.GableFactor)
                    ? interiorFrontWidth
                    : options.FrontGableOverhangInches;
                // Front and back solids share the visible name and profile, and are told apart by
                // their location.
                solids.Add(Solid(
                    visibleName,
                    "OUTLOOKER",
                    side.Name,
                    "FRONT",
                    outlooker.Index,
                    outlooker.Profile,
                    frontOutlookStart,
                    frontOutlookStart + frontWidth,
                    "Y",
                    0.0,
                    structuralOutlookers));
                if (GableMode(arrayPlan) != "FRONT")
                {
                    var backWidth = structuralOutlookers &&
                                    (outlooker.IsPeak ||
                                     outlooker.Index >= side.GableFactor)
                        ? interiorBackWidth
                        : options.BackGableOverhangInches;
                    solids.Add(Solid(
                        visibleName,
                        "OUTLOOKER",
                        side.Name,
                        "BACK",
                        outlooker.Index,
                        outlooker.Profile,
                        backOutlookEnd - backWidth,
                        backOutlookEnd,
                        "Y",
                        0.0,
                        structuralOutlookers));
                }
            }
        }
    }

    /// <summary>
    /// Builds one outlooker cross-section. Z is evaluated on the lowered roof line at lastX,
    /// mirrored as span - lastX on the right. T1 and T2 are the ends of a width-long segment
    /// centred there along the slope, and the outer corners are offset perpendicular upward by the
    /// depth.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> BuildOutlookerProfile(
        string side,
        double lastX,
        double span,
        CommonTrussRoofEnvelopeResult envelope,
        double outlookerWidth,
        double outlookerDepth,
        double roofLineZIntercept)
    {
        var sinPhi = envelope.SinPhi;
        var cosPhi = envelope.CosPhi;
        var tanPhi = envelope.TanPhi;
        var inner = side == "LEFT"
            ? new
            {
                Z = lastX * tanPhi + roofLineZIntercept,
                T1 = new CommonTrussPoint2(
                    lastX + 0.5 * outlookerWidth * cosPhi,
                    (lastX * tanPhi + roofLineZIntercept) + 0.5 * outlookerWidth * sinPhi),
                T2 = new CommonTrussPoint2(
                    lastX - 0.5 * outlookerWidth * cosPhi,
                    (lastX * tanPhi + roofLineZIntercept) - 0.5 * outlookerWidth * sinPhi)
            }
            : new
            {
                Z = (span - lastX) * tanPhi + roofLineZIntercept,
                T1 = new CommonTrussPoint2(
                    lastX - 0.5 * outlookerWidth * cosPhi,
                    ((span - lastX) * tanPhi + roofLineZIntercept) + 0.5 * outlookerWidth * sinPhi),
                T2 = new CommonTrussPoint2(
                    lastX + 0.5 * outlookerWidth * cosPhi,
                    ((span - lastX) * tanPhi + roofLineZIntercept) - 0.5 * outlookerWidth * sinPhi)
            };
        // Because the intercept is lowered vertically by depth / cosPhi, the perpendicular offset
        // of depth places the upper face of a left-side outlooker on the roof line through the
        // ridge.
        var outer = side == "LEFT"
            ? new CommonTrussPoint2(
                inner.T2.X - outlookerDepth * sinPhi,
                inner.T2.Z + outlookerDepth * cosPhi)
            : new CommonTrussPoint2(
                inner.T2.X + outlookerDepth * sinPhi,
                inner.T2.Z + outlookerDepth * cosPhi);
        var outerBottom = side == "LEFT"
            ? new CommonTrussPoint2(
                inner.T1.X - outlookerDepth * sinPhi,
                inner.T1.Z + outlookerDepth * cosPhi)
            : new CommonTrussPoint2(
                inner.T1.X + outlookerDepth * sinPhi,
                inner.T1.Z + outlookerDepth * cosPhi);
        return OrderedProfile(new[]
        {
            inner.T1,
            inner.T2,
            outer,
            outerBottom
        }, side + " outlooker");
    }

    /// <summary>
    /// Nominal 2X4 and 2X6 map to actual sizes of 1.5 by 3.5 and 1.5 by 5.5. HORIZONTAL puts the
    /// wide face along the slope as the width, and VERTICAL swaps them. Both strings must match
    /// exactly.
    /// </summary>
    private static (double OutlookerWidthInches, double OutlookerDepthInches) OutlookerDimensions(
        CommonTrussEaveGableFramingOptions options)
    {
        var section = options.OutlookerSize switch
        {
            "2X4" => (Name: "2X4", Depth: 1.5, Width: 3.5),
            "2X6" => (Name: "2X6", Depth: 1.5, Width: 5.5),
            _ => throw new CommonTrussCalculationException(
                "Outlooker size must be 2X4 or 2X6.")
        };
        return options.OutlookerOrientation switch
        {
            "HORIZONTAL" => (section.Width, section.Depth),
            "VERTICAL" => (section.Depth, section.Width),
            _ => throw new CommonTrussCalculationException(
                "Outlooker orientation must be HORIZONTAL or VERTICAL.")
        };
    }

    /// <summary>
    /// Creates the spec after rechecking the Y extent. The profile is stored as given, and the
    /// structural flag defaults to false for non-outlooker parts.
    /// </summary>
    private static CommonTrussEaveGableFramingSolidSpec Solid(
        string visibleName,
        string kind,
        string side,
        string location,
        int panelIndex,
        IReadOnlyList<CommonTrussPoint2> profile,
        double yMin,
        double yMax,
        string grainMode,
        double grainAngleRadians,
        bool structural = false)
    {
        ValidateDepth(yMin, yMax, visibleName);
        return new CommonTrussEaveGableFramingSolidSpec
        {
            VisibleName = visibleName,
            Kind = kind,
            Side = side,
            Location = location,
            PanelIndex = panelIndex,
            Profile = profile,
            YMinInches = yMin,
            YMaxInches = yMax,
            GrainMode = grainMode,
            GrainAngleRadians = grainAngleRadians,
            Structural = structural
        };
    }

    /// <summary>
    /// Normalizes a polygon: rejects non-finite points, drops consecutive repeats within Epsilon
    /// and a closing point equal to the first, requires at least three points, and reverses the
    /// order when the signed area is negative.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> OrderedProfile(
        IReadOnlyList<CommonTrussPoint2> points,
        string label)
    {
        var cleaned = new List<CommonTrussPoint2>(points.Count);
        foreach (var point in points)
        {
            if (!double.IsFinite(point.X) || !double.IsFinite(point.Z))
            {
                throw new CommonTrussCalculationException(
                    label + " contains a non-finite profile point.");
            }
            if (cleaned.Count == 0 ||
                Math.Abs(point.X - cleaned[^1].X) > Epsilon ||
                Math.Abs(point.Z - cleaned[^1].Z) > Epsilon)
            {
                cleaned.Add(point);
            }
        }
        if (cleaned.Count > 1 &&
            Math.Abs(cleaned[0].X - cleaned[^1].X) <= Epsilon &&
            Math.Abs(cleaned[0].Z - cleaned[^1].Z) <= Epsilon)
        {
            cleaned.RemoveAt(cleaned.Count - 1);
        }
        if (cleaned.Count < 3)
        {
            throw new CommonTrussCalculationException(
                label + " requires at least three profile points.");
        }
        var area = 0.0;
        for (var index = 0; index < cleaned.Count; index++)
        {
            var current = cleaned[index];
            var next = cleaned[(index + 1) % cleaned.Count];
            // Shoelace sum, equal to twice the signed area. For example, (0,0), (1,0), (1,1),
            // (0,1) sums to 2 and is kept as is, while the reverse order sums to -2 and is
            // flipped.
            area += current.X * next.Z - next.X * current.Z;
        }
        if (Math.Abs(area) <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                label + " produced a degenerate profile.");
        }
        if (area < 0.0)
        {
            cleaned.Reverse();
        }
        return cleaned;
    }

    /// <summary>
    /// Confirms the envelope was built for the same span, ply and building length.
    /// </summary>
    private static void ValidateEnvelope(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope)
    {
        if (Math.Abs(envelope.SpanInches - parameters.SpanInches) > Epsilon ||
            Math.Abs(envelope.PlyInches - arrayPlan.PlyInches) > Epsilon ||
            Math.Abs(envelope.BuildingLengthInches - arrayPlan.ArrayLengthInches) > Epsilon)
        {
            throw new CommonTrussCalculationException(
                "The roof envelope does not match the Common/Fink array parameters.");
        }
        // A near-zero cosPhi would make the divisions by cosPhi blow up, so such a pitch is
        // rejected here.
        if (Math.Abs(envelope.CosPhi) <= Epsilon ||
            !double.IsFinite(envelope.CosPhi))
        {
            throw new CommonTrussCalculationException(
                "The selected pitch cannot produce the required eave/gable framing.");
        }
    }

    /// <summary>
    /// Renormalizes on each call. It relies on Calculate having already rejected null or unknown
    /// modes.
    /// </summary>
    private static string GableMode(CommonTrussArrayPlan arrayPlan) =>
        arrayPlan.GableMode.Trim().ToUpperInvariant();

    /// <summary>
    /// The extent must be finite and longer than Epsilon, so reversed or zero-length ranges throw.
    /// </summary>
    private static void ValidateDepth(double min, double max, string label)
    {
        if (!double.IsFinite(min) || !double.IsFinite(max) || max - min <= Epsilon)
        {
            throw new CommonTrussCalculationException(
                label + " has no valid Y extrusion extent.");
        }
    }

    /// <summary>
    /// NaN and infinities fail IsFinite, so they are rejected along with zero and negative values.
    /// </summary>
    private static void ValidatePositive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0.0)
        {
            throw new CommonTrussCalculationException(
                label + " must be a finite value greater than zero.");
        }
    }

    /// <summary>
    /// Same as ValidatePositive, except that zero is allowed.
    /// </summary>
    private static void ValidateNonNegative(double value, string label)
    {
        if (!double.IsFinite(value) || value < 0.0)
        {
            throw new CommonTrussCalculationException(
                label + " must be a finite nonnegative value.");
        }
    }
}
