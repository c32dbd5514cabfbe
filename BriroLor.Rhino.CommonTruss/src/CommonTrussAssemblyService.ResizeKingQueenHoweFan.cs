/*
 * Resizes a truss placement rectangle, draws a quick stick-figure wireframe of the roof, and turns
 * a common-truss payload into Rhino build data according to its truss type. The build path runs
 * from the type dispatcher into one builder per type. Each builder makes the normal truss from a
 * frozen payload and cuts its soffit. When gable ends are on, it also derives a gable-end truss
 * from a cloned parameter set with advanced roof options off, then adds outlookers and a soffit
 * cut to it. A per-type packer then names the gable definition from the normal definition's heel
 * prefix and tags the result with a geometry-state string that the state lookup repeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Keeps FrontLeft fixed and rebuilds the other three corners so the front edge is the
    /// parameter span long and the side edges are the building length, both converted from inches
    /// into the given unit system.
    /// </summary>
    public static CommonTrussPlacementData ResizePlacement(CommonTrussPlacementData placement, CommonTrussParameters parameters, UnitSystem units)
    {
        var frontLeft = ToRhino(placement.FrontLeft);
        var frontDir = ToRhino(placement.FrontRight) - frontLeft;
        // Z is zeroed before unitizing so the span runs level from FrontLeft. If FrontRight lies
        // straight above or on FrontLeft, the vector has no length, Unitize returns false and the
        // world X axis is used instead.
        frontDir.Z = 0;
        if (!frontDir.Unitize()) frontDir = Vector3d.XAxis;
        var rearDir = ToRhino(placement.RearLeft) - frontLeft;
        rearDir.Z = 0;
        // The same degenerate case for the depth direction falls back to world Y, flipped to -Y
        // when OrientationSign is negative, so the rear stays on the placement's chosen side.
        if (!rearDir.Unitize()) rearDir = placement.OrientationSign < 0 ? -Vector3d.YAxis : Vector3d.YAxis;

        // Both lengths are stored in inches, and UnitScale gives the factor from inches to the
        // model units; for example, a 360 in span in a feet model becomes 360 × 1/12 = 30.
        var spanLength = parameters.SpanInches * RhinoMath.UnitScale(UnitSystem.Inches, units);
        var depthLength = parameters.BuildingLengthInches * RhinoMath.UnitScale(UnitSystem.Inches, units);

        // The directions have no Z, so all new corners share FrontLeft's height. rearDir is not
        // forced square to frontDir, so a skewed placement stays a parallelogram with the new side
        // lengths.
        var frontRight = frontLeft + frontDir * spanLength;
        var rearLeft = frontLeft + rearDir * depthLength;
        var rearRight = frontRight + rearDir * depthLength;
        // OrientationSign is carried over unchanged, since only the corner positions are resized.
        return new CommonTrussPlacementData
        {
            FrontLeft = ToCommon(frontLeft),
            FrontRight = ToCommon(frontRight),
            RearRight = ToCommon(rearRight),
            RearLeft = ToCommon(rearLeft),
            OrientationSign = placement.OrientationSign
        };
    }

    /// <summary>
    /// Builds one open polyline that traces the seat rectangle, the heel-raised eaves, both gable
    /// triangles and the ridge, using the placement corners directly in model units.
    /// </summary>
    public static PolylineCurve CreateWireframeCurve(CommonTrussAssemblyPayload payload, UnitSystem units)
    {
        var placement = payload.Placement;
        var front0 = ToRhino(placement.FrontLeft);
        var front1 = ToRhino(placement.FrontRight);
        var rear1 = ToRhino(placement.RearRight);
        var rear0 = ToRhino(placement.RearLeft);
        var unitScale = RhinoMath.UnitScale(UnitSystem.Inches, units);
        // Heel height only applies when RaisedHeel is "YES" in any letter case; any other value,
        // including null, leaves the eaves on the seat plane.
        var heel = string.Equals(payload.Parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase)
            ? payload.Parameters.HeelHeightInches * unitScale
            : 0.0;
        // Rise is half the front edge length times pitch over 12, so a 24 ft span at 6/12 gives 24
        // × 0.5 × 0.5 = 6 ft. The edge length is already in model units, so it needs no inch
        // scaling, but it is a 3D distance and uneven corner heights lengthen it.
        var rise = front0.DistanceTo(front1) * .5 * (payload.Parameters.PitchX12 / 12.0);
        var z = Vector3d.ZAxis;
        // Eave points sit straight above each seat corner by the heel height, so the wall-top
        // edges are vertical.
        var f0 = front0 + z * heel;
        var f1 = front1 + z * heel;
        var r0 = rear0 + z * heel;
        var r1 = rear1 + z * heel;
        // Ridge ends sit above the midpoints of the front and rear edges at heel plus rise, which
        // puts the peak over mid-span.
        var center = Mid(front0, front1) + z * (heel + rise);
        var rearCenter = Mid(rear0, rear1) + z * (heel + rise);

        // Compact stick-figure of the common truss family.  It is a
        // wireframe, not a sales drawing.
        var pts = new List<Point3d>
        {
            front0, front1, rear1, rear0, front0,                         // seat plate
            f0, center, f1, front1, rear1, r1, rearCenter, r0, rear0, front0,
            f0, r0, rearCenter, center, f1, r1
        };
        // The point order walks back over edges and returns to front0 so a single polyline can
        // draw the whole figure. Reordering the list changes which segments are drawn.
        return new PolylineCurve(pts);
    }

    /// <summary>
    /// Chooses the per-type builder by a case-insensitive match on TrussType and returns its build
    /// data unchanged.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildCommonStructuralRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // Fink is the only branch here that is not handed sharedParameters.
        if (string.Equals(payload.Parameters.TrussType, "Fink", StringComparison.OrdinalIgnoreCase))
            return BuildFinkRhinoGeometry(payload, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "King Post", StringComparison.OrdinalIgnoreCase))
            return BuildKingPostRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Queen Post", StringComparison.OrdinalIgnoreCase))
            return BuildQueenPostRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Howe", StringComparison.OrdinalIgnoreCase))
            return BuildHoweRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Fan", StringComparison.OrdinalIgnoreCase))
            return BuildFanRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Mod Queen", StringComparison.OrdinalIgnoreCase))
            return BuildModQueenRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Double Fink", StringComparison.OrdinalIgnoreCase))
            return BuildDoubleFinkRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Double Howe", StringComparison.OrdinalIgnoreCase))
            return BuildDoubleHoweRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Mod Fan", StringComparison.OrdinalIgnoreCase))
            return BuildModFanRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Triple Fink", StringComparison.OrdinalIgnoreCase))
            return BuildTripleFinkRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Triple Howe", StringComparison.OrdinalIgnoreCase))
            return BuildTripleHoweRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Quad Fink", StringComparison.OrdinalIgnoreCase))
            return BuildQuadFinkRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Quad Howe", StringComparison.OrdinalIgnoreCase))
            return BuildQuadHoweRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);
        if (string.Equals(payload.Parameters.TrussType, "Penta Howe", StringComparison.OrdinalIgnoreCase))
            return BuildPentaHoweRhinoGeometry(payload, sharedParameters, units, assemblyId, structuralOutlookerLayout, soffitOptions);

        // Any type with no branch above, including a null TrussType, ends here as a calculation
        // error rather than an empty result.
        throw new CommonTrussCalculationException(
            $"Common truss type '{payload.Parameters.TrussType}' is not supported by the structural geometry pipeline.");
    }

    /// <summary>
    /// Builds the King Post normal truss, its soffit-cut geometry and members, its metal plates,
    /// and an optional gable-end truss, then packs them.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildKingPostRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var normalPayload = CreateFrozenNormalBuildPayload(payload);
        // Gable-end trusses are built when the option is "YES" or "FRONT", ignoring case; every
        // other value skips the gable.
        var gableEnds = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        // The normal truss comes from the frozen payload, while the gable, soffit and outlooker
        // steps below read options from the original payload and parameters.
        var kingPost = KingPostRhinoGeometry.Build(normalPayload, units, assemblyId);
        var king = kingPost.King;

        // The gable-end truss is built from a copy of the shared parameters
        // with the advanced roof options switched off.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        // Soffit cut on the normal truss geometry and members.
        var normalCut = ApplySoffitCutToNormal(kingPost.Geometry, king.NormalMembers, payload.Parameters, soffitOptions, units);

        // When gable ends are off, gable starts as null and that null is still passed through the
        // outlooker and soffit steps.
        var gable = gableEnds ? king.CalculateSharedGable(gableParameters) : null;
        // Structural outlooker add-on: gable-end truss only.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, king.HeelPlan, structuralOutlookerLayout);
        // Soffit cut on the gable-end truss.
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Metal plates are calculated from the King Post model itself, not from the soffit-cut
        // members. The cloned gableParameters go in as the packer's sharedParameters, so the
        // gable's ply thickness is read from the clone.
        return BuildKingPostData(
            normalCut.Geometry,
            normalCut.Members,
            KingPostMetalPlateCalculator.Calculate(king),
            gable,
            kingPost.InstanceTransform,
            kingPost.DefinitionName,
            kingPost.AssemblyName,
            king.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Packs the normal truss and optional gable-end truss into one build result with its
    /// definition names and label text.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildKingPostData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Gable data, and with it the gable definition name check below, is only built when a
        // gable exists. An unknown heel type therefore throws only when there are gable ends.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                KingPostGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/King Post shared Common gable-end framing + metal connector plates");
        }

        // This mapping turns the heel type into the label word. STANDARD becomes lowercase
        // "standard", both slider sizes collapse to "SLIDER", and unknown values pass through as
        // they are.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType,
        };
        // The geometry-state string here must equal the King Post entry in
        // StructuralGeometryState, which maps the type name to the same text.
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE1_KING_POST",
            "Talbelix Common/King Post " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Derives the gable definition name by swapping the heel-specific prefix of the normal name.
    /// For a WEDGE heel and a normal name such as "KING_POST_TRUSS_WEDGE_24FT", the prefix of 22
    /// characters is dropped, leaving "24FT", and the result is
    /// "KING_POST_TRUSS_WEDGE_GABLE_END_24FT".
    /// </summary>
    private static string KingPostGableDefinitionName(string normalDefinitionName, string heelType)
    {
        // The switch matches heel types exactly and is case-sensitive, unlike the truss type
        // checks. Any other value throws before the name is examined.
        var normalPrefix = heelType switch
        {
            "STANDARD" => "KING_POST_TRUSS_",
            "WEDGE" => "KING_POST_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "KING_POST_TRUSS_SLIDER_",
            "VERTICAL" => "KING_POST_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported King Post heel type: {heelType}."),
        };
        // Trimming the trailing underscore before appending keeps a single separator, so
        // "KING_POST_TRUSS_" becomes "KING_POST_TRUSS_GABLE_END_".
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // The prefix check ties the name to its heel type. A STANDARD heel accepts any name
        // starting with "KING_POST_TRUSS_", so it also accepts a WEDGE-style name and keeps
        // "WEDGE_..." in the suffix.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
            throw new CommonTrussCalculationException("The King Post normal definition name does not match its heel type.");
        var suffix = normalDefinitionName[normalPrefix.Length..];
        return gablePrefix + suffix;
    }

    /// <summary>
    /// Maps a truss type name, ignoring case, to its geometry-state string. It gives the same
    /// strings the packers use, and it returns a fallback string instead of throwing for types the
    /// dispatcher rejects.
    /// </summary>
    private static string StructuralGeometryState(string trussType)
    {
        // Fink is checked on its own because its state string follows a different naming series
        // from the chained types below.
        if (string.Equals(trussType, "Fink", StringComparison.OrdinalIgnoreCase))
            return "DRAFT8_PHASE8E_FINK_ROOF_RETURN_GUTTERS";

        return string.Equals(trussType, "King Post", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE1_KING_POST"
            : string.Equals(trussType, "Queen Post", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE2_QUEEN_POST"
            : string.Equals(trussType, "Howe", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE3_HOWE"
            : string.Equals(trussType, "Fan", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE4_FAN"
            : string.Equals(trussType, "Mod Queen", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE5_MOD_QUEEN"
            : string.Equals(trussType, "Double Fink", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE6_DOUBLE_FINK"
            : string.Equals(trussType, "Double Howe", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE7_DOUBLE_HOWE"
            : string.Equals(trussType, "Mod Fan", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE8_MOD_FAN"
            : string.Equals(trussType, "Triple Fink", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE9_TRIPLE_FINK"
            : string.Equals(trussType, "Triple Howe", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE10_TRIPLE_HOWE"
            : string.Equals(trussType, "Quad Fink", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE11_QUAD_FINK"
            : string.Equals(trussType, "Quad Howe", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE12_QUAD_HOWE"
            : string.Equals(trussType, "Penta Howe", StringComparison.OrdinalIgnoreCase)
            ? "DRAFT10_PHASE13_PENTA_HOWE"
            : "COMMON_STRUCTURAL_TYPE_NOT_IMPLEMENTED";
    }

    /// <summary>
    /// This Queen Post builder follows the same order as King Post: frozen normal build, soffit
    /// cut, optional shared gable, outlookers, gable soffit cut, then packing.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQueenPostRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var normalPayload = CreateFrozenNormalBuildPayload(payload);
        // "YES" and "FRONT" both turn on the gable end, ignoring case.
        var gableEnds = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        var queenPost = QueenPostRhinoGeometry.Build(normalPayload, units, assemblyId);
        var queen = queenPost.Queen;

        // The gable uses a clone with advanced roof options set to "NO", so the original
        // sharedParameters object is not changed.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";
        // Soffit cut on the normal truss geometry and members.
        var normalCut = ApplySoffitCutToNormal(queenPost.Geometry, queen.NormalMembers, payload.Parameters, soffitOptions, units);

        // CalculateSharedGable receives the clone, while the outlooker step on the next line still
        // reads the original sharedParameters together with the model's heel plan.
        var gable = gableEnds ? queen.CalculateSharedGable(gableParameters) : null;
        gable = ApplyStructuralOutlookers(gable, sharedParameters, queen.HeelPlan, structuralOutlookerLayout);
        // Soffit cut on the gable-end truss.
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Plates come from the uncut Queen Post model, and the clone becomes the packer's
        // sharedParameters for ply thickness.
        return BuildQueenPostData(
            normalCut.Geometry,
            normalCut.Members,
            QueenPostMetalPlateCalculator.Calculate(queen),
            gable,
            queenPost.InstanceTransform,
            queenPost.DefinitionName,
            queenPost.AssemblyName,
            queen.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// This packer is shaped like the King Post packer, with Queen Post names, a Queen Post label
    /// and a Queen Post state string.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQueenPostData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Only a non-null gable gets geometry, plates and a renamed definition; otherwise
        // gableData stays null in the result.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                QueenPostGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Queen Post shared Common gable-end framing + metal connector plates");
        }

        // Both slider sizes share one label word, and an unrecognised heel type is used as given.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType,
        };
        // The state string must stay equal to the Queen Post entry in StructuralGeometryState.
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE2_QUEEN_POST",
            "Talbelix Common/Queen Post " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Swaps the Queen Post heel prefix for its gable-end form. With a VERTICAL heel,
    /// "QUEEN_POST_TRUSS_VERT_" is replaced by "QUEEN_POST_TRUSS_VERT_GABLE_END_" and the rest of
    /// the name is kept.
    /// </summary>
    private static string QueenPostGableDefinitionName(string normalDefinitionName, string heelType)
    {
        // Heel types match exactly and are case-sensitive; any other value throws.
        var normalPrefix = heelType switch
        {
            "STANDARD" => "QUEEN_POST_TRUSS_",
            "WEDGE" => "QUEEN_POST_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "QUEEN_POST_TRUSS_SLIDER_",
            "VERTICAL" => "QUEEN_POST_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Queen Post heel type: {heelType}."),
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // If the normal name does not start with the prefix for its heel, slicing it would give a
        // wrong suffix, so the mismatch throws instead.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
            throw new CommonTrussCalculationException("The Queen Post normal definition name does not match its heel type.");
        var suffix = normalDefinitionName[normalPrefix.Length..];
        return gablePrefix + suffix;
    }

    /// <summary>
    /// This Howe builder follows the same order as King Post: frozen normal build, soffit cut,
    /// optional shared gable, outlookers, gable soffit cut, then packing.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildHoweRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var normalPayload = CreateFrozenNormalBuildPayload(payload);
        // Gable ends are on for "YES" or "FRONT" in any case.
        var gableEnds = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        var howeBuild = HoweRhinoGeometry.Build(normalPayload, units, assemblyId);
        var howe = howeBuild.Howe;

        // The cloned parameters with advanced roof options off drive the gable truss and the
        // packer's ply thickness.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";
        // Soffit cut on the normal truss geometry and members.
        var normalCut = ApplySoffitCutToNormal(howeBuild.Geometry, howe.NormalMembers, payload.Parameters, soffitOptions, units);

        var gable = gableEnds ? howe.CalculateSharedGable(gableParameters) : null;
        // Outlookers are applied before the gable soffit cut, so the cut acts on the gable with
        // outlookers already added.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, howe.HeelPlan, structuralOutlookerLayout);
        // Soffit cut on the gable-end truss.
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Howe plates are calculated from the model before the soffit cut.
        return BuildHoweData(
            normalCut.Geometry,
            normalCut.Members,
            HoweMetalPlateCalculator.Calculate(howe),
            gable,
            howeBuild.InstanceTransform,
            howeBuild.DefinitionName,
            howeBuild.AssemblyName,
            howe.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// This packer is shaped like the King Post packer, with Howe names, a Howe label and a Howe
    /// state string.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildHoweData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Gable data is built only when a gable exists, which is also the only case in which the
        // heel prefix is validated.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                HoweGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Howe shared Common gable-end framing + metal connector plates");
        }

        // Maps the heel type to the label word, collapsing both slider sizes into one and passing
        // unknown values through.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType,
        };
        // Keep this state string in step with the Howe entry in StructuralGeometryState.
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE3_HOWE",
            "Talbelix Common/Howe " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// For a SLIDER_2X4 heel, "HOWE_TRUSS_SLIDER_" is replaced by "HOWE_TRUSS_SLIDER_GABLE_END_",
    /// so both slider sizes give the same gable prefix.
    /// </summary>
    private static string HoweGableDefinitionName(string normalDefinitionName, string heelType)
    {
        // The match is exact and case-sensitive; an unlisted heel type throws here.
        var normalPrefix = heelType switch
        {
            "STANDARD" => "HOWE_TRUSS_",
            "WEDGE" => "HOWE_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "HOWE_TRUSS_SLIDER_",
            "VERTICAL" => "HOWE_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Howe heel type: {heelType}."),
        };
        // Trimming the underscore before appending "_GABLE_END_" keeps a single separator between
        // the words.
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
            throw new CommonTrussCalculationException("The Howe normal definition name does not match its heel type.");
        var suffix = normalDefinitionName[normalPrefix.Length..];
        return gablePrefix + suffix;
    }

    /// <summary>
    /// This Fan builder follows the same order as King Post: frozen normal build, soffit cut,
    /// optional shared gable, outlookers, gable soffit cut, then packing.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildFanRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var normalPayload = CreateFrozenNormalBuildPayload(payload);
        // "YES" or "FRONT" in any case turns on the gable end; other values leave gable null.
        var gableEnds = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                     || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        var fanBuild = FanRhinoGeometry.Build(normalPayload, units, assemblyId);
        var fan = fanBuild.Fan;

        // The gable is calculated from a clone with advanced roof options off, leaving the
        // caller's parameters unchanged.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";
        // Soffit cut on the normal truss geometry and members.
        var normalCut = ApplySoffitCutToNormal(fanBuild.Geometry, fan.NormalMembers, payload.Parameters, soffitOptions, units);

        var gable = gableEnds ? fan.CalculateSharedGable(gableParameters) : null;
        // The outlooker step reads the original sharedParameters and the Fan heel plan, not the
        // clone.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, fan.HeelPlan, structuralOutlookerLayout);
        // Soffit cut on the gable-end truss.
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Fan plates are calculated from the model before the soffit cut, and the clone is handed
        // on for ply thickness.
        return BuildFanData(
            normalCut.Geometry,
            normalCut.Members,
            FanMetalPlateCalculator.Calculate(fan),
            gable,
            fanBuild.InstanceTransform,
            fanBuild.DefinitionName,
            fanBuild.AssemblyName,
            fan.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// This packer is shaped like the King Post packer, with Fan names, a Fan label and a Fan state
    /// string.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildFanData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Without a gable, the result carries null gable data and no gable name is derived.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                FanGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Fan shared Common gable-end framing + metal connector plates");
        }

        // Maps the heel type to the label word; an unrecognised heel type is kept as given in the
        // label.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType,
        };
        // The state string must match the Fan entry in StructuralGeometryState.
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE4_FAN",
            "Talbelix Common/Fan " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }
}
