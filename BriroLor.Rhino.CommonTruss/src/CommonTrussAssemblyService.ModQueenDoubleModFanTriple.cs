/*
 * Assembles Rhino build data for the Mod Queen, Double Fink, Double Howe, Mod Fan, Triple Fink and
 * Triple Howe truss families through one repeated pipeline. Each family builds the normal truss,
 * soffit-cuts it, optionally computes a shared gable-end truss, passes that gable through
 * structural outlookers and then its own soffit cut, and packs everything with metal plates into a
 * CommonTrussRhinoBuildData. The per-family gable name helpers derive the gable block name from
 * the normal definition name by swapping a heel-type prefix, and a Fan helper follows the same
 * scheme. Because gable names are only derived when a gable exists, a name that does not match its
 * heel type fails the build only when a gable was requested.
 */
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Maps a Fan normal definition name to its gable-end name by replacing the heel-type prefix.
    /// For heelType "VERTICAL" and name "FAN_TRUSS_VERT_24", the prefix is "FAN_TRUSS_VERT_", the
    /// gable prefix becomes "FAN_TRUSS_VERT_GABLE_END_", and the result is
    /// "FAN_TRUSS_VERT_GABLE_END_24".
    /// </summary>
    private static string FanGableDefinitionName(string normalDefinitionName, string heelType)
    {
        // Both slider widths share one prefix, so the gable name cannot tell them apart. An
        // unknown heel type throws before the name is examined at all.
        var normalPrefix = heelType switch
        {
            "STANDARD" => "FAN_TRUSS_",
            "WEDGE" => "FAN_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "FAN_TRUSS_SLIDER_",
            "VERTICAL" => "FAN_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Fan heel type: " + heelType + ".")
        };
        // TrimEnd removes the trailing underscore so that the marker joins without a doubled one.
        // For example, "FAN_TRUSS_WEDGE_" becomes "FAN_TRUSS_WEDGE_GABLE_END_".
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // The check is ordinal and case-sensitive, and the prefix chosen comes from the heel type,
        // not from the name. A lowercase name, or a name built for another heel type, throws here
        // instead of being sliced at the wrong length, except that a STANDARD heel accepts any
        // longer-prefixed name such as "FAN_TRUSS_WEDGE_24".
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Fan normal definition name does not match its heel type.");
        }

        // Only the text after the prefix is carried over. A name exactly equal to the prefix
        // yields a gable name that ends in "_GABLE_END_" with nothing after it.
        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Runs the Mod Queen pipeline. The five Build…RhinoGeometry methods below repeat it step for
    /// step, each with its own geometry builder, plate calculator and data packer, so a change to
    /// the order here usually has to be mirrored in each of them.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildModQueenRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // Only "YES" or "FRONT", in any letter case, request a gable. Any other value, including
        // null, leaves the gable null, which also skips gable naming later.
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        // The normal build takes the payload returned by CreateFrozenNormalBuildPayload, not the
        // raw payload. The member list, heel plan, heel type and plates used below all come from
        // this one build result.
        var build = ModQueenRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.ModQueen;
        // The gable is computed from a cloned parameter set with AdvancedRoofOptions set to "NO".
        // The outlooker step below is handed sharedParameters, not this clone, while the clone is
        // what the data packer later reads PlyThicknessInches from.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        // The soffit cut replaces both the normal geometry list and the member list. The metal
        // plates further down are still calculated from the uncut geometry object.
        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        // Both gable steps run unconditionally, so they receive null when no gable was requested.
        // The soffit cut takes the outlooker result, which means it sees the gable only after
        // outlookers have been applied.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // The heel type passed on comes from the built geometry, not from the payload. It drives
        // both the description wording and the gable name prefix.
        return BuildModQueenData(
            normalCut.Geometry,
            normalCut.Members,
            ModQueenMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Packs the cut normal output and the optional gable into one build record. The normal
    /// definition name passes through unchanged, while the gable gets its own geometry, built at
    /// the clone's ply thickness, its own gable plate calculation and a derived name.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildModQueenData(
        IReadOnlyList<global::Rhino.Geometry.GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        global::Rhino.Geometry.Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        global::Rhino.UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Gable name derivation sits inside this branch, so its mismatch and unsupported-heel
        // exceptions can only fire when a gable exists.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                ModQueenGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Mod Queen shared Common gable-end framing + metal connector plates");
        }

        // Unlike the name helper, this mapping never throws. STANDARD becomes lowercase
        // "standard", both slider widths read "SLIDER", and an unknown heel type is used as given.
        // For example, "SLIDER_2X6" produces a description containing "Mod Queen SLIDER array
        // framing".
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType
        };
        // The fixed identifier string differs per family and is passed through exactly as written.
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE5_MOD_QUEEN",
            "Talbelix Common/Mod Queen " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Applies the same prefix-swap rule as the Fan helper, with MODQUEEN prefixes. For example,
    /// heelType "STANDARD" and name "MODQUEEN_TRUSS_24" give "MODQUEEN_TRUSS_GABLE_END_24".
    /// </summary>
    private static string ModQueenGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "MODQUEEN_TRUSS_",
            "WEDGE" => "MODQUEEN_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "MODQUEEN_TRUSS_SLIDER_",
            "VERTICAL" => "MODQUEEN_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Mod Queen heel type: " + heelType + ".")
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // With a STANDARD heel, "MODQUEEN_TRUSS_WEDGE_24" passes this check and becomes
        // "MODQUEEN_TRUSS_GABLE_END_WEDGE_24", because only the shorter prefix is compared.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Mod Queen normal definition name does not match its heel type.");
        }

        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Double Fink copy of the Mod Queen pipeline. Only the geometry builder, the DoubleFink member
    /// of the build result, the plate calculator and the data packer differ.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildDoubleFinkRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // Gable request test, matching the Mod Queen one: case-insensitive "YES" or "FRONT", with
        // anything else meaning no gable.
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        var build = DoubleFinkRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.DoubleFink;
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        // Soffit cut runs on the normal truss whether or not a gable is requested. Its options
        // come from soffitOptions together with payload.Parameters.
        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        // Order matters as in Mod Queen: outlookers first, then the gable soffit cut on their
        // output.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Plates are computed from the uncut Double Fink geometry, while the geometry and members
        // passed alongside are the soffit-cut ones.
        return BuildDoubleFinkData(
            normalCut.Geometry,
            normalCut.Members,
            DoubleFinkMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Same packing as the Mod Queen version. The gable name comes from
    /// DoubleFinkGableDefinitionName, and the description and identifier name Double Fink.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildDoubleFinkData(
        IReadOnlyList<global::Rhino.Geometry.GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        global::Rhino.Geometry.Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        global::Rhino.UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                DoubleFinkGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Double Fink shared Common gable-end framing + metal connector plates");
        }

        // "VERTICAL" stays "VERTICAL" in this description, whereas the definition name prefix
        // shortens it to "VERT".
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType
        };
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE6_DOUBLE_FINK",
            "Talbelix Common/Double Fink " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// For heelType "SLIDER_2X4" and name "DOUBLEFINK_TRUSS_SLIDER_24", the result is
    /// "DOUBLEFINK_TRUSS_SLIDER_GABLE_END_24". "SLIDER_2X6" gives the same result.
    /// </summary>
    private static string DoubleFinkGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "DOUBLEFINK_TRUSS_",
            "WEDGE" => "DOUBLEFINK_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "DOUBLEFINK_TRUSS_SLIDER_",
            "VERTICAL" => "DOUBLEFINK_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Double Fink heel type: " + heelType + ".")
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // A name from another family, such as one starting with "DOUBLEHOWE_", fails this ordinal
        // check and throws.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Double Fink normal definition name does not match its heel type.");
        }

        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Double Howe copy of the shared pipeline, reading the DoubleHowe member of the build result
    /// and packing through BuildDoubleHoweData.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildDoubleHoweRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        // As in every family here, assemblyId and units go straight to the geometry builder. The
        // instance transform, definition name and assembly name are taken from its result.
        var build = DoubleHoweRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.DoubleHowe;
        // The clone gets AdvancedRoofOptions "NO" before CalculateSharedGable, so the gable is
        // computed with that setting regardless of the shared value.
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        // Receives the Double Howe heel plan and the original shared parameters, not the gable
        // clone.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // The clone, not sharedParameters, is passed as the last argument, so the gable geometry
        // uses the clone's ply thickness.
        return BuildDoubleHoweData(
            normalCut.Geometry,
            normalCut.Members,
            DoubleHoweMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Same packing as the other families, naming the gable through DoubleHoweGableDefinitionName.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildDoubleHoweData(
        IReadOnlyList<global::Rhino.Geometry.GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        global::Rhino.Geometry.Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        global::Rhino.UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // With no gable, gableData stays null, and the record is built from the normal truss
        // alone.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                DoubleHoweGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Double Howe shared Common gable-end framing + metal connector plates");
        }

        // An unsupported heel type only reaches this point when no gable was built; otherwise the
        // name helper would already have thrown.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType
        };
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE7_DOUBLE_HOWE",
            "Talbelix Common/Double Howe " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// For heelType "WEDGE" and name "DOUBLEHOWE_TRUSS_WEDGE_24", the gable prefix is
    /// "DOUBLEHOWE_TRUSS_WEDGE_GABLE_END_", giving "DOUBLEHOWE_TRUSS_WEDGE_GABLE_END_24".
    /// </summary>
    private static string DoubleHoweGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "DOUBLEHOWE_TRUSS_",
            "WEDGE" => "DOUBLEHOWE_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "DOUBLEHOWE_TRUSS_SLIDER_",
            "VERTICAL" => "DOUBLEHOWE_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Double Howe heel type: " + heelType + ".")
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Double Howe normal definition name does not match its heel type.");
        }

        // The range slice starts right after the matched prefix, so any suffix, including further
        // underscores, is kept verbatim.
        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Mod Fan copy of the shared pipeline, using ModFanRhinoGeometry, ModFanMetalPlateCalculator
    /// and BuildModFanData.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildModFanRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        // The Mod Fan result exposes its truss geometry through build.ModFan. That object supplies
        // the members, heel plan, heel type and shared gable calculation.
        var build = ModFanRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.ModFan;
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        // CalculateSharedGable is only invoked when a gable was requested, so its cost and any
        // failure are skipped otherwise.
        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // The gable passed here has already had outlookers and its soffit cut applied, or is null.
        return BuildModFanData(
            normalCut.Geometry,
            normalCut.Members,
            ModFanMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Same packing as the other families, naming the gable through ModFanGableDefinitionName.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildModFanData(
        IReadOnlyList<global::Rhino.Geometry.GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        global::Rhino.Geometry.Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        global::Rhino.UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // Gable plates are computed from the finished gable geometry object, not from the member
        // list alone.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                ModFanGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Mod Fan shared Common gable-end framing + metal connector plates");
        }

        // STANDARD is the only heel type lowercased in the description. The others keep their
        // upper-case spelling.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType
        };
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE8_MOD_FAN",
            "Talbelix Common/Mod Fan " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// For heelType "STANDARD" and name "MODFAN_TRUSS_24", the result is
    /// "MODFAN_TRUSS_GABLE_END_24". A mismatched heel, such as "WEDGE" with that name, throws.
    /// </summary>
    private static string ModFanGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "MODFAN_TRUSS_",
            "WEDGE" => "MODFAN_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "MODFAN_TRUSS_SLIDER_",
            "VERTICAL" => "MODFAN_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Mod Fan heel type: " + heelType + ".")
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Mod Fan normal definition name does not match its heel type.");
        }

        // The gable name keeps the family and heel segments of the normal name, then inserts
        // "_GABLE_END_" before the remaining suffix.
        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Triple Fink copy of the shared pipeline, using TripleFinkRhinoGeometry,
    /// TripleFinkMetalPlateCalculator and BuildTripleFinkData.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildTripleFinkRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // A value such as "BOTH" or "NO" does not request a gable here; only "YES" or "FRONT"
        // does.
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        var build = TripleFinkRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.TripleFink;
        var gableParameters = sharedParameters.Clone();
        gableParameters.AdvancedRoofOptions = "NO";

        // The soffit-cut result supplies both lists handed to the packer, keeping geometry and
        // members consistent with each other.
        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        // The outlooker layout is applied before the gable soffit cut, as in the other families.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Plates come from the uncut Triple Fink geometry.
        return BuildTripleFinkData(
            normalCut.Geometry,
            normalCut.Members,
            TripleFinkMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }

    /// <summary>
    /// Same packing as the other families, naming the gable through TripleFinkGableDefinitionName.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildTripleFinkData(
        IReadOnlyList<global::Rhino.Geometry.GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry? gable,
        global::Rhino.Geometry.Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        global::Rhino.UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData? gableData = null;
        // The gable geometry is rebuilt from gable.Members at the clone's ply thickness in the
        // document units.
        if (gable is not null)
        {
            gableData = new CommonTrussGableBuildData(
                CommonTrussGableRhinoGeometry.Build(gable.Members, sharedParameters.PlyThicknessInches, units),
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                TripleFinkGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Triple Fink shared Common gable-end framing + metal connector plates");
        }

        // Both "SLIDER_2X4" and "SLIDER_2X6" read "SLIDER" in the description, so the width
        // appears only through the definition name, if at all.
        var heelTypeName = heelType switch
        {
            "STANDARD" => "standard",
            "WEDGE" => "WEDGE",
            "SLIDER_2X4" or "SLIDER_2X6" => "SLIDER",
            "VERTICAL" => "VERTICAL",
            _ => heelType
        };
        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT10_PHASE9_TRIPLE_FINK",
            "Talbelix Common/Triple Fink " + heelTypeName + " array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// For heelType "VERTICAL" and name "TRIPLEFINK_TRUSS_VERT_24", the result is
    /// "TRIPLEFINK_TRUSS_VERT_GABLE_END_24".
    /// </summary>
    private static string TripleFinkGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "TRIPLEFINK_TRUSS_",
            "WEDGE" => "TRIPLEFINK_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "TRIPLEFINK_TRUSS_SLIDER_",
            "VERTICAL" => "TRIPLEFINK_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException("Unsupported Triple Fink heel type: " + heelType + ".")
        };
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // The comparison is ordinal, so a lowercase "triplefink_truss_24" throws even with a
        // STANDARD heel.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException("The Triple Fink normal definition name does not match its heel type.");
        }

        return gablePrefix + normalDefinitionName[normalPrefix.Length..];
    }

    /// <summary>
    /// Triple Howe copy of the shared pipeline, reading the TripleHowe member of the build result
    /// and packing through BuildTripleHoweData.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildTripleHoweRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        global::Rhino.UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // Gable request test, matching the other families.
        var gableRequested = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
            || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);
        var build = TripleHoweRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = build.TripleHowe;
        var gableParameters = sharedParameters.Clone();
        // The clone with AdvancedRoofOptions "NO" feeds both the shared gable calculation and the
        // packer's ply thickness.
        gableParameters.AdvancedRoofOptions = "NO";

        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = gableRequested
            ? geometry.CalculateSharedGable(gableParameters)
            : null;
        // Null passes through both gable steps when no gable was requested, and the soffit cut
        // sees the gable only after outlookers have been applied.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Plates come from the uncut Triple Howe geometry, and the heel type comes from that
        // geometry rather than from the payload.
        return BuildTripleHoweData(
            normalCut.Geometry,
            normalCut.Members,
            TripleHoweMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            gableParameters);
    }
}
