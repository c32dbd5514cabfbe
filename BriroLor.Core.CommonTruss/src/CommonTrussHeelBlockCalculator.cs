/*
 * Works out the heel blocking that fills the gaps between trusses along the building, at both span
 * ends (LEFT at X = 0, RIGHT at X = SpanInches). Calculate returns an empty, disabled plan unless
 * both option flags are set. Otherwise it validates the inputs and splits the array into REGULAR,
 * FRONT and BACK bays along Y. A VERTICAL orientation with a heel taller than 15 inches gives a
 * manufactured panel per bay and side: five framed members plus optional connector plates. Any
 * other case gives a solid block per bay and side, with an extruded four-point (X, Z) profile and
 * optional holes. Panel member and plate profiles instead use the point's X slot for Y, and are
 * extruded between XMin and XMax.
 */
namespace BriroLor.Core.CommonTruss;

public static class CommonTrussHeelBlockCalculator
{
    /// <summary>
    /// Tolerance used to reject bays and diagonal runs that are zero or negative in size.
    /// </summary>
    private const double Epsilon = 1.0e-9;
    /// <summary>
    /// The heel must be strictly taller than this for VERTICAL blocking to become manufactured
    /// panels; a heel of exactly 15 inches stays a solid block.
    /// </summary>
    private const double PanelThresholdInches = 15.0;

    /// <summary>
    /// One bay along the building length, spanning Y from YMin to YMax; REGULAR bays are numbered
    /// from 1, while FRONT and BACK always carry index 0.
    /// </summary>
    private sealed record BaySpec(string Location, int Index, double YMin, double YMax);

    /// <summary>
    /// Result of framing one panel: its five members, its X slab, and the diagonal end points that
    /// BuildPanelPlates uses to place connector plates.
    /// </summary>
    private sealed record PanelBuild(
        IReadOnlyList<CommonTrussHeelPanelMemberSpec> Members,
        string PanelName,
        double XMin,
        double XMax,
        (double TopY, double BottomY, double BottomZ, double TopZ) PlatePoints);

    /// <summary>
    /// Outline and grain direction of a panel's diagonal web, plus the four coordinates that
    /// position the plates.
    /// </summary>
    private sealed record DiagonalBuild(
        IReadOnlyList<CommonTrussPoint2> Profile,
        double GrainAngle,
        (double TopY, double BottomY, double BottomZ, double TopZ) PlatePoints);

    public static CommonTrussHeelBlockPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussHeelBlockOptions options,
        bool metalPlatesEnabled,
        double plateThicknessInches)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(heel);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(options);

        // Both flags must be on. The disabled plan echoes AdvancedEnabled and Orientation but
        // holds no geometry, so disabled input is never validated.
        if (!options.AdvancedEnabled || !options.Enabled)
        {
            return new CommonTrussHeelBlockPlan
            {
                AdvancedEnabled = options.AdvancedEnabled,
                Enabled = false,
                Orientation = options.Orientation,
                ManufacturedPanels = false,
                HolesEnabled = false,
                HoleDiameterInches = 0.0,
                Blocks = Array.Empty<CommonTrussHeelBlockSolidSpec>(),
                PanelMembers = Array.Empty<CommonTrussHeelPanelMemberSpec>(),
                PanelPlates = Array.Empty<CommonTrussHeelPanelPlateSpec>(),
            };
        }

        // These checks only run for enabled plans; a non-finite or non-positive value throws
        // before any geometry is built.
        ValidatePositive(parameters.SpanInches, nameof(parameters.SpanInches));
        ValidatePositive(parameters.PitchX12, nameof(parameters.PitchX12));
        ValidatePositive(parameters.TopChordDepthInches, nameof(parameters.TopChordDepthInches));
        ValidatePositive(parameters.WebDepthInches, nameof(parameters.WebDepthInches));
        ValidatePositive(arrayPlan.PlyInches, nameof(arrayPlan.PlyInches));

        IReadOnlyList<BaySpec> bays = BuildBays(arrayPlan);
        // A bay becomes invalid when spacing is no larger than the ply thickness, or when the
        // array length is too short to leave room for a BACK bay, which can then have negative
        // width.
        if (bays.Any(static bay => !double.IsFinite(bay.YMin)
            || !double.IsFinite(bay.YMax)
            || bay.YMax - bay.YMin <= Epsilon))
        {
            throw new CommonTrussCalculationException(
                "The selected building length and spacing produce an invalid heel-block bay.");
        }

        // Ordinal comparison, so only the exact upper-case "VERTICAL" can select panels.
        bool manufactured = string.Equals(options.Orientation, "VERTICAL", StringComparison.Ordinal)
            && heel.HeelHeightInches > PanelThresholdInches;

        if (manufactured)
        {
            // Plate thickness is only checked when plates will actually be generated.
            if (metalPlatesEnabled
                && (!double.IsFinite(plateThicknessInches)
                    || plateThicknessInches <= 0.0))
            {
                throw new CommonTrussCalculationException(
                    "Heel-panel connector-plate thickness must be positive.");
            }

            var members = new List<CommonTrussHeelPanelMemberSpec>();
            var plates = new List<CommonTrussHeelPanelPlateSpec>();
            // Output order is bay order (regular bays, then FRONT, then BACK), with LEFT before
            // RIGHT inside each bay.
            foreach (BaySpec bay in bays)
                foreach (string side in new[] { "LEFT", "RIGHT" })
                {
                    PanelBuild built = BuildPanelMembers(parameters, heel, arrayPlan.PlyInches, side, bay);
                    members.AddRange(built.Members);
                    if (metalPlatesEnabled)
                        plates.AddRange(BuildPanelPlates(
                            built.PanelName,
                            side,
                            bay,
                            built.XMin,
                            built.XMax,
                            built.PlatePoints,
                            parameters.WebDepthInches,
                            plateThicknessInches));
                }

            // Panels never get holes, but a finite requested diameter is still reported.
            return new CommonTrussHeelBlockPlan
            {
                AdvancedEnabled = true,
                Enabled = true,
                Orientation = options.Orientation,
                ManufacturedPanels = true,
                HolesEnabled = false,
                HoleDiameterInches = double.IsFinite(options.HoleDiameterInches)
                    ? options.HoleDiameterInches
                    : 0.0,
                Blocks = Array.Empty<CommonTrussHeelBlockSolidSpec>(),
                PanelMembers = members,
                PanelPlates = plates,
            };
        }

        // Hole settings come from the validated copy, while the profile and orientation below
        // still come from the original options.
        CommonTrussHeelBlockOptions validated = options.WithValidatedSimpleBlockHoleDiameter();
        // Hole count depends only on spacing, so the fractions are computed once and shared by
        // every bay.
        IReadOnlyList<double> fractions = HoleFractions(arrayPlan.SpacingInches);
        var blocks = new List<CommonTrussHeelBlockSolidSpec>();
        foreach (BaySpec bay in bays)
            foreach (string side in new[] { "LEFT", "RIGHT" })
            {
                IReadOnlyList<CommonTrussPoint2> profile = BuildBlockProfile(
                    parameters,
                    heel,
                    arrayPlan.PlyInches,
                    options.Orientation,
                    side);

                IReadOnlyList<CommonTrussHeelBlockHoleSpec> holes = Array.Empty<CommonTrussHeelBlockHoleSpec>();
                // Only REGULAR bays get holes; FRONT and BACK blocks are always solid.
                if (validated.HolesEnabled && bay.Location == "REGULAR")
                    holes = BuildBlockHoles(
                        parameters,
                        arrayPlan.PlyInches,
                        options.Orientation,
                        side,
                        profile,
                        bay,
                        validated.HoleDiameterInches,
                        fractions);

                blocks.Add(new CommonTrussHeelBlockSolidSpec
                {
                    Name = BlockName(side, bay.Location, bay.Index),
                    Side = side,
                    Location = bay.Location,
                    PanelIndex = bay.Index,
                    Orientation = options.Orientation,
                    Profile = profile,
                    YMinInches = bay.YMin,
                    YMaxInches = bay.YMax,
                    Holes = holes,
                });
            }

        return new CommonTrussHeelBlockPlan
        {
            AdvancedEnabled = true,
            Enabled = true,
            Orientation = options.Orientation,
            ManufacturedPanels = false,
            HolesEnabled = validated.HolesEnabled,
            HoleDiameterInches = validated.HolesEnabled ? validated.HoleDiameterInches : 0.0,
            Blocks = blocks,
            PanelMembers = Array.Empty<CommonTrussHeelPanelMemberSpec>(),
            PanelPlates = Array.Empty<CommonTrussHeelPanelPlateSpec>(),
        };
    }

    /// <summary>
    /// Example: with spacing 24, ply 1.5, TrussCount 10 and a gable mode other than ON or FRONT,
    /// regularCount is 7 and backIndex is 8. The regular width is 22.5, bay 1 runs 23.25 to 45.75,
    /// and bay 7 runs 167.25 to 189.75. FRONT runs 0 to 21.75. For an array 240 long, BACK runs
    /// 191.25 to 237.
    /// </summary>
    private static IReadOnlyList<BaySpec> BuildBays(CommonTrussArrayPlan plan)
    {
        double spacing = plan.SpacingInches;
        double ply = plan.PlyInches;
        int count = plan.TrussCount;
        int regularCount;
        int backIndex;
        bool endTrussesOutsideCount = string.Equals(plan.GableMode, "ON", StringComparison.Ordinal)
            || string.Equals(plan.GableMode, "FRONT", StringComparison.Ordinal);

        if (endTrussesOutsideCount)
        {
            // For ON and FRONT, TrussCount leaves out the two end trusses (the gable ends, or
            // FRONT's gable and its terminal truss), so only one slot is taken out of the regular
            // run. Otherwise three are. Both branches keep at least one regular bay, even for tiny
            // truss counts.
            regularCount = Math.Max(1, count - 1);
            backIndex = count;
        }
        else
        {
            regularCount = Math.Max(1, count - 3);
            backIndex = count - 2;
        }

        var bays = new List<BaySpec>(regularCount + 2);
        // Every REGULAR bay has the same width: one spacing less one ply.
        double width = spacing - ply;
        double firstMin = spacing - ply * 0.5;
        for (int i = 1; i <= regularCount; i++)
        {
            double min = firstMin + (i - 1) * spacing;
            bays.Add(new BaySpec("REGULAR", i, min, min + width));
        }

        // The FRONT bay always starts at Y = 0 and is half a ply narrower than a regular bay.
        double frontWidth = spacing - ply * 1.5;
        bays.Add(new BaySpec("FRONT", 0, 0.0, frontWidth));
        double backMin = backIndex * spacing - ply * 0.5;
        // The BACK bay takes whatever length remains up to the array end, so its width is not tied
        // to the spacing.
        double backWidth = plan.ArrayLengthInches - backIndex * spacing - ply * 1.5;
        bays.Add(new BaySpec("BACK", 0, backMin, backMin + backWidth));
        return bays;
    }

    /// <summary>
    /// Spacing below 12 gives one centred hole. From 12 up to but not including 16 it gives holes
    /// at thirds, and from 16 up it gives holes at quarters, so spacing 16 yields three holes. A
    /// NaN spacing fails both comparisons and falls to the three-hole case.
    /// </summary>
    private static IReadOnlyList<double> HoleFractions(double spacing)
    {
        return spacing switch
        {
            < 12.0 => new[] { 0.5 },
            < 16.0 => new[] { 1.0 / 3.0, 2.0 / 3.0 },
            _ => new[] { 0.25, 0.50, 0.75 },
        };
    }

    /// <summary>
    /// Builds the block's cross-section in the X-Z plane, which is extruded along the bay. For
    /// example, pitch 6 gives an angle of about 26.57 degrees, with cosine about 0.894 and tangent
    /// 0.5. A 3.5-inch top chord then gives z2 of about 3.913, and a 1.5-inch ply raises the inner
    /// top corner by 0.75, to about 4.663.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> BuildBlockProfile(
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel,
        double ply,
        string orientation,
        string side)
    {
        double pitchAngle = Math.Atan(parameters.PitchX12 / 12.0);
        double sine = Math.Sin(pitchAngle);
        double cosine = Math.Cos(pitchAngle);
        double tangent = Math.Tan(pitchAngle);
        if (orientation == "VERTICAL")
        {
            // The vertical block reaches from the bottom of the butt cut up to the underside of
            // the sloped top chord, measured plumb.
            double z1 = -heel.ButtCutInches;
            double z2 = parameters.TopChordDepthInches / cosine;
            double z3 = z2 + ply * tangent;
            // RIGHT mirrors LEFT about the span, keeping the block inside the span end by one ply.
            return side == "LEFT"
                ? new[]
                {
                    new CommonTrussPoint2(0.0, z1),
                    new CommonTrussPoint2(0.0, z2),
                    new CommonTrussPoint2(ply, z3),
                    new CommonTrussPoint2(ply, z1),
                }
                : new[]
                {
                    new CommonTrussPoint2(parameters.SpanInches, z1),
                    new CommonTrussPoint2(parameters.SpanInches, z2),
                    new CommonTrussPoint2(parameters.SpanInches - ply, z3),
                    new CommonTrussPoint2(parameters.SpanInches - ply, z1),
                };
        }

        // Non-vertical blocks stand square to the top chord. p2 lies one chord depth along the
        // slope's normal from the heel point, and p3 and p4 sit one ply further back along the
        // downslope direction, outside the span.
        if (side == "LEFT")
        {
            CommonTrussPoint2 p1 = new(0.0, 0.0);
            CommonTrussPoint2 p2 = new(
                -parameters.TopChordDepthInches * sine,
                parameters.TopChordDepthInches * cosine);
            CommonTrussPoint2 p3 = new(
                p2.X - ply * cosine,
                p2.Z - ply * sine);
            CommonTrussPoint2 p4 = new(
                -ply * cosine,
                -ply * sine);
            return new[] { p1, p2, p3, p4 };
        }
        else
        {
            CommonTrussPoint2 p1 = new(parameters.SpanInches, 0.0);
            CommonTrussPoint2 p2 = new(
                parameters.SpanInches + parameters.TopChordDepthInches * sine,
                parameters.TopChordDepthInches * cosine);
            CommonTrussPoint2 p3 = new(
                p2.X + ply * cosine,
                p2.Z - ply * sine);
            CommonTrussPoint2 p4 = new(
                parameters.SpanInches + ply * cosine,
                -ply * sine);
            return new[] { p1, p2, p3, p4 };
        }
    }

    /// <summary>
    /// Each hole's radius is half the diameter, and every hole in a block shares one centre in X
    /// and Z, changing only in Y.
    /// </summary>
    private static IReadOnlyList<CommonTrussHeelBlockHoleSpec> BuildBlockHoles(
        CommonTrussParameters parameters,
        double ply,
        string orientation,
        string side,
        IReadOnlyList<CommonTrussPoint2> profile,
        BaySpec bay,
        double diameter,
        IReadOnlyList<double> fractions)
    {
        double centerX;
        double centerZ;
        double axisX;
        double axisZ;
        if (orientation == "VERTICAL")
        {
            // For vertical blocks the hole axis runs along X through mid-ply, at half the height
            // of the outer edge given by profile points 0 and 1.
            centerX = side == "LEFT"
                ? ply * 0.5
                : parameters.SpanInches - ply * 0.5;
            centerZ = (profile[0].Z + profile[1].Z) * 0.5;
            axisX = 1.0;
            axisZ = 0.0;
        }
        else
        {
            // For sloped blocks the centre is the midpoint of the p1 to p3 diagonal, and the axis
            // follows the roof slope, with its X component flipped for RIGHT.
            centerX = (profile[0].X + profile[2].X) * 0.5;
            centerZ = (profile[0].Z + profile[2].Z) * 0.5;
            double angle = Math.Atan(parameters.PitchX12 / 12.0);
            axisX = side == "LEFT"
                ? Math.Cos(angle)
                : -Math.Cos(angle);
            axisZ = Math.Sin(angle);
        }

        // Example: a bay from 23.25 to 45.75 has length 22.5, so quarter fractions place holes at
        // Y = 28.875, 34.5 and 40.125.
        double length = bay.YMax - bay.YMin;
        return fractions
            .Select(fraction => new CommonTrussHeelBlockHoleSpec(
                centerX,
                bay.YMin + length * fraction,
                centerZ,
                axisX,
                0.0,
                axisZ,
                diameter * 0.5,
                24))
            .ToArray();
    }

    /// <summary>
    /// Frames one panel in the Y-Z plane. The bottom chord runs from the butt cut up one web depth,
    /// and the top chord is one web depth deep below the sloped chord's underside. Two upright
    /// members, each one web wide, stand at the bay ends between the chords, and a diagonal fills
    /// the space between them.
    /// </summary>
    private static PanelBuild BuildPanelMembers(
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel,
        double ply,
        string side,
        BaySpec bay)
    {
        string panelName = PanelName(side, bay.Location, bay.Index);
        double web = parameters.WebDepthInches;
        double zBottom = -heel.ButtCutInches;
        double zTop = zBottom + web;
        // This is the same plumb top-chord height as z2 in BuildBlockProfile, so panels and blocks
        // end at the same line.
        double topEdge = parameters.TopChordDepthInches / Math.Cos(Math.Atan(parameters.PitchX12 / 12.0));
        double outerLine = topEdge - web;
        // The two chord bands would touch or overlap, leaving no room for uprights or a diagonal.
        if (outerLine <= zTop)
            throw new CommonTrussCalculationException(
                "The resolved heel height is too small for a manufactured heel panel.");

        // The panel fills a ply-thick slab at its span end, matching where vertical blocks sit.
        double xMin = side == "LEFT" ? 0.0 : parameters.SpanInches - ply;
        double xMax = side == "LEFT" ? ply : parameters.SpanInches;

        var members = new List<CommonTrussHeelPanelMemberSpec>(5)
        {
            Member(panelName, "BC", side, bay, Rect(bay.YMin, bay.YMax, zBottom, zTop), xMin, xMax, 0.0),
            Member(panelName, "TC", side, bay, Rect(bay.YMin, bay.YMax, outerLine, topEdge), xMin, xMax, 0.0),
            Member(panelName, "RC", side, bay, Rect(bay.YMin, bay.YMin + web, zTop, outerLine), xMin, xMax, Math.PI * 0.5),
            Member(panelName, "LC", side, bay, Rect(bay.YMax - web, bay.YMax, zTop, outerLine), xMin, xMax, Math.PI * 0.5),
        };

        DiagonalBuild diagonal = Diagonal(bay.YMin, bay.YMax, zTop, outerLine, web);
        members.Add(Member(panelName, "W1", side, bay, diagonal.Profile, xMin, xMax, diagonal.GrainAngle));
        return new PanelBuild(members, panelName, xMin, xMax, diagonal.PlatePoints);
    }

    private static CommonTrussHeelPanelMemberSpec Member(
        string panelName,
        string memberName,
        string side,
        BaySpec bay,
        IReadOnlyList<CommonTrussPoint2> profile,
        double xMin,
        double xMax,
        double grainAngle) => new()
        {
            Name = panelName + "." + memberName,
            PanelName = panelName,
            MemberName = memberName,
            Side = side,
            Location = bay.Location,
            PanelIndex = bay.Index,
            Profile = profile,
            XMinInches = xMin,
            XMaxInches = xMax,
            GrainAngleRadians = grainAngle,
        };

    /// <summary>
    /// Sizes the diagonal from the clear opening between the uprights (horizontal) and between the
    /// chords (vertical). For example, a bay 22.5 wide with web 3.5 leaves 15.5 horizontally; with
    /// 10 vertically the angle is about 32.8 degrees, so the shallow branch is used. The diagonal
    /// rises from the YMax upright at the bottom chord to the YMin upright at the top chord.
    /// </summary>
    private static DiagonalBuild Diagonal(
        double yMin,
        double yMax,
        double zBottom,
        double zTop,
        double web)
    {
        double horizontal = yMax - yMin - web * 2.0;
        double vertical = zTop - zBottom;
        if (horizontal <= Epsilon || vertical <= Epsilon)
            throw new CommonTrussCalculationException(
                "The selected truss spacing is too small for a manufactured heel panel.");

        double angle = Math.Atan(vertical / horizontal);
        // Below 70 degrees the diagonal is cut as a six-sided piece that bears flat on the chords
        // and the uprights; half a web is measured off each end and converted through sine and
        // cosine.
        if (angle * 180.0 / Math.PI < 70.0)
        {
            double zOffset = web * 0.5;
            double yOuter = yMax - web;
            double yInnerBottom = yOuter - zOffset / Math.Sin(angle);
            double yInnerTop = yMin + web;
            double yOuterTop = yInnerTop + zOffset / Math.Sin(angle);
            double bottom = zBottom;
            double bottomInset = zBottom + zOffset / Math.Cos(angle);
            double top = zTop;
            double topInset = zTop - zOffset / Math.Cos(angle);

            var outline = new[]
            {
                new CommonTrussPoint2(yOuter, bottom),
                new CommonTrussPoint2(yInnerBottom, bottom),
                new CommonTrussPoint2(yInnerTop, topInset),
                new CommonTrussPoint2(yInnerTop, top),
                new CommonTrussPoint2(yOuterTop, top),
                new CommonTrussPoint2(yOuter, bottomInset),
            };

            double bottomMidY = (yOuter + yInnerBottom) * 0.5;
            double topMidY = (yInnerTop + yOuterTop) * 0.5;
            // The grain follows the line from the bottom-edge midpoint to the top-edge midpoint.
            double grainAngle = Math.Atan2(top - bottom, topMidY - bottomMidY);
            return new DiagonalBuild(
                outline,
                grainAngle,
                (yOuter, yInnerTop, bottom, top));
        }

        // For steep diagonals, the member's own width along Y (web divided by sine) eats into the
        // horizontal run. Three fixed passes recompute the angle against the reduced run, and the
        // opening is rejected if that run drops to zero.
        double current = angle;
        for (int pass = 0; pass < 3; pass++)
        {
            double sine = Math.Sin(current);
            double innerHorizontal = horizontal - web / sine;
            if (innerHorizontal <= Epsilon)
                throw new CommonTrussCalculationException(
                    "The selected truss spacing is too small for a manufactured heel panel.");
            current = Math.Atan(vertical / innerHorizontal);
        }

        // The steep diagonal is a four-point parallelogram whose ends sit flat on the two chords.
        double yA = yMax - web;
        double yB = yA - web / Math.Sin(current);
        double yD = yMin + web;
        double yC = yD + web / Math.Sin(current);
        var steepOutline = new[]
        {
            new CommonTrussPoint2(yA, zBottom),
            new CommonTrussPoint2(yB, zBottom),
            new CommonTrussPoint2(yD, zTop),
            new CommonTrussPoint2(yC, zTop),
        };
        double midYBottom = (yA + yB) * 0.5;
        double midYTop = (yC + yD) * 0.5;
        double steepGrainAngle = Math.Atan2(zTop - zBottom, midYTop - midYBottom);
        return new DiagonalBuild(
            steepOutline,
            steepGrainAngle,
            (yA, yD, zBottom, zTop));
    }

    /// <summary>
    /// Places four plates at diagonal and upright joints. PL1 sits at the diagonal's lower end and
    /// PL3 at its upper end, each 3 by 4. PL2 and PL4, each 2 by 4, sit on the YMin upright at the
    /// bottom chord and on the YMax upright at the top chord. Each plate is emitted twice: face F
    /// just outside XMin and face B just outside XMax, giving eight plates per panel.
    /// </summary>
    private static IReadOnlyList<CommonTrussHeelPanelPlateSpec> BuildPanelPlates(
        string panelName,
        string side,
        BaySpec bay,
        double xMin,
        double xMax,
        (double TopY, double BottomY, double BottomZ, double TopZ) points,
        double web,
        double plateThickness)
    {
        double halfWeb = web * 0.5;
        (string Name, double CenterY, double CenterZ, double Length, double Height)[] specs =
        {
            ("PL1", points.TopY, points.BottomZ, 3.0, 4.0),
            ("PL2", points.BottomY - halfWeb, points.BottomZ, 2.0, 4.0),
            ("PL3", points.BottomY, points.TopZ, 3.0, 4.0),
            ("PL4", points.TopY + halfWeb, points.TopZ, 2.0, 4.0),
        };

        var plates = new List<CommonTrussHeelPanelPlateSpec>(8);
        // Length runs along Y and height along Z, both centred on the joint point.
        foreach ((string plateName, double y, double z, double length, double height) in specs)
        {
            IReadOnlyList<CommonTrussPoint2> profile = Rect(
                y - length * 0.5,
                y + length * 0.5,
                z - height * 0.5,
                z + height * 0.5);
            plates.Add(Plate(panelName, plateName, "F", side, bay, profile, xMin - plateThickness, xMin));
            plates.Add(Plate(panelName, plateName, "B", side, bay, profile, xMax, xMax + plateThickness));
        }

        return plates;
    }

    private static CommonTrussHeelPanelPlateSpec Plate(
        string panelName,
        string plateName,
        string face,
        string side,
        BaySpec bay,
        IReadOnlyList<CommonTrussPoint2> profile,
        double xMin,
        double xMax) => new()
        {
            Name = panelName + "." + plateName + face,
            PanelName = panelName,
            PlateName = plateName,
            Face = face,
            Side = side,
            Location = bay.Location,
            PanelIndex = bay.Index,
            Profile = profile,
            XMinInches = xMin,
            XMaxInches = xMax,
        };

    /// <summary>
    /// Corners are listed in the order (y1,z1), (y1,z2), (y2,z2), (y2,z1); the first argument goes
    /// in the point's X slot.
    /// </summary>
    private static IReadOnlyList<CommonTrussPoint2> Rect(
        double y1,
        double y2,
        double z1,
        double z2) => new[]
    {
        new CommonTrussPoint2(y1, z1),
        new CommonTrussPoint2(y1, z2),
        new CommonTrussPoint2(y2, z2),
        new CommonTrussPoint2(y2, z1),
    };

    /// <summary>
    /// REGULAR bays are named by index and FRONT/BACK by location, so names stay unique for each
    /// side and bay.
    /// </summary>
    private static string PanelName(string side, string location, int index) =>
        location == "REGULAR" ? $"HEELPANEL {side} {index}" : $"HEELPANEL {side} {location}";

    private static string BlockName(string side, string location, int index) =>
        location == "REGULAR" ? $"HEELBLOCK {side} {index}" : $"HEELBLOCK {side} {location}";

    /// <summary>
    /// NaN and infinities are rejected along with zero and negative values.
    /// </summary>
    private static void ValidatePositive(double value, string label)
    {
        if (!double.IsFinite(value) || value <= 0.0)
            throw new CommonTrussCalculationException(
                label + " must be a finite value greater than zero.");
    }
}
