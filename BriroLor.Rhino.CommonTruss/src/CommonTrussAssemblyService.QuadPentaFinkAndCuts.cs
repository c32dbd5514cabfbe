/*
 * Builds Rhino build data for one normal truss of several Common truss variants (Quad Fink, Quad
 * Howe, Penta Howe, Fink), with an optional shared gable end. Each variant first copies the
 * payload with gable-end and advanced roof options forced to "NO", and a variant builder makes one
 * normal truss from that copy. Soffit cuts are then applied to the normal members, and the
 * geometry is rebuilt only when the cut changed them. When gable ends are selected, a gable is
 * calculated from cloned parameters with advanced roof options cleared. Structural outlookers and
 * then the soffit cut are applied to that gable. A Build*Data method packages the normal, plates,
 * gable data, definition names and a description, and derives the gable definition name from the
 * normal one by swapping a heel-specific prefix.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using BriroLor.Core.CommonTruss;
using BriroLor.Licensing;
using Rhino;
using Rhino.Geometry;
using Rhino.UI;

namespace BriroLor.Rhino.CommonTruss;

internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Packages an already built normal truss and an optional gable into one build data object. The
    /// heel type affects only the description text and the gable definition name. An unrecognised
    /// heel type passes through unchanged when there is no gable, but throws from
    /// TripleHoweGableDefinitionName when a gable is present, because only that path validates it.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildTripleHoweData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        // Stays null when no gable was calculated, so the result carries no gable-end assembly.
        CommonTrussGableBuildData gableData = null;
        if (gable is not null)
        {
            // Gable solids are built from the gable members at the ply thickness in
            // sharedParameters, which the caller passes in with advanced roof options cleared.
            var gableGeometry = CommonTrussGableRhinoGeometry.Build(
                gable.Members,
                sharedParameters.PlyThicknessInches,
                units);
            gableData = new CommonTrussGableBuildData(
                gableGeometry,
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                TripleHoweGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Triple Howe shared Common gable-end framing + metal connector plates");
        }

        // Only shapes the description text. For example, "SLIDER_2X6" becomes "SLIDER", so the
        // text reads "...Triple Howe SLIDER array framing...". "STANDARD" is lowercased to
        // "standard", and any other value is inserted verbatim.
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
            "DRAFT10_PHASE10_TRIPLE_HOWE",
            $"Talbelix Common/Triple Howe {heelTypeName} array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Derives the gable definition name by replacing the heel-specific normal prefix with a gable
    /// prefix and keeping the rest of the name. For example, WEDGE with
    /// "TRIPLEHOWE_TRUSS_WEDGE_ABC" yields "TRIPLEHOWE_TRUSS_WEDGE_GABLE_END_ABC". Both slider
    /// sizes share one prefix.
    /// </summary>
    private static string TripleHoweGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "TRIPLEHOWE_TRUSS_",
            "WEDGE" => "TRIPLEHOWE_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "TRIPLEHOWE_TRUSS_SLIDER_",
            "VERTICAL" => "TRIPLEHOWE_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Triple Howe heel type: {heelType}.")
        };

        // TrimEnd drops the prefix's trailing underscore so that appending "_GABLE_END_" does not
        // produce a double underscore: "TRIPLEHOWE_TRUSS_" becomes "TRIPLEHOWE_TRUSS_GABLE_END_".
        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        // The check is ordinal and case-sensitive. Without it, the range slice below would cut off
        // characters that are not the prefix, or throw when the name is shorter than the prefix.
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The Triple Howe normal definition name does not match its heel type.");
        }

        // Everything after the normal prefix is carried over verbatim as the gable name's suffix.
        return string.Concat(
            gablePrefix,
            normalDefinitionName[normalPrefix.Length..]);
    }
    /// <summary>
    /// Builds one Quad Fink normal and, when requested, its shared gable. The steps run in this
    /// order: frozen normal build, soffit cut on the normal, gable calculation, structural
    /// outlookers, soffit cut on the gable, and packaging. The heel plan and heel type come from
    /// the built geometry rather than from a separate resolver.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQuadFinkRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        // A gable is built only for "YES" or "FRONT", compared case-insensitively. Any other
        // value, including null, which the static string.Equals treats as unequal, skips the
        // gable.
        var includeGable = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        // Build one normal only.
        var build = QuadFinkRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        // The builder receives the frozen copy, so it never sees the gable-end or advanced roof
        // settings. The gable is calculated separately below from the returned geometry object.
        var geometry = build.QuadFink;

        // Shared gable is also frozen. It is built from the same resolved parameters next to the normal.
        var sharedGableParameters = sharedParameters.Clone();
        // The override is set on the clone, not on sharedParameters itself. The gable calculation
        // uses this copy, while the structural outlookers below still receive sharedParameters.
        sharedGableParameters.AdvancedRoofOptions = "NO";

        // The soffit cut works on the builder's normal members. It returns either the frozen pair
        // or rebuilt geometry for the cut members.
        var normalCut = ApplySoffitCutToNormal(
            build.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        // CalculateSharedGable runs only when a gable was requested. Otherwise null flows through
        // the next two steps, which both return null for null input.
        var gable = includeGable
            ? geometry.CalculateSharedGable(sharedGableParameters)
            : null;
        // Outlookers are applied before the soffit cut, so the cut sees the members the outlookers
        // added or changed. The heel plan comes from the built Quad Fink geometry.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        // Metal plates are calculated from the builder's geometry object, not from the soffit-cut
        // members. The cleared-option parameter copy is forwarded for the gable's ply thickness.
        return BuildQuadFinkData(
            normalCut.Geometry,
            normalCut.Members,
            QuadFinkMetalPlateCalculator.Calculate(geometry),
            gable,
            build.InstanceTransform,
            build.DefinitionName,
            build.AssemblyName,
            geometry.HeelType,
            units,
            sharedGableParameters);
    }

    /// <summary>
    /// Packages Quad Fink results the same way BuildTripleHoweData does for Triple Howe. Only the
    /// gable naming helper, the description text and the tag string differ.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQuadFinkData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData gableData = null;
        if (gable is not null)
        {
            var gableGeometry = CommonTrussGableRhinoGeometry.Build(
                gable.Members,
                sharedParameters.PlyThicknessInches,
                units);
            gableData = new CommonTrussGableBuildData(
                gableGeometry,
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                QuadFinkGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Quad Fink shared Common gable-end framing + metal connector plates");
        }

        // For example, heel type "VERTICAL" gives "Talbelix Common/Quad Fink VERTICAL array
        // framing...". Unknown heel types appear verbatim in the text.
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
            "DRAFT10_PHASE11_QUAD_FINK",
            $"Talbelix Common/Quad Fink {heelTypeName} array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Same prefix swap as the Triple Howe helper, using QUADFINK prefixes. For example, VERTICAL
    /// with "QUADFINK_TRUSS_VERT_X" yields "QUADFINK_TRUSS_VERT_GABLE_END_X", and an unlisted heel
    /// type throws before the name is inspected.
    /// </summary>
    private static string QuadFinkGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "QUADFINK_TRUSS_",
            "WEDGE" => "QUADFINK_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "QUADFINK_TRUSS_SLIDER_",
            "VERTICAL" => "QUADFINK_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Quad Fink heel type: {heelType}.")
        };

        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The Quad Fink normal definition name does not match its heel type.");
        }

        return string.Concat(
            gablePrefix,
            normalDefinitionName[normalPrefix.Length..]);
    }
    /// <summary>
    /// Quad Howe counterpart of BuildQuadFinkRhinoGeometry, with the same step order. It uses
    /// QuadHoweRhinoGeometry for the normal and QuadHoweMetalPlateCalculator for the plates.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQuadHoweRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var includeGable = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        // Build one normal only.
        var qhBuild = QuadHoweRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        // The built Quad Howe geometry supplies the normal members, the heel plan, the heel type
        // and the shared gable calculation used below.
        var geometry = qhBuild.QuadHowe;

        // Shared gable is also frozen. It is built from the same resolved parameters next to the normal.
        var sharedGableParameters = sharedParameters.Clone();
        // Only the gable's parameter copy has advanced roof options cleared. The outlooker step
        // below still receives sharedParameters as passed in.
        sharedGableParameters.AdvancedRoofOptions = "NO";

        var normalCut = ApplySoffitCutToNormal(
            qhBuild.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        var gable = includeGable
            ? geometry.CalculateSharedGable(sharedGableParameters)
            : null;
        // With a null gable or an inactive layout, ApplyStructuralOutlookers returns its input
        // unchanged.
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        return BuildQuadHoweData(
            normalCut.Geometry,
            normalCut.Members,
            QuadHoweMetalPlateCalculator.Calculate(geometry),
            gable,
            qhBuild.InstanceTransform,
            qhBuild.DefinitionName,
            qhBuild.AssemblyName,
            geometry.HeelType,
            units,
            sharedGableParameters);
    }

    /// <summary>
    /// Packages Quad Howe results. A gable is present only if the caller calculated one, and its
    /// name comes from QuadHoweGableDefinitionName.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildQuadHoweData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData gableData = null;
        if (gable is not null)
        {
            var gableGeometry = CommonTrussGableRhinoGeometry.Build(
                gable.Members,
                sharedParameters.PlyThicknessInches,
                units);
            gableData = new CommonTrussGableBuildData(
                gableGeometry,
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                QuadHoweGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Quad Howe shared Common gable-end framing + metal connector plates");
        }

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
            "DRAFT10_PHASE12_QUAD_HOWE",
            $"Talbelix Common/Quad Howe {heelTypeName} array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Prefix swap using QUADHOWE prefixes. For example, STANDARD with "QUADHOWE_TRUSS_ABC" yields
    /// "QUADHOWE_TRUSS_GABLE_END_ABC". A name that lacks the expected prefix throws.
    /// </summary>
    private static string QuadHoweGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "QUADHOWE_TRUSS_",
            "WEDGE" => "QUADHOWE_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "QUADHOWE_TRUSS_SLIDER_",
            "VERTICAL" => "QUADHOWE_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Quad Howe heel type: {heelType}.")
        };

        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The Quad Howe normal definition name does not match its heel type.");
        }

        return string.Concat(
            gablePrefix,
            normalDefinitionName[normalPrefix.Length..]);
    }
    /// <summary>
    /// Penta Howe counterpart of the Quad variants, with the same frozen-normal, soffit-cut, gable,
    /// outlooker and cut order. It uses the Penta Howe builder and plate calculator.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildPentaHoweRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        CommonTrussParameters sharedParameters,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var includeGable = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        // Build one normal only.
        var phBuild = PentaHoweRhinoGeometry.Build(CreateFrozenNormalBuildPayload(payload), units, assemblyId);
        var geometry = phBuild.PentaHowe;

        // Shared gable is also frozen. It is built from the same resolved parameters next to the normal.
        var sharedGableParameters = sharedParameters.Clone();
        sharedGableParameters.AdvancedRoofOptions = "NO";

        var normalCut = ApplySoffitCutToNormal(
            phBuild.Geometry,
            geometry.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);

        // The gable is calculated by the Penta Howe geometry object from the cleared-option
        // parameter copy, and only when gable ends were requested.
        var gable = includeGable
            ? geometry.CalculateSharedGable(sharedGableParameters)
            : null;
        gable = ApplyStructuralOutlookers(gable, sharedParameters, geometry.HeelPlan, structuralOutlookerLayout);
        gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

        return BuildPentaHoweData(
            normalCut.Geometry,
            normalCut.Members,
            PentaHoweMetalPlateCalculator.Calculate(geometry),
            gable,
            phBuild.InstanceTransform,
            phBuild.DefinitionName,
            phBuild.AssemblyName,
            geometry.HeelType,
            units,
            sharedGableParameters);
    }

    /// <summary>
    /// Packages Penta Howe results. The gable definition name is validated against the heel type
    /// only when a gable exists.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildPentaHoweData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string heelType,
        UnitSystem units,
        CommonTrussParameters sharedParameters)
    {
        CommonTrussGableBuildData gableData = null;
        if (gable is not null)
        {
            var gableGeometry = CommonTrussGableRhinoGeometry.Build(
                gable.Members,
                sharedParameters.PlyThicknessInches,
                units);
            gableData = new CommonTrussGableBuildData(
                gableGeometry,
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                PentaHoweGableDefinitionName(normalDefinitionName, heelType),
                "Talbelix Common/Penta Howe shared Common gable-end framing + metal connector plates");
        }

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
            "DRAFT10_PHASE13_PENTA_HOWE",
            $"Talbelix Common/Penta Howe {heelTypeName} array framing + metal connector plates + shared hurricane ties");
    }

    /// <summary>
    /// Prefix swap using PENTAHOWE prefixes. For example, SLIDER_2X4 with
    /// "PENTAHOWE_TRUSS_SLIDER_ABC" yields "PENTAHOWE_TRUSS_SLIDER_GABLE_END_ABC".
    /// </summary>
    private static string PentaHoweGableDefinitionName(string normalDefinitionName, string heelType)
    {
        var normalPrefix = heelType switch
        {
            "STANDARD" => "PENTAHOWE_TRUSS_",
            "WEDGE" => "PENTAHOWE_TRUSS_WEDGE_",
            "SLIDER_2X4" or "SLIDER_2X6" => "PENTAHOWE_TRUSS_SLIDER_",
            "VERTICAL" => "PENTAHOWE_TRUSS_VERT_",
            _ => throw new CommonTrussCalculationException($"Unsupported Penta Howe heel type: {heelType}.")
        };

        var gablePrefix = normalPrefix.TrimEnd('_') + "_GABLE_END_";
        if (!normalDefinitionName.StartsWith(normalPrefix, StringComparison.Ordinal))
        {
            throw new CommonTrussCalculationException(
                "The Penta Howe normal definition name does not match its heel type.");
        }

        return string.Concat(
            gablePrefix,
            normalDefinitionName[normalPrefix.Length..]);
    }
/// <summary>
/// Builds a Fink normal and optional gable. Unlike the Quad and Penta variants, it takes no shared
/// parameters: the gable copy is cloned from payload.Parameters, and the heel comes from
/// CommonTrussHeelResolver. Each raised-heel type has its own builder, and all paths go through
/// BuildData with a fixed description.
/// </summary>
private static CommonTrussRhinoBuildData BuildFinkRhinoGeometry(
        CommonTrussAssemblyPayload payload,
        UnitSystem units,
        Guid assemblyId,
        CommonTrussStructuralOutlookerLayout structuralOutlookerLayout,
        CommonTrussSoffitOptions soffitOptions)
    {
        var includeGable = string.Equals(payload.Parameters.GableEndTrusses, "YES", StringComparison.OrdinalIgnoreCase)
                           || string.Equals(payload.Parameters.GableEndTrusses, "FRONT", StringComparison.OrdinalIgnoreCase);

        // A selected Common gable end is delegated to CommonTrussGableCalculator.
        var normalPayload = CreateFrozenNormalBuildPayload(payload);
        // The gable parameter copy comes from the payload's own parameters, not from the frozen
        // copy, so the gable still sees the original settings apart from advanced roof options.
        var sharedGableParameters = payload.Parameters.Clone();
        sharedGableParameters.AdvancedRoofOptions = "NO";

        // Only "YES", compared case-insensitively, takes the raised-heel branches. Every other
        // value, including null, falls through to the standard Fink build below.
        if (string.Equals(payload.Parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase))
        {
            var heel = CommonTrussHeelResolver.Resolve(payload.Parameters);
            // The heel is resolved from the unfrozen parameters. A heel type not listed in the
            // cases throws before any geometry is built.
            switch (heel.HeelType)
            {
                case "WEDGE":
                {
                    // The frozen payload goes to the wedge builder, and its Fink result feeds the
                    // soffit cut, the gable calculator and the plate calculator.
                    var wedge = WedgeFinkRhinoGeometry.Build(normalPayload, units, assemblyId);
                    var normalCut = ApplySoffitCutToNormal(
                        wedge.Geometry,
                        wedge.Fink.NormalMembers,
                        payload.Parameters,
                        soffitOptions,
                        units);
                    var gable = includeGable
                        ? CommonTrussGableCalculator.Calculate(wedge.Fink, sharedGableParameters)
                        : null;
// The resolved heel, not a plan taken from built geometry, drives the outlooker placement on the
// gable.
gable = ApplyStructuralOutlookers(gable, payload.Parameters, heel, structuralOutlookerLayout);
gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

                    // BuildData receives the finished description text directly instead of a heel
                    // type. Plates are calculated from the uncut Fink geometry.
                    return BuildData(
                        normalCut.Geometry,
                        normalCut.Members,
                        FinkMetalPlateCalculator.Calculate(wedge.Fink),
                        gable,
                        wedge.InstanceTransform,
                        wedge.DefinitionName,
                        wedge.AssemblyName,
                        "Talbelix Common/Fink WEDGE array framing + metal connector plates + hurricane ties",
                        units,
                        sharedGableParameters);
                }
                // Both slider sizes use the same builder. Any size difference has to come from the
                // parameters carried in normalPayload.
                case "SLIDER_2X4":
                case "SLIDER_2X6":
                {
                    var slider = SliderFinkRhinoGeometry.Build(normalPayload, units, assemblyId);
                    var normalCut = ApplySoffitCutToNormal(
                        slider.Geometry,
                        slider.Fink.NormalMembers,
                        payload.Parameters,
                        soffitOptions,
                        units);
                    var gable = includeGable
                        ? CommonTrussGableCalculator.Calculate(slider.Fink, sharedGableParameters)
                        : null;
// Same outlooker and soffit-cut order as the wedge branch, with the same resolved heel.
gable = ApplyStructuralOutlookers(gable, payload.Parameters, heel, structuralOutlookerLayout);
gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

                    return BuildData(
                        normalCut.Geometry,
                        normalCut.Members,
                        FinkMetalPlateCalculator.Calculate(slider.Fink),
                        gable,
                        slider.InstanceTransform,
                        slider.DefinitionName,
                        slider.AssemblyName,
                        "Talbelix Common/Fink SLIDER array framing + metal connector plates + hurricane ties",
                        units,
                        sharedGableParameters);
                }
                case "VERTICAL":
                {
                    // Vertical heels use their own builder. The rest of the branch matches the
                    // wedge and slider branches.
                    var vertical = VerticalFinkRhinoGeometry.Build(normalPayload, units, assemblyId);
                    var normalCut = ApplySoffitCutToNormal(
                        vertical.Geometry,
                        vertical.Fink.NormalMembers,
                        payload.Parameters,
                        soffitOptions,
                        units);
                    var gable = includeGable
                        ? CommonTrussGableCalculator.Calculate(vertical.Fink, sharedGableParameters)
                        : null;
gable = ApplyStructuralOutlookers(gable, payload.Parameters, heel, structuralOutlookerLayout);
gable = ApplySoffitCutToGable(gable, payload.Parameters, soffitOptions);

                    return BuildData(
                        normalCut.Geometry,
                        normalCut.Members,
                        FinkMetalPlateCalculator.Calculate(vertical.Fink),
                        gable,
                        vertical.InstanceTransform,
                        vertical.DefinitionName,
                        vertical.AssemblyName,
                        "Talbelix Common/Fink VERTICAL array framing + metal connector plates + hurricane ties",
                        units,
                        sharedGableParameters);
                }
                // Reached for any resolved heel type other than WEDGE, SLIDER_2X4, SLIDER_2X6 or
                // VERTICAL.
                default:
                    throw new CommonTrussCalculationException($"Unsupported Fink heel configuration: {heel.HeelType}.");
            }
        }

        // Reached only when RaisedHeel is not "YES". No heel is resolved for the normal build
        // here.
        var standard = StandardFinkRhinoGeometry.Build(normalPayload, units, assemblyId);
        var standardNormalCut = ApplySoffitCutToNormal(
            standard.Geometry,
            standard.Fink.NormalMembers,
            payload.Parameters,
            soffitOptions,
            units);
        var standardGable = includeGable
            ? CommonTrussGableCalculator.Calculate(standard.Fink, sharedGableParameters)
            : null;
        // Works like ApplyStructuralOutlookers, but resolves the heel only when both a gable and
        // an active layout make it necessary.
        if (standardGable is not null && structuralOutlookerLayout.Active)
        {
            var standardHeel = CommonTrussHeelResolver.Resolve(payload.Parameters);
            standardGable = CommonTrussStructuralOutlookerGableModifier.Apply(
                standardGable,
                payload.Parameters,
                standardHeel,
                structuralOutlookerLayout);
        }
        // The soffit cut on the gable runs after the outlookers, as in the other branches.
        standardGable = ApplySoffitCutToGable(standardGable, payload.Parameters, soffitOptions);

        return BuildData(
            standardNormalCut.Geometry,
            standardNormalCut.Members,
            FinkMetalPlateCalculator.Calculate(standard.Fink),
            standardGable,
            standard.InstanceTransform,
            standard.DefinitionName,
            standard.AssemblyName,
            "Talbelix Common/Fink standard array framing + metal connector plates + hurricane ties",
            units,
            sharedGableParameters);
    }
    /// <summary>
    /// Applies the soffit cut to normal members and returns matching geometry and members. If the
    /// modifier hands back the same list instance, the frozen geometry is reused. Otherwise the
    /// solids are rebuilt from the cut members with the gable geometry builder at the parameters'
    /// ply thickness.
    /// </summary>
    private static (
        IReadOnlyList<GeometryBase> Geometry,
        IReadOnlyList<CommonTrussMemberProfile> Members)
        ApplySoffitCutToNormal(
            IReadOnlyList<GeometryBase> frozenGeometry,
            IReadOnlyList<CommonTrussMemberProfile> frozenMembers,
            CommonTrussParameters parameters,
            CommonTrussSoffitOptions options,
            UnitSystem units)
    {
        var cutMembers = CommonTrussSoffitCutModifier.ApplyNormalMembers(
            frozenMembers,
            parameters,
            options);

        // Identity, not content, decides whether anything changed. A new list with equal members
        // still causes a full geometry rebuild.
        if (ReferenceEquals(cutMembers, frozenMembers))
        {
            return (frozenGeometry, frozenMembers);
        }

        // Rebuilding keeps the returned geometry in step with the returned members. Returning the
        // frozen geometry with cut members would leave the two out of sync.
        var geometry = CommonTrussGableRhinoGeometry.Build(
            cutMembers,
            parameters.PlyThicknessInches,
            units);

        return (geometry, cutMembers);
    }

    /// <summary>
    /// Null passes through as null, so callers can chain this step after an optional gable without
    /// checking.
    /// </summary>
    private static CommonTrussGableGeometry ApplySoffitCutToGable(
        CommonTrussGableGeometry gable,
        CommonTrussParameters parameters,
        CommonTrussSoffitOptions options)
    {
        return gable is null
            ? null
            : CommonTrussSoffitCutModifier.ApplyGable(
                gable,
                parameters,
                options);
    }
    /// <summary>
    /// Returns the gable untouched when there is none or the outlooker layout is inactive. Only
    /// otherwise is the modifier called with the given parameters and heel plan.
    /// </summary>
    private static CommonTrussGableGeometry ApplyStructuralOutlookers(
        CommonTrussGableGeometry gable,
        CommonTrussParameters parameters,
        CommonTrussHeelPlan heel,
        CommonTrussStructuralOutlookerLayout layout)
    {
        if (gable is null || !layout.Active)
        {
            return gable;
        }

        return CommonTrussStructuralOutlookerGableModifier.Apply(
            gable,
            parameters,
            heel,
            layout);
    }

    /// <summary>
    /// Copies the payload with cloned parameters, so the variant builders produce only a single
    /// normal truss. Version, legacy sections, placement and geometry state are carried over as
    /// they are.
    /// </summary>
    private static CommonTrussAssemblyPayload CreateFrozenNormalBuildPayload(CommonTrussAssemblyPayload payload)
    {
        var frozenParameters = payload.Parameters.Clone();
        // Forcing "NO" keeps gable-end and advanced roof handling out of the normal build. The
        // callers handle the gable separately from the original parameters, and changing the clone
        // leaves payload.Parameters as given.
        frozenParameters.GableEndTrusses = "NO";
        frozenParameters.AdvancedRoofOptions = "NO";

        return new CommonTrussAssemblyPayload
        {
            PayloadVersion = payload.PayloadVersion,
            Parameters = frozenParameters,
            LegacySections = payload.LegacySections,
            Placement = payload.Placement,
            GeometryState = payload.GeometryState
        };
    }
}
