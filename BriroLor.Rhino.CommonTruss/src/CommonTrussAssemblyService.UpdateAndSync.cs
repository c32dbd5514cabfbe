/*
 * Regenerates a Common Truss block instance in place and reads its placement back. Update runs a
 * chain of calculators, each followed by a Rhino geometry builder and a presentation step that
 * yields matching attributes. It adds new nested truss definitions, replaces the outer
 * definition's contents with array references plus every accessory leaf, swaps the instance,
 * rewrites its assembly data, and then deletes the old nested definitions.
 * SyncPlacementFromAssembly recovers placement corners from an instance by dispatching on truss
 * type, or reads them from a scaffold polyline when the object is not an instance.
 */
using BriroLor.Core.Materials;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Core.Assemblies;
using BriroLor.Rhino.Persistence;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino;
using System.Collections.Generic;
using System.Linq;
using System;
namespace BriroLor.Rhino.CommonTruss { internal static partial class CommonTrussAssemblyService {
    /// <summary>
    /// Rebuilds the block in place: new nested truss definitions are added first, then the outer
    /// definition's contents are swapped, then the instance is replaced and its data rewritten. It
    /// returns false on document failures; a missing gable geometry throws. Before the outer
    /// geometry swap, failure paths delete the definitions added so far.
    /// </summary>
    public static bool Update(RhinoDoc doc, RhinoObject obj, TalbelixAssemblyData existingData, CommonTrussAssemblyPayload payload, GlobalSettings settings)
    {
        // The library is resolved up front because the presentation steps for materials and the
        // outer texture mappings both need it. A missing plug-in instance or library throws rather
        // than returning false.
        CustomMaterialLibrary materials = BriroLorPlugIn.Instance?.CustomMaterialLibrary ??
            throw new System.InvalidOperationException("The custom material library is not initialized.");
        // Runs before p is captured and before any calculator reads the parameters or legacy
        // sections, so every later FromLegacy and Calculate call sees the normalized batten input.
        CommonTrussRoofBattenOptions.NormalizeLegacyForCommit(payload.Parameters, payload.LegacySections);
        CommonTrussParameters p = payload.Parameters;
        // Returning false here happens before any definition is added, so the document's block
        // table is not changed by this path.
        if (obj is not InstanceObject instanceObject) { RhinoApp.WriteLine("This Common Truss assembly is not a block instance and cannot be edited or regenerated."); return false; }
        // Truss numbers removed in the legacy sections are passed to the array calculator, so
        // those stations are left out of the plan that every later calculator works from.
        IReadOnlyList<int> removedStations = RemovedTrussNumbers(payload.LegacySections);
        CommonTrussArrayPlan arrayPlan = CommonTrussArrayCalculator.Calculate(p, removedStations);
        // The roof envelope depends on the array plan, and most later calculators take both the
        // plan and the envelope, so these two must be computed first.
        CommonTrussRoofEnvelopeResult roofEnvelope = CommonTrussRoofEnvelopeCalculator.Calculate(p, arrayPlan, payload.LegacySections);
        CommonTrussRoofReturnOptions returnOptions = CommonTrussRoofReturnOptions.FromLegacy(p, payload.LegacySections);
        // The return plan is always computed. Later calculators receive it only when
        // returnPlan.Enabled is true and get null otherwise, which is the pattern repeated below.
        CommonTrussRoofReturnPlan returnPlan = CommonTrussRoofReturnCalculator.Calculate(p, arrayPlan, roofEnvelope, returnOptions);
        IReadOnlyList<CommonTrussRoofReturnRhinoLeaf> returnLeaves = CommonTrussRoofReturnRhinoGeometry.Build(returnPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> returnAttributes = CommonTrussRoofReturnPresentation.Prepare(doc, settings, returnLeaves);
        CommonTrussRoofSheathingOptions returnSheathingOptions = CommonTrussRoofSheathingOptions.FromLegacy(p, payload.LegacySections);
        // Return sheathing is built from the same options object that feeds the main roof
        // sheathing and the battens, so one set of sheathing choices drives all three.
        CommonTrussRoofReturnSheathingPlan returnSheathingPlan = CommonTrussRoofReturnSheathingCalculator.Calculate(p, arrayPlan, roofEnvelope, returnOptions, returnPlan, returnSheathingOptions);
        IReadOnlyList<CommonTrussRoofReturnSheathingRhinoLeaf> returnSheathingLeaves = CommonTrussRoofReturnSheathingRhinoGeometry.Build(returnSheathingPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> returnSheathingAttributes = CommonTrussRoofReturnSheathingPresentation.Prepare(doc, settings, returnSheathingLeaves, materials);
        // Main roof sheathing is computed after the return plan because, when a return is enabled,
        // that plan is passed in as an input.
        CommonTrussRoofSheathingPlan roofSheathingPlan = CommonTrussRoofSheathingCalculator.Calculate(roofEnvelope, returnSheathingOptions, returnPlan.Enabled ? returnPlan : null);
        IReadOnlyList<CommonTrussRoofSheathingRhinoLeaf> roofSheathingLeaves = CommonTrussRoofSheathingRhinoGeometry.Build(roofSheathingPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> roofSheathingAttributes = CommonTrussRoofSheathingPresentation.Prepare(doc, settings, roofSheathingLeaves, materials);
        IReadOnlyList<CommonTrussGableSheathingRhinoLeaf> gableSheathingLeaves = CommonTrussGableSheathingRhinoGeometry.Build(
            CommonTrussGableSheathingCalculator.Calculate(p, arrayPlan, payload.LegacySections), doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> gableSheathingAttributes = CommonTrussGableSheathingPresentation.Prepare(doc, settings, gableSheathingLeaves, materials);
        IReadOnlyList<CommonTrussGableCladdingRhinoLeaf> gableCladdingLeaves = CommonTrussGableCladdingRhinoGeometry.Build(
            CommonTrussGableCladdingCalculator.Calculate(p, arrayPlan, payload.LegacySections), doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> gableCladdingAttributes = CommonTrussGableCladdingPresentation.Prepare(doc, settings, gableCladdingLeaves, materials);
        CommonTrussEaveGableFramingOptions gableFramingOptions = CommonTrussEaveGableFramingOptions.FromLegacy(p, payload.LegacySections);
        // The outlooker layout is computed once and shared by the eave/gable framing calculator
        // and by BuildCommonStructuralRhinoGeometry below, so both use the same layout.
        CommonTrussStructuralOutlookerLayout outlookerLayout = CommonTrussStructuralOutlookerLayoutCalculator.Calculate(p, roofEnvelope, gableFramingOptions);
        IReadOnlyList<CommonTrussEaveGableFramingRhinoLeaf> gableFramingLeaves = CommonTrussEaveGableFramingRhinoGeometry.Build(
            CommonTrussEaveGableFramingCalculator.Calculate(p, arrayPlan, roofEnvelope, gableFramingOptions, outlookerLayout, returnPlan.Enabled ? returnPlan : null), doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> gableFramingAttributes = CommonTrussEaveGableFramingPresentation.Prepare(doc, settings, gableFramingLeaves);
        CommonTrussHeelBlockOptions heelBlockOptions = CommonTrussHeelBlockOptions.FromLegacy(p, payload.LegacySections);
        CommonTrussHeelPlan heelPlan = CommonTrussHeelResolver.Resolve(p);
        // Heel metal plates count as enabled only when the plates option is yes and the plate type
        // equals "METAL" ignoring case. For example, "metal" qualifies, while any other plate type
        // disables them even if plates are switched on.
        bool heelMetalPlatesEnabled = IsYes(settings.General.PlatesOption)
                                      && string.Equals(settings.General.PlateType, "METAL", StringComparison.OrdinalIgnoreCase);
        CommonTrussHeelBlockPlan heelBlockPlan = CommonTrussHeelBlockCalculator.Calculate(
            p, heelPlan, arrayPlan, heelBlockOptions,
            heelMetalPlatesEnabled,
            settings.General.PlateThicknessInches);
        IReadOnlyList<CommonTrussHeelBlockRhinoLeaf> heelBlockLeaves = CommonTrussHeelBlockRhinoGeometry.Build(heelBlockPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> heelBlockAttributes = CommonTrussHeelBlockPresentation.Prepare(doc, settings, heelBlockLeaves);
        CommonTrussRoofBattenOptions battenOptions = CommonTrussRoofBattenOptions.FromLegacy(p, payload.LegacySections);
        // The main batten plan is reused by the return cladding, the main cladding and the roof
        // labels, so it must be built before all three.
        CommonTrussRoofBattenPlan mainBattenPlan = CommonTrussRoofBattenCalculator.Calculate(p, arrayPlan, roofEnvelope, battenOptions, returnSheathingOptions);
        IReadOnlyList<CommonTrussRoofBattenRhinoLeaf> roofBattenLeaves = CommonTrussRoofBattenRhinoGeometry.Build(mainBattenPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> roofBattenAttributes = CommonTrussRoofBattenPresentation.Prepare(doc, settings, roofBattenLeaves);
        CommonTrussRoofCladdingOptions roofCladdingOptions = CommonTrussRoofCladdingOptions.FromLegacy(p, payload.LegacySections);
        IReadOnlyList<CommonTrussRoofReturnCladdingRhinoLeaf> roofReturnCladdingLeaves = CommonTrussRoofReturnCladdingRhinoGeometry.Build(
            CommonTrussRoofReturnCladdingCalculator.Calculate(p, arrayPlan, roofEnvelope, returnOptions, returnPlan, roofCladdingOptions, mainBattenPlan),
            doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> roofReturnCladdingAttributes = CommonTrussRoofReturnCladdingPresentation.Prepare(doc, settings, roofReturnCladdingLeaves, materials);
        // Ridge-cap width and thickness come from the sheathing settings rather than from the
        // truss parameters.
        CommonTrussRoofCladdingPlan roofCladdingPlan = CommonTrussRoofCladdingCalculator.Calculate(
            p, arrayPlan, roofEnvelope, roofCladdingOptions, mainBattenPlan,
            settings.Sheathing.RidgeCapWidthInches, settings.Sheathing.RidgeCapThicknessInches);
        // Deferral only writes a message. The plan is still turned into leaves below, so any
        // ridge-cap geometry it holds is still added.
        if (roofCladdingPlan.DeferredForRoofReturn)
        {
            RhinoApp.WriteLine("BriroLor: shaped main roof cladding is owned by the active Roof Return plan; ridge-cap geometry remains independent.");
        }
        IReadOnlyList<CommonTrussRoofCladdingRhinoLeaf> roofCladdingLeaves = CommonTrussRoofCladdingRhinoGeometry.Build(roofCladdingPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> roofCladdingAttributes = CommonTrussRoofCladdingPresentation.Prepare(doc, settings, roofCladdingLeaves, materials);
        // The label plan combines the sheathing, batten and cladding plans. Whether it is metric
        // is taken from a codec built for the document's unit system.
        CommonTrussRoofLabelPlan roofLabelPlan = CommonTrussRoofLabelCalculator.Calculate(
            p, roofEnvelope, roofSheathingPlan, returnSheathingPlan, mainBattenPlan, roofCladdingPlan,
            settings.General, new CommonTrussHtmlCodec(doc.ModelUnitSystem).Metric);
        // Unlike the other builders, label geometry is built from the document itself rather than
        // from the unit system and tolerance.
        IReadOnlyList<CommonTrussRoofLabelRhinoLeaf> roofLabelLeaves = CommonTrussRoofLabelRhinoGeometry.Build(doc, roofLabelPlan);
        IReadOnlyList<ObjectAttributes> roofLabelAttributes = CommonTrussRoofLabelPresentation.Prepare(doc, settings, roofLabelLeaves);
        CommonTrussSoffitOptions soffitOptions = CommonTrussSoffitOptions.FromLegacy(p, payload.LegacySections);
        IReadOnlyList<CommonTrussSoffitRhinoLeaf> soffitLeaves = CommonTrussSoffitRhinoGeometry.Build(
            CommonTrussSoffitCalculator.Calculate(p, arrayPlan, roofEnvelope, soffitOptions, returnPlan.Enabled ? returnPlan : null),
            doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> soffitAttributes = CommonTrussSoffitPresentation.Prepare(doc, settings, soffitLeaves, materials);
        CommonTrussGutterOptions gutterOptions = CommonTrussGutterOptions.FromLegacy(p, payload.LegacySections);
        // Gutters take the heel plan along with soffit and return options and the gutter settings,
        // and the resulting plan also supplies the material colour passed to presentation.
        CommonTrussGutterPlan gutterPlan = CommonTrussGutterCalculator.Calculate(
            p, arrayPlan, roofEnvelope, heelPlan, gutterOptions, soffitOptions, returnOptions,
            returnPlan.Enabled ? returnPlan : null, settings.Gutters);
        IReadOnlyList<CommonTrussGutterRhinoLeaf> gutterLeaves = CommonTrussGutterRhinoGeometry.Build(gutterPlan, doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> gutterAttributes = CommonTrussGutterPresentation.Prepare(doc, settings, gutterPlan.MaterialHex, gutterLeaves);
        CommonTrussCeilingGypsumOptions gypsumOptions = CommonTrussCeilingGypsumOptions.FromLegacy(p, payload.LegacySections);
        // Ceiling gypsum and insulation below are sized from the array and heel plans, not from
        // the roof envelope.
        IReadOnlyList<CommonTrussCeilingGypsumRhinoLeaf> gypsumLeaves = CommonTrussCeilingGypsumRhinoGeometry.Build(
            CommonTrussCeilingGypsumCalculator.Calculate(p, arrayPlan, heelPlan, gypsumOptions), doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> gypsumAttributes = CommonTrussCeilingGypsumPresentation.Prepare(doc, settings, gypsumLeaves);
        CommonTrussCeilingInsulationOptions insulationOptions = CommonTrussCeilingInsulationOptions.FromLegacy(p, payload.LegacySections);
        IReadOnlyList<CommonTrussCeilingInsulationRhinoLeaf> insulationLeaves = CommonTrussCeilingInsulationRhinoGeometry.Build(
            CommonTrussCeilingInsulationCalculator.Calculate(p, arrayPlan, heelPlan, insulationOptions), doc.ModelUnitSystem, doc.ModelAbsoluteTolerance);
        IReadOnlyList<ObjectAttributes> insulationAttributes = CommonTrussCeilingInsulationPresentation.Prepare(doc, settings, insulationLeaves, materials);
        // The truss members are built with the existing AssemblyId rather than a new one. This
        // returns the normal definition data, an optional gable set, the assembly name and the
        // instance transform.
        CommonTrussRhinoBuildData geometry = BuildCommonStructuralRhinoGeometry(payload, p, doc.ModelUnitSystem, existingData.AssemblyId, outlookerLayout, soffitOptions);
        CommonTrussHurricaneTiePlan hurricaneTiePlan = CommonTrussHurricaneTieCalculator.Calculate(p, settings.General);
        // Set on the payload before BuildAssemblyData reads it, so the stored data records the
        // structural geometry state for this truss type.
        payload.GeometryState = StructuralGeometryState(payload.Parameters.TrussType);
        // Combines the normal truss members, geometry, metal plates and the normal hurricane ties
        // into one geometry and attribute set, along with the default layer index used for the
        // array references.
        PreparedDefinition normalPrepared = PrepareDefinition(
            doc,
            settings,
            p.PlyThicknessInches,
            geometry.NormalMembers,
            geometry.NormalGeometry,
            geometry.NormalMetalPlates,
            hurricaneTiePlan.NormalTies);
        // The old nested indices are captured before any new definition is added, so the final
        // cleanup loop targets only definitions that existed before this call.
        InstanceDefinition outerDefinition = instanceObject.InstanceDefinition;
        List<int> oldNestedDefinitionIndices = NestedDefinitionIndices(outerDefinition);
        List<int> newDefinitionIndices = new();
        // Placed at the world origin. A negative index means the add failed; since nothing has
        // been added yet, no cleanup is needed on that path.
        int normalDefinitionIndex = doc.InstanceDefinitions.Add(
            geometry.NormalDefinitionName,
            geometry.NormalDefinitionDescription,
            Point3d.Origin,
            normalPrepared.Geometry,
            normalPrepared.Attributes);
        if (normalDefinitionIndex < 0) return false;
        newDefinitionIndices.Add(normalDefinitionIndex);
        InstanceDefinition normalDefinition = doc.InstanceDefinitions[normalDefinitionIndex];
        // A null lookup after a successful add removes the just-added definition before returning,
        // so no orphan is left behind.
        if (normalDefinition is null) { DeleteDefinitions(doc, newDefinitionIndices); return false; }
        // Truss-member and metal-plate texture mappings are applied to the nested definition right
        // after it exists, before any reference to it is built.
        ApplyInnerDefinitionNativeTextureMappings(doc, normalDefinitionIndex);
        InstanceDefinition? gableDefinition = null;
        // A gable definition is built only if at least one station in the plan is of kind "GABLE".
        // Otherwise gableDefinition stays null and BuildArrayReferences receives null.
        if (arrayPlan.Stations.Any(station => station.GeometryKind == "GABLE"))
        {
            // The array needs gable geometry that was not produced, so the new normal definition
            // is deleted before the exception propagates.
            if (geometry.Gable is null) { DeleteDefinitions(doc, newDefinitionIndices); throw new InvalidOperationException("The Common truss array requires gable geometry, but no gable definition was calculated."); }
            PreparedDefinition gablePrepared = PrepareDefinition(
                doc,
                settings,
                p.PlyThicknessInches,
                geometry.Gable.Members,
                geometry.Gable.Geometry,
                geometry.Gable.MetalPlates,
                hurricaneTiePlan.GableTies);
            int gableDefinitionIndex = doc.InstanceDefinitions.Add(
                geometry.Gable.DefinitionName,
                geometry.Gable.DefinitionDescription,
                Point3d.Origin,
                gablePrepared.Geometry,
                gablePrepared.Attributes);
            if (gableDefinitionIndex < 0) { DeleteDefinitions(doc, newDefinitionIndices); return false; }
            newDefinitionIndices.Add(gableDefinitionIndex);
            gableDefinition = doc.InstanceDefinitions[gableDefinitionIndex];
            if (gableDefinition is null) { DeleteDefinitions(doc, newDefinitionIndices); return false; }
            ApplyInnerDefinitionNativeTextureMappings(doc, gableDefinitionIndex);
        }
        // A rename happens only when the outer name lacks the prefix. The object's own name is
        // preferred if it carries the prefix, otherwise the computed assembly name is used. For
        // example, for outer "Block 01" and object name "TRUSS_ASSEMBLY_A", the requested name is
        // "TRUSS_ASSEMBLY_A".
        if (!outerDefinition.Name.StartsWith("TRUSS_ASSEMBLY_", StringComparison.OrdinalIgnoreCase))
        {
            string requestedName = !string.IsNullOrWhiteSpace(obj.Attributes.Name) && obj.Attributes.Name.StartsWith("TRUSS_ASSEMBLY_", StringComparison.OrdinalIgnoreCase)
                ? obj.Attributes.Name
                : geometry.AssemblyName;
            // The outer definition's own index is passed so its current name does not count as a
            // clash when a unique name is chosen.
            string uniqueName = UniqueDefinitionName(doc, requestedName, outerDefinition.Index);
            if (!doc.InstanceDefinitions.Modify(outerDefinition, uniqueName, "Talbelix Common Truss Assembly", quiet: true)) { DeleteDefinitions(doc, newDefinitionIndices); return false; }
            // The definition is re-read from the instance after Modify so the later steps use the
            // renamed definition.
            outerDefinition = instanceObject.InstanceDefinition;
        }
        // The array references come first. Each Append call then grows the two parallel arrays by
        // ref, so geometry and attributes stay index-aligned and the order of these calls sets the
        // order of leaves in the outer definition.
        BuildArrayReferences(doc.ModelUnitSystem, arrayPlan, normalDefinition, gableDefinition, normalPrepared.DefaultLayerIndex, out GeometryBase[] leafGeometry, out ObjectAttributes[] leafAttributes);
        AppendRoofSheathingLeaves(roofSheathingLeaves, roofSheathingAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofReturnSheathingLeaves(returnSheathingLeaves, returnSheathingAttributes, ref leafGeometry, ref leafAttributes);
        AppendGableSheathingLeaves(gableSheathingLeaves, gableSheathingAttributes, ref leafGeometry, ref leafAttributes);
        AppendGableCladdingLeaves(gableCladdingLeaves, gableCladdingAttributes, ref leafGeometry, ref leafAttributes);
        AppendEaveGableFramingLeaves(gableFramingLeaves, gableFramingAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofReturnLeaves(returnLeaves, returnAttributes, ref leafGeometry, ref leafAttributes);
        AppendHeelBlockLeaves(heelBlockLeaves, heelBlockAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofBattenLeaves(roofBattenLeaves, roofBattenAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofCladdingLeaves(roofCladdingLeaves, roofCladdingAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofLabelLeaves(roofLabelLeaves, roofLabelAttributes, ref leafGeometry, ref leafAttributes);
        AppendRoofReturnCladdingLeaves(roofReturnCladdingLeaves, roofReturnCladdingAttributes, ref leafGeometry, ref leafAttributes);
        AppendSoffitLeaves(soffitLeaves, soffitAttributes, ref leafGeometry, ref leafAttributes);
        AppendGutterLeaves(gutterLeaves, gutterAttributes, ref leafGeometry, ref leafAttributes);
        AppendCeilingGypsumLeaves(gypsumLeaves, gypsumAttributes, ref leafGeometry, ref leafAttributes);
        AppendCeilingInsulationLeaves(insulationLeaves, insulationAttributes, ref leafGeometry, ref leafAttributes);
        // The whole outer content is replaced in one call with the combined leaves.
        if (!doc.InstanceDefinitions.ModifyGeometry(outerDefinition.Index, leafGeometry, leafAttributes))
        {
            DeleteDefinitions(doc, newDefinitionIndices);
            return false;
        }
        // Outer texture mappings run only after the swap because they act on the leaves now inside
        // the outer definition.
        ApplyOuterDefinitionNativeTextureMappings(doc, outerDefinition.Index, materials);
        InstanceReferenceGeometry instanceGeometry = new(outerDefinition.Id, geometry.InstanceTransform);
        // The instance keeps its object id but now references the outer definition with the
        // freshly computed transform.
        if (!doc.Objects.Replace(obj.Id, instanceGeometry, false)) return false;
        // The object is looked up again after Replace so the assembly data is written to the
        // current object rather than to the stale reference.
        RhinoObject updatedObject = doc.Objects.FindId(obj.Id);
        if (updatedObject is null) return false;
        // The existing AssemblyId and existing data are passed along with the payload, whose
        // GeometryState was set above.
        TalbelixAssemblyData data = BuildAssemblyData(payload, existingData.AssemblyId, existingData);
        if (!RhinoAssemblyDataStore.Write(doc, updatedObject, data)) return false;
        // Old nested definitions are deleted only after the data write succeeds, and only if they
        // are not among the new ones. In RhinoCommon, the arguments (false, true) mean references
        // are not deleted and the call runs quietly.
        foreach (int oldDefinitionIndex in oldNestedDefinitionIndices)
        {
            if (!newDefinitionIndices.Contains(oldDefinitionIndex)) doc.InstanceDefinitions.Delete(oldDefinitionIndex, false, true);
        }
        doc.Views.Redraw();
        return true;
    }
    /// <summary>
    /// Applies the truss-member and metal-plate mappings, the two kinds of content placed in a
    /// nested truss definition.
    /// </summary>
    private static void ApplyInnerDefinitionNativeTextureMappings(RhinoDoc doc,
        int definitionIndex)
    {
        CommonTrussRhinoPresentation.ApplyNativeTextureMappings(doc, definitionIndex);
        CommonTrussMetalPlatePresentation.ApplyNativeTextureMappings(doc, definitionIndex);
    }
    /// <summary>
    /// Applies one mapping pass per accessory family appended to the outer definition. The families
    /// that use custom materials are given the library.
    /// </summary>
    private static void ApplyOuterDefinitionNativeTextureMappings(RhinoDoc doc,
        int definitionIndex,
        CustomMaterialLibrary customMaterials)
    {
        CommonTrussRoofSheathingPresentation.ApplyNativeTextureMappings(doc, definitionIndex,
            customMaterials);
        CommonTrussRoofReturnSheathingPresentation.ApplyNativeTextureMappings(doc, definitionIndex,
            customMaterials);
        CommonTrussGableSheathingPresentation.ApplyNativeTextureMappings(doc, definitionIndex,
            customMaterials);
        CommonTrussGableCladdingPresentation.ApplyNativeTextureMappings(doc, definitionIndex,
            customMaterials);
        CommonTrussEaveGableFramingPresentation.ApplyNativeTextureMappings(doc,
            definitionIndex);
        CommonTrussRoofReturnPresentation.ApplyNativeTextureMappings(doc, definitionIndex);
        CommonTrussHeelBlockPresentation.ApplyNativeTextureMappings(doc, definitionIndex);
        CommonTrussRoofBattenPresentation.ApplyNativeTextureMappings(doc, definitionIndex);
        CommonTrussRoofCladdingPresentation.ApplyNativeTextureMappings(doc,
            definitionIndex, customMaterials);
        CommonTrussRoofReturnCladdingPresentation.ApplyNativeTextureMappings(doc,
            definitionIndex, customMaterials);
        CommonTrussSoffitPresentation.ApplyNativeTextureMappings(doc, definitionIndex,
            customMaterials);
        CommonTrussCeilingGypsumPresentation.ApplyNativeTextureMappings(doc,
            definitionIndex);
        CommonTrussCeilingInsulationPresentation.ApplyNativeTextureMappings(doc,
            definitionIndex, customMaterials);
    }
    /// <summary>
    /// Returns the placement from the matching truss-type geometry class, or the supplied fallback
    /// when the type is unknown or calculation fails.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromAssembly(RhinoObject obj, CommonTrussPlacementData fallback, CommonTrussParameters parameters, UnitSystem units)
    {
        // Objects that are not block instances are treated as scaffold curves.
        if (obj is not InstanceObject instance) return SyncPlacementFromScaffold(obj, fallback);
        try
        {
            // The type is matched ignoring case. The raised-heel Fink arm must stay before the
            // plain Fink arm, since both match "Fink". Raised-heel Fink dispatches on the resolved
            // heel type, and an unrecognized heel type returns the fallback.
            return parameters.TrussType switch
            {
                var value when string.Equals(value, "King Post", StringComparison.OrdinalIgnoreCase) => KingPostRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Queen Post", StringComparison.OrdinalIgnoreCase) => QueenPostRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Howe", StringComparison.OrdinalIgnoreCase) => HoweRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Fan", StringComparison.OrdinalIgnoreCase) => FanRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Mod Queen", StringComparison.OrdinalIgnoreCase) => ModQueenRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Double Fink", StringComparison.OrdinalIgnoreCase) => DoubleFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Double Howe", StringComparison.OrdinalIgnoreCase) => DoubleHoweRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Mod Fan", StringComparison.OrdinalIgnoreCase) => ModFanRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Triple Fink", StringComparison.OrdinalIgnoreCase) => TripleFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Triple Howe", StringComparison.OrdinalIgnoreCase) => TripleHoweRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Quad Fink", StringComparison.OrdinalIgnoreCase) => QuadFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Quad Howe", StringComparison.OrdinalIgnoreCase) => QuadHoweRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Penta Howe", StringComparison.OrdinalIgnoreCase) => PentaHoweRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                var value when string.Equals(value, "Fink", StringComparison.OrdinalIgnoreCase) && string.Equals(parameters.RaisedHeel, "YES", StringComparison.OrdinalIgnoreCase) =>
                    CommonTrussHeelResolver.Resolve(parameters).HeelType switch
                    {
                        "WEDGE" => WedgeFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                        "SLIDER_2X4" or "SLIDER_2X6" => SliderFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                        "VERTICAL" => VerticalFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                        _ => fallback
                    },
                var value when string.Equals(value, "Fink", StringComparison.OrdinalIgnoreCase) => StandardFinkRhinoGeometry.SyncPlacementFromInstance(instance, parameters, units),
                _ => fallback
            };
        }
        catch (CommonTrussCalculationException)
        {
            // Only CommonTrussCalculationException is turned into the fallback; any other
            // exception propagates to the caller.
            return fallback;
        }
    }
    /// <summary>
    /// Needs a curve that converts to a polyline with at least four points. The first four points
    /// are read as front-left, front-right, rear-right and rear-left, and anything else returns the
    /// fallback.
    /// </summary>
    public static CommonTrussPlacementData SyncPlacementFromScaffold(RhinoObject obj, CommonTrussPlacementData fallback)
    {
        if (obj.Geometry is not Curve curve || !curve.TryGetPolyline(out Polyline polyline) || polyline.Count < 4) return fallback;
        Point3d p0 = polyline[0], p1 = polyline[1], p2 = polyline[2], p3 = polyline[3];
        // Both edge vectors are flattened to the XY plane so that only the plan-view turn decides
        // the orientation sign.
        Vector3d x = p1 - p0; x.Z = 0;
        Vector3d y = p3 - p0; y.Z = 0;
        // Counterclockwise corners give +1 and clockwise give -1, with collinear points falling to
        // +1. For example, p0 (0,0), p1 (10,0), p3 (0,5) gives a Z of 50, so +1, while p3 (0,-5)
        // gives -50, so -1.
        double sign = Vector3d.CrossProduct(x, y).Z >= 0 ? 1.0 : -1.0;
        return new CommonTrussPlacementData { FrontLeft = ToCommon(p0), FrontRight = ToCommon(p1), RearRight = ToCommon(p2), RearLeft = ToCommon(p3), OrientationSign = sign };
    }
}}
