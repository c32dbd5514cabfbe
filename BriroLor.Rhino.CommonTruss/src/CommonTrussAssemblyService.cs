/*
 * Reads Common-truss parameters from a stored assembly record and turns them into one placed Rhino
 * block instance. TryGetPayload checks the family tag and deserializes the "commonTruss" JSON
 * entry. Create then runs a chain of stages: each calculator makes a plan, a geometry builder
 * turns the plan into leaves, and a presentation step gives those leaves attributes. The array
 * plan, roof envelope and roof return plan feed most of the later stages. Inner definitions for
 * normal and gable trusses are added first, then array references and every leaf set go into an
 * outer definition, which is placed once and tagged with the assembly data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using BriroLor.Core.Assemblies;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Materials;
using BriroLor.Core.Settings;
using BriroLor.Rhino.Persistence;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;
internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Succeeds only when three checks pass in order: the family is COMMON, the Parameters map has
    /// a "commonTruss" entry, and that entry deserializes to a non-null payload. Each failing check
    /// returns false with its own message.
    /// </summary>
    public static bool TryGetPayload(TalbelixAssemblyData data, out CommonTrussAssemblyPayload? payload, out string error)
    {
        payload = null;
        // On success error stays null even though its type is non-nullable, so callers should read
        // it only after a false result.
        error = null!;
        // The comparison ignores case, so "common" and "Common" both pass; a null family fails
        // here, and the message then shows an empty name.
        if (!string.Equals(data.TrussFamily, "COMMON", StringComparison.OrdinalIgnoreCase))
        {
            error = $"Assembly family {data.TrussFamily} is not a Common truss.";
            return false;
        }
        if (!data.Parameters.TryGetValue("commonTruss", out JsonElement value))
        {
            error = "The Common Truss assembly does not contain Common Truss parameter data.";
            return false;
        }
        try
        {
            // Deserializing a JSON null element yields null rather than throwing, which the next
            // check turns into the "empty" error.
            payload = JsonSerializer.Deserialize<CommonTrussAssemblyPayload>(value, BriroLorPlugIn.JsonOptions);
            if (payload is null)
            {
                error = "The Common Truss parameter payload is empty.";
                return false;
            }
            return true;
        }
        catch (JsonException ex)
        {
            // Only JsonException becomes an error result; other exception types leave the method
            // uncaught.
            error = $"The Common Truss parameter payload could not be read: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Returns the id of the new instance object, or Guid.Empty when a Rhino add, lookup or data
    /// write fails. It throws when the material library is missing or a gable station has no gable
    /// geometry. It also changes the payload in place before that payload is stored.
    /// </summary>
    public static Guid Create(RhinoDoc doc, CommonTrussAssemblyPayload payload, GlobalSettings settings)
    {
        // The throw covers both a missing plug-in instance and a missing library, so
        // customMaterialLibrary is never null after this line.
        CustomMaterialLibrary? customMaterialLibrary = BriroLorPlugIn.Instance?.CustomMaterialLibrary
            ?? throw new InvalidOperationException("The custom material library is not initialized.");
        // Runs before effectiveParameters is taken and before any calculator runs, so every later
        // stage and the stored payload see the normalized batten values.
        CommonTrussRoofBattenOptions.NormalizeLegacyForCommit(payload.Parameters, payload.LegacySections);
        var effectiveParameters = payload.Parameters;
        // A new id for each call; it goes to the structural geometry build and to the assembly
        // data written at the end.
        Guid assemblyId = Guid.NewGuid();
        // Truss numbers listed as removed in the legacy sections are excluded when the array plan
        // is laid out.
        var removed = RemovedTrussNumbers(payload.LegacySections);
        // The array plan's stations decide later whether a gable definition is needed, and the
        // plan is an input to almost every stage below.
        var arrayPlan = CommonTrussArrayCalculator.Calculate(effectiveParameters, removed);
        // The roof envelope is computed once and shared by the sheathing, framing, batten,
        // cladding, label, soffit and gutter stages.
        var roofEnvelope = CommonTrussRoofEnvelopeCalculator.Calculate(effectiveParameters, arrayPlan, payload.LegacySections);
        var returnOptions = CommonTrussRoofReturnOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var roofReturnPlan = CommonTrussRoofReturnCalculator.Calculate(effectiveParameters, arrayPlan, roofEnvelope, returnOptions);
        var returnLeaves = CommonTrussRoofReturnRhinoGeometry.Build(roofReturnPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var returnAttributes = CommonTrussRoofReturnPresentation.Prepare(doc, settings, returnLeaves);
        // These sheathing options are reused for the main roof sheathing and the battens, not only
        // for the return sheathing.
        var returnSheathingOptions = CommonTrussRoofSheathingOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var returnSheathingPlan = CommonTrussRoofReturnSheathingCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            roofEnvelope,
            returnOptions,
            roofReturnPlan,
            returnSheathingOptions);
        var returnSheathingLeaves = CommonTrussRoofReturnSheathingRhinoGeometry.Build(
            returnSheathingPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var returnSheathingAttributes = CommonTrussRoofReturnSheathingPresentation.Prepare(
            doc,
            settings,
            returnSheathingLeaves,
            customMaterialLibrary);
        // The return plan is passed only when it is enabled; with no active return the main
        // sheathing is planned from the envelope alone.
        var roofSheathingPlan = CommonTrussRoofSheathingCalculator.Calculate(
            roofEnvelope,
            returnSheathingOptions,
            roofReturnPlan.Enabled ? roofReturnPlan : null);
        var roofSheathingLeaves = CommonTrussRoofSheathingRhinoGeometry.Build(
            roofSheathingPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var roofSheathingAttributes = CommonTrussRoofSheathingPresentation.Prepare(doc, settings, roofSheathingLeaves, customMaterialLibrary);

        var gableSheathingPlan = CommonTrussGableSheathingCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            payload.LegacySections);
        var gableSheathingLeaves = CommonTrussGableSheathingRhinoGeometry.Build(
            gableSheathingPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var gableSheathingAttributes = CommonTrussGableSheathingPresentation.Prepare(
            doc,
            settings,
            gableSheathingLeaves,
            customMaterialLibrary);

        var gableCladdingPlan = CommonTrussGableCladdingCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            payload.LegacySections);
        var gableCladdingLeaves = CommonTrussGableCladdingRhinoGeometry.Build(
            gableCladdingPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var gableCladdingAttributes = CommonTrussGableCladdingPresentation.Prepare(
            doc,
            settings,
            gableCladdingLeaves,
            customMaterialLibrary);
        var eaveGableFramingOptions = CommonTrussEaveGableFramingOptions.FromLegacy(
            effectiveParameters,
            payload.LegacySections);
        // The outlooker layout is shared by the eave/gable framing plan and the structural truss
        // geometry built further down, so both use the same layout.
        var structuralOutlookerLayout = CommonTrussStructuralOutlookerLayoutCalculator.Calculate(
            effectiveParameters,
            roofEnvelope,
            eaveGableFramingOptions);
        var eaveGableFramingPlan = CommonTrussEaveGableFramingCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            roofEnvelope,
            eaveGableFramingOptions,
            structuralOutlookerLayout,
            roofReturnPlan.Enabled ? roofReturnPlan : null);
        var eaveGableFramingLeaves = CommonTrussEaveGableFramingRhinoGeometry.Build(
            eaveGableFramingPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var eaveGableFramingAttributes = CommonTrussEaveGableFramingPresentation.Prepare(
            doc,
            settings,
            eaveGableFramingLeaves);
        var heelBlockOptions = CommonTrussHeelBlockOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var heelPlan = CommonTrussHeelResolver.Resolve(effectiveParameters);
        // A heel plate counts as active only when plates are switched on and the plate type is
        // METAL in any case; the plate thickness is passed either way.
        var heelPlateActive = IsYes(settings.General.PlatesOption)
            && string.Equals(settings.General.PlateType, "METAL", StringComparison.OrdinalIgnoreCase);
        var heelBlockPlan = CommonTrussHeelBlockCalculator.Calculate(
            effectiveParameters,
            heelPlan,
            arrayPlan,
            heelBlockOptions,
            heelPlateActive,
            settings.General.PlateThicknessInches);
        var heelBlockLeaves = CommonTrussHeelBlockRhinoGeometry.Build(
            heelBlockPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var heelBlockAttributes = CommonTrussHeelBlockPresentation.Prepare(doc, settings, heelBlockLeaves);
        var roofBattenOptions = CommonTrussRoofBattenOptions.FromLegacy(
            effectiveParameters,
            payload.LegacySections);
        // The batten plan must exist before return cladding, main cladding and roof labels are
        // calculated, because all three take it as input.
        var roofBattenPlan = CommonTrussRoofBattenCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            roofEnvelope,
            roofBattenOptions,
            returnSheathingOptions);
        var roofBattenLeaves = CommonTrussRoofBattenRhinoGeometry.Build(
            roofBattenPlan,
            doc.ModelUnitSystem,
            doc.ModelAbsoluteTolerance);
        var roofBattenAttributes = CommonTrussRoofBattenPresentation.Prepare(doc, settings, roofBattenLeaves);
        var roofCladdingOptions = CommonTrussRoofCladdingOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        // Return cladding takes the full return plan even when that plan is disabled, unlike the
        // stages that receive null in that case.
        var roofReturnCladdingPlan = CommonTrussRoofReturnCladdingCalculator.Calculate(effectiveParameters, arrayPlan,
            roofEnvelope, returnOptions, roofReturnPlan, roofCladdingOptions, roofBattenPlan);
        var roofReturnCladdingLeaves = CommonTrussRoofReturnCladdingRhinoGeometry.Build(roofReturnCladdingPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var roofReturnCladdingAttributes = CommonTrussRoofReturnCladdingPresentation.Prepare(doc, settings, roofReturnCladdingLeaves, customMaterialLibrary);
        var roofCladdingPlan = CommonTrussRoofCladdingCalculator.Calculate(
            effectiveParameters,
            arrayPlan,
            roofEnvelope,
            roofCladdingOptions,
            roofBattenPlan,
            settings.Sheathing.RidgeCapWidthInches,
            settings.Sheathing.RidgeCapThicknessInches);
        // Only a console message is written; the main cladding leaves are still built and appended
        // from this plan.
        if (roofCladdingPlan.DeferredForRoofReturn)
            RhinoApp.WriteLine("BriroLor: shaped main roof cladding is owned by the active Roof Return plan; ridge-cap geometry remains independent.");
        var roofCladdingLeaves = CommonTrussRoofCladdingRhinoGeometry.Build(roofCladdingPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var roofCladdingAttributes = CommonTrussRoofCladdingPresentation.Prepare(doc, settings, roofCladdingLeaves, customMaterialLibrary);
        // The codec is used here only for its Metric flag, which depends on the model unit system.
        var roofLabelCodec = new CommonTrussHtmlCodec(doc.ModelUnitSystem);
        var roofLabelPlan = CommonTrussRoofLabelCalculator.Calculate(
            effectiveParameters, roofEnvelope, roofSheathingPlan, returnSheathingPlan, roofBattenPlan, roofCladdingPlan,
            settings.General, roofLabelCodec.Metric);
        // Label geometry is built from the document itself rather than from the unit system and
        // tolerance used by the other builders.
        var roofLabelLeaves = CommonTrussRoofLabelRhinoGeometry.Build(doc, roofLabelPlan);
        var roofLabelAttributes = CommonTrussRoofLabelPresentation.Prepare(doc, settings, roofLabelLeaves);
        var soffitOptions = CommonTrussSoffitOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var soffitPlan = CommonTrussSoffitCalculator.Calculate(effectiveParameters, arrayPlan, roofEnvelope, soffitOptions,
            roofReturnPlan.Enabled ? roofReturnPlan : null);
        var soffitLeaves = CommonTrussSoffitRhinoGeometry.Build(soffitPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var soffitAttributes = CommonTrussSoffitPresentation.Prepare(doc, settings, soffitLeaves, customMaterialLibrary);
        var gutterOptions = CommonTrussGutterOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var gutterPlan = CommonTrussGutterCalculator.Calculate(effectiveParameters, arrayPlan, roofEnvelope,
            heelPlan, gutterOptions, soffitOptions, returnOptions,
            roofReturnPlan.Enabled ? roofReturnPlan : null, settings.Gutters);
        var gutterLeaves = CommonTrussGutterRhinoGeometry.Build(gutterPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        // Gutter attributes take their colour from the plan's MaterialHex value and not only from
        // the settings.
        var gutterAttributes = CommonTrussGutterPresentation.Prepare(doc, settings, gutterPlan.MaterialHex, gutterLeaves);
        var ceilingGypsumOptions = CommonTrussCeilingGypsumOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var ceilingGypsumPlan = CommonTrussCeilingGypsumCalculator.Calculate(effectiveParameters, arrayPlan, heelPlan, ceilingGypsumOptions);
        var ceilingGypsumLeaves = CommonTrussCeilingGypsumRhinoGeometry.Build(ceilingGypsumPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var ceilingGypsumAttributes = CommonTrussCeilingGypsumPresentation.Prepare(doc, settings, ceilingGypsumLeaves);
        var ceilingInsulationOptions = CommonTrussCeilingInsulationOptions.FromLegacy(effectiveParameters, payload.LegacySections);
        var ceilingInsulationPlan = CommonTrussCeilingInsulationCalculator.Calculate(effectiveParameters, arrayPlan, heelPlan, ceilingInsulationOptions);
        var ceilingInsulationLeaves = CommonTrussCeilingInsulationRhinoGeometry.Build(ceilingInsulationPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        var ceilingInsulationAttributes = CommonTrussCeilingInsulationPresentation.Prepare(
            doc, settings, ceilingInsulationLeaves, customMaterialLibrary);
        // Produces the normal truss members and, when the profile calls for one, a separate gable
        // set, plus the assembly name and the placement transform.
        var geometry = BuildCommonStructuralRhinoGeometry(payload, effectiveParameters, doc.ModelUnitSystem,
            assemblyId, structuralOutlookerLayout, soffitOptions);
        var hurricaneTiePlan = CommonTrussHurricaneTieCalculator.Calculate(effectiveParameters, settings.General);
        // The geometry state is set before BuildAssemblyData runs, so the stored record carries
        // the state that matches this truss type.
        payload.GeometryState = StructuralGeometryState(payload.Parameters.TrussType);
        // The prepared definition merges members, extra geometry, metal plates and the normal
        // hurricane ties. Its DefaultLayerIndex is reused later for the array references and for
        // the placed instance.
        var normalDefinition = PrepareDefinition(doc, settings, effectiveParameters.PlyThicknessInches,
            geometry.NormalMembers, geometry.NormalGeometry, geometry.NormalMetalPlates, hurricaneTiePlan.NormalTies);
        // Tracks the inner definitions added so far so that every failure path below can remove
        // them; the outer definition is deleted separately.
        var createdDefinitionIndices = new List<int>();
        int normalIndex = doc.InstanceDefinitions.Add(geometry.NormalDefinitionName, geometry.NormalDefinitionDescription,
            Point3d.Origin, normalDefinition.Geometry, normalDefinition.Attributes);
        // Nothing has been added yet at this point, so returning without cleanup leaves the
        // document unchanged.
        if (normalIndex < 0) return Guid.Empty;
        createdDefinitionIndices.Add(normalIndex);
        var normalDefinitionRecord = doc.InstanceDefinitions[normalIndex];
        if (normalDefinitionRecord is null)
        {
            DeleteDefinitions(doc, createdDefinitionIndices);
            return Guid.Empty;
        }
        // Texture mappings are applied only after the record lookup succeeds.
        ApplyInnerDefinitionNativeTextureMappings(doc, normalIndex);

        InstanceDefinition? gableDefinitionRecord = null;
        // A gable definition is created only when at least one station is a gable; otherwise
        // gableDefinitionRecord stays null for the array build.
        if (arrayPlan.Stations.Any(station => station.GeometryKind == "GABLE"))
        {
            // Throws instead of returning Guid.Empty, but first removes the normal definition
            // already added.
            if (geometry.Gable is null)
            {
                DeleteDefinitions(doc, createdDefinitionIndices);
                throw new InvalidOperationException("The Common truss array requires gable geometry, but no gable definition was calculated.");
            }
            var gableDefinition = PrepareDefinition(doc, settings, effectiveParameters.PlyThicknessInches,
                geometry.Gable.Members, geometry.Gable.Geometry, geometry.Gable.MetalPlates, hurricaneTiePlan.GableTies);
            int gableIndex = doc.InstanceDefinitions.Add(geometry.Gable.DefinitionName, geometry.Gable.DefinitionDescription,
                Point3d.Origin, gableDefinition.Geometry, gableDefinition.Attributes);
            if (gableIndex < 0)
            {
                DeleteDefinitions(doc, createdDefinitionIndices);
                return Guid.Empty;
            }
            createdDefinitionIndices.Add(gableIndex);
            gableDefinitionRecord = doc.InstanceDefinitions[gableIndex];
            if (gableDefinitionRecord is null)
            {
                DeleteDefinitions(doc, createdDefinitionIndices);
                return Guid.Empty;
            }
            ApplyInnerDefinitionNativeTextureMappings(doc, gableIndex);
        }

        // Creates the reference geometry and its attributes for each array station, pointing each
        // one at either the normal or the gable definition.
        BuildArrayReferences(doc.ModelUnitSystem, arrayPlan, normalDefinitionRecord, gableDefinitionRecord,
            normalDefinition.DefaultLayerIndex, out GeometryBase[] geometryBases, out ObjectAttributes[] attributes);
        // Both arrays are passed by ref so each call can replace them. The order of these calls is
        // the order in which the leaf sets are appended to the outer definition.
        AppendRoofSheathingLeaves(roofSheathingLeaves, roofSheathingAttributes, ref geometryBases, ref attributes);
        AppendRoofReturnSheathingLeaves(returnSheathingLeaves, returnSheathingAttributes, ref geometryBases, ref attributes);
        AppendGableSheathingLeaves(gableSheathingLeaves, gableSheathingAttributes, ref geometryBases, ref attributes);
        AppendGableCladdingLeaves(gableCladdingLeaves, gableCladdingAttributes, ref geometryBases, ref attributes);
        AppendEaveGableFramingLeaves(eaveGableFramingLeaves, eaveGableFramingAttributes, ref geometryBases, ref attributes);
        AppendRoofReturnLeaves(returnLeaves, returnAttributes, ref geometryBases, ref attributes);
        AppendHeelBlockLeaves(heelBlockLeaves, heelBlockAttributes, ref geometryBases, ref attributes);
        AppendRoofBattenLeaves(roofBattenLeaves, roofBattenAttributes, ref geometryBases, ref attributes);
        AppendRoofCladdingLeaves(roofCladdingLeaves, roofCladdingAttributes, ref geometryBases, ref attributes);
        AppendRoofLabelLeaves(roofLabelLeaves, roofLabelAttributes, ref geometryBases, ref attributes);
        AppendRoofReturnCladdingLeaves(roofReturnCladdingLeaves, roofReturnCladdingAttributes, ref geometryBases, ref attributes);
        AppendSoffitLeaves(soffitLeaves, soffitAttributes, ref geometryBases, ref attributes);
        AppendGutterLeaves(gutterLeaves, gutterAttributes, ref geometryBases, ref attributes);
        AppendCeilingGypsumLeaves(ceilingGypsumLeaves, ceilingGypsumAttributes, ref geometryBases, ref attributes);
        AppendCeilingInsulationLeaves(ceilingInsulationLeaves, ceilingInsulationAttributes,
            ref geometryBases, ref attributes);
        // The assembly name is adjusted to a name not yet used by a definition in the document.
        string outerDefinitionName = UniqueDefinitionName(doc, geometry.AssemblyName, -1);
        int outerIndex = doc.InstanceDefinitions.Add(outerDefinitionName, "Talbelix Common Truss Assembly",
            Point3d.Origin, geometryBases, attributes);
        // Only the inner definitions need removing here, because the outer one was never added.
        if (outerIndex < 0)
        {
            DeleteDefinitions(doc, createdDefinitionIndices);
            return Guid.Empty;
        }
        ApplyOuterDefinitionNativeTextureMappings(doc, outerIndex, customMaterialLibrary);

        // The placed instance takes the assembly name and sits on the same layer as the normal
        // truss definition.
        var instanceAttributes = new ObjectAttributes
        {
            Name = geometry.AssemblyName,
            LayerIndex = normalDefinition.DefaultLayerIndex
        };
        // The outer definition is built around the world origin, and the instance transform moves
        // it to the assembly's position.
        Guid instanceId = doc.Objects.AddInstanceObject(outerIndex, geometry.InstanceTransform, instanceAttributes);
        if (instanceId == Guid.Empty)
        {
            // The outer definition is deleted quietly and without deleting references before the
            // inner ones are deleted, since it contains references to them.
            doc.InstanceDefinitions.Delete(outerIndex, false, true);
            DeleteDefinitions(doc, createdDefinitionIndices);
            return Guid.Empty;
        }
        var instance = doc.Objects.FindId(instanceId);
        if (instance is null)
        {
            // The instance is removed first so that no placed object is left pointing at the
            // definitions deleted next.
            doc.Objects.Delete(instanceId, true);
            doc.InstanceDefinitions.Delete(outerIndex, false, true);
            DeleteDefinitions(doc, createdDefinitionIndices);
            return Guid.Empty;
        }
        var assemblyData = BuildAssemblyData(payload, assemblyId, null);
        // If the assembly data cannot be written, the instance and all its definitions are
        // removed, so no untagged assembly is left in the model.
        if (!RhinoAssemblyDataStore.Write(doc, instance, assemblyData))
        {
            doc.Objects.Delete(instanceId, true);
            doc.InstanceDefinitions.Delete(outerIndex, false, true);
            DeleteDefinitions(doc, createdDefinitionIndices);
            return Guid.Empty;
        }

        // The views are redrawn only on the success path; every failure path returns before this
        // line.
        doc.Views.Redraw();
        return instanceId;
    }
}
