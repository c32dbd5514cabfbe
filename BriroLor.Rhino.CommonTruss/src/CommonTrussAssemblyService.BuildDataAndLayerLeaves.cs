/*
 * Converts truss data from the core calculators into the parts of Rhino block definitions and
 * block references. BuildData bundles the normal truss with an optional gable-end variant.
 * PrepareDefinition builds one definition's geometry and attribute lists: member parts first, then
 * metal plates, then hurricane ties. BuildArrayReferences places one block reference per station
 * along model Y, and the Append*Leaves helpers extend paired outer arrays. Geometry and attribute
 * lists stay index-aligned, so item i of one describes item i of the other, and several methods
 * throw when the counts differ. Lengths named in inches are scaled to the document's model units.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Rhino.Infrastructure;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using RhinoInstanceObject = Rhino.DocObjects.InstanceObject;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Rhino owner of InstanceDefinition/InstanceObject construction. The pure
/// calculators own station and geometry values; this class only materializes Rhino objects.
/// </summary>
internal static partial class CommonTrussAssemblyService
{
    /// <summary>
    /// Packs the normal definition inputs and an optional gable-end variant into one build record.
    /// gableData is built only when a gable is passed; otherwise it stays null and the record
    /// carries no gable definition data.
    /// </summary>
    private static CommonTrussRhinoBuildData BuildData(
        IReadOnlyList<GeometryBase> normalGeometry,
        IReadOnlyList<CommonTrussMemberProfile> normalMembers,
        IReadOnlyList<CommonTrussMetalPlateSpec> normalMetalPlates,
        CommonTrussGableGeometry gable,
        Transform instanceTransform,
        string normalDefinitionName,
        string assemblyName,
        string normalDefinitionDescription,
        UnitSystem units,
        CommonTrussParameters parameters)
    {
        CommonTrussGableBuildData? gableData = null;
        if (gable is not null)
        {
            var geometry = CommonTrussGableRhinoGeometry.Build(gable.Members, parameters.PlyThicknessInches, units);
            // The gable definition name comes from the normal name by a case-sensitive ordinal
            // replace of every match. For example, "A_FINK_TRUSS_2" becomes
            // "A_FINK_TRUSS_GABLE_END_2". A name without "FINK_TRUSS" is returned unchanged, so
            // the gable name would equal the normal one.
            var name = normalDefinitionName.Replace("FINK_TRUSS", "FINK_TRUSS_GABLE_END", StringComparison.Ordinal);
            gableData = new CommonTrussGableBuildData(
                geometry,
                gable.Members,
                CommonTrussGableMetalPlateCalculator.Calculate(gable),
                name,
                "Talbelix Common/Fink gable-end framing + metal connector plates");
        }

        return new CommonTrussRhinoBuildData(
            normalGeometry,
            normalMembers,
            normalMetalPlates,
            gableData,
            instanceTransform,
            normalDefinitionName,
            assemblyName,
            "DRAFT7_PHASE3B_FINK_STRUCTURAL_OUTLOOKERS",
            normalDefinitionDescription);
    }

    /// <summary>
    /// Builds the contents of one block definition and returns parallel geometry and attribute
    /// arrays together with the presentation's default layer index. The order is fixed: member
    /// geometry, then connector plates, then hurricane ties, each appended after the previous
    /// group.
    /// </summary>
    private static PreparedDefinition PrepareDefinition(
        RhinoDoc doc,
        GlobalSettings settings,
        double plyThicknessInches,
        IReadOnlyList<CommonTrussMemberProfile> members,
        IReadOnlyList<GeometryBase> geometry,
        IReadOnlyList<CommonTrussMetalPlateSpec> metalPlates,
        IReadOnlyList<CommonTrussHurricaneTieSpec> hurricaneTies)
    {
        var partGeometry = CommonTrussRhinoPresentation.PrepareDefinitionGeometry(settings, geometry);
        var presentation = CommonTrussRhinoPresentation.Prepare(doc, settings, members, partGeometry);
        // Copies into mutable lists because the two Append helpers add to these lists in place;
        // the presentation's own collections are left as they were.
        var definitionGeometry = partGeometry.ToList();
        var definitionAttributes = presentation.MemberAttributes.ToList();
        AppendMetalPlateLeaves(doc, settings, plyThicknessInches, metalPlates, definitionGeometry, definitionAttributes);
        AppendHurricaneTieLeaves(doc, settings, hurricaneTies, definitionGeometry, definitionAttributes);

        return new PreparedDefinition(
            definitionGeometry.ToArray(),
            definitionAttributes.ToArray(),
            presentation.DefaultLayerIndex);
    }

    /// <summary>
    /// Appends one geometry item and one attribute set per metal-plate leaf to the caller's lists.
    /// It adds nothing when plates are switched off or the configured plate type is not METAL.
    /// </summary>
    private static void AppendMetalPlateLeaves(
        RhinoDoc doc,
        GlobalSettings settings,
        double plyThicknessInches,
        IReadOnlyList<CommonTrussMetalPlateSpec> metalPlates,
        List<GeometryBase> definitionGeometry,
        List<ObjectAttributes> definitionAttributes)
    {
        if (!IsYes(settings.General.PlatesOption)) return;
        // The plate type is matched against "METAL" ignoring case, so "metal" also passes. Any
        // other type logs a message to the Rhino command line and returns without throwing, so the
        // rest of the definition is still built.
        if (!string.Equals(settings.General.PlateType, "METAL", StringComparison.OrdinalIgnoreCase))
        {
            RhinoApp.WriteLine($"BriroLor: connector Plate Type '{settings.General.PlateType}' is not supported by the Rhino Common Truss implementation; no connector plates were generated.");
            return;
        }

        var leaves = CommonTrussMetalPlateRhinoGeometry.Build(
            metalPlates,
            plyThicknessInches,
            settings.General.PlateThicknessInches,
            doc.ModelUnitSystem);
        var attributes = CommonTrussMetalPlatePresentation.Prepare(doc, settings, leaves);
        // The count is checked before anything is added, so a mismatch throws while the caller's
        // lists are still unchanged and aligned.
        if (leaves.Count != attributes.Count)
            throw new InvalidOperationException("Fink metal connector-plate geometry and attributes are not aligned.");
        foreach (var leaf in leaves) definitionGeometry.Add(leaf.Geometry);
        definitionAttributes.AddRange(attributes);
    }

    /// <summary>
    /// Adds each hurricane tie as a nested block reference to an embedded component definition,
    /// together with attributes that carry the hardware metadata as user strings.
    /// </summary>
    private static void AppendHurricaneTieLeaves(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussHurricaneTieSpec> hurricaneTies,
        List<GeometryBase> definitionGeometry,
        List<ObjectAttributes> definitionAttributes)
    {
        // Returns before layer lookup, so a build with no ties never creates the hardware layer.
        if (hurricaneTies.Count == 0) return;
        // With layers enabled, every tie goes on one flat layer named by settings, or "roof_bolt"
        // when that setting is blank. Otherwise the ties use the presentation's default layer.
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.RoofBolt, "roof_bolt")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        // The factor turns inch values into model units: 1 in an inch model, 25.4 in a millimetre
        // model.
        var inchesToModel = RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);
        foreach (var tie in hurricaneTies)
        {
            var definition = RhinoComponentAssetLoader.EnsureEmbeddedDefinition(doc, tie.AssetId);
            var rotation = Transform.Rotation(tie.RotationZRadians, Vector3d.ZAxis, Point3d.Origin);
            // In the product, the rotation applies first about the world origin and the
            // translation second, so the tie turns about its own insertion point before it moves.
            // With a quarter-turn and XInches = 10 in an inch model, the asset point (1,0,0) goes
            // to (0,1,0) and then to (10,1,0).
            var transform = Transform.Translation(
                tie.XInches * inchesToModel,
                tie.YInches * inchesToModel,
                tie.ZInches * inchesToModel) * rotation;
            // The reference points to the embedded definition by its Id, so every tie with the
            // same AssetId shares one definition.
            definitionGeometry.Add(new InstanceReferenceGeometry(definition.Id, transform));
            var attributes = new ObjectAttributes { Name = tie.Name, LayerIndex = layerIndex };
            // These user strings copy the tie's name, asset id and side onto the object, so they
            // can be read back from the placed geometry without the spec.
            attributes.SetUserString("talbelix_object_type", "TRUSS_HARDWARE");
            attributes.SetUserString("talbelix_hardware_category", "HURRICANE_TIE");
            attributes.SetUserString("talbelix_hardware_name", tie.Name);
            attributes.SetUserString("talbelix_asset_id", tie.AssetId);
            attributes.SetUserString("talbelix_hardware_side", tie.Side);
            definitionAttributes.Add(attributes);
        }
    }

    /// <summary>
    /// Returns the index of a layer named by configuration, creating it if needed. A blank or
    /// whitespace name falls back to fallbackName, and a non-blank name is trimmed first.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        var name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        // The lookup is by full path, so a configured "Parent::Child" name can match an existing
        // sublayer. A layer created below is added with no parent.
        var existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex) return existing;
        var layer = new Layer { Name = name };
        var index = doc.Layers.Add(layer);
        // Layers.Add reports failure with a negative index. The method throws instead of returning
        // an index that later attribute assignments could not use.
        if (index < 0) throw new InvalidOperationException($"Rhino could not create the configured component layer '{name}'.");
        return index;
    }

    /// <summary>
    /// Reads the removed-truss list from entry index 45 of the Advanced section. A null Advanced
    /// array counts as empty, and an array with 45 or fewer entries passes the literal "empty" to
    /// the parser instead of indexing past the end.
    /// </summary>
    private static IReadOnlyList<int> RemovedTrussNumbers(CommonTrussLegacySections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        var advanced = sections.Advanced ?? Array.Empty<string>();
        return CommonTrussArrayCalculator.ParseRemovedTrussNumbers(advanced.Length > 45 ? advanced[45] : "empty");
    }

    /// <summary>
    /// Builds one block reference per plan station, in plan order, all on layerIndex. Results come
    /// back through out arrays that line up index by index.
    /// </summary>
    private static void BuildArrayReferences(
        UnitSystem units,
        CommonTrussArrayPlan plan,
        InstanceDefinition normalDefinition,
        InstanceDefinition? gableDefinition,
        int layerIndex,
        out GeometryBase[] geometry,
        out ObjectAttributes[] attributes)
    {
        var inchesToModel = RhinoMath.UnitScale(UnitSystem.Inches, units);
        var list = new List<GeometryBase>(plan.Stations.Count);
        var attrs = new List<ObjectAttributes>(plan.Stations.Count);
        foreach (var station in plan.Stations)
        {
            // Only an exact, case-sensitive "GABLE" selects the gable definition; any other kind
            // uses the normal one. A gable station without a gable definition throws rather than
            // falling back to the normal truss.
            var definition = station.GeometryKind == "GABLE"
                ? gableDefinition ?? throw new InvalidOperationException("A gable station requires a gable definition.")
                : normalDefinition;
            // Stations space the truss copies along model Y only. StationInches is scaled into
            // model units: 24 in stays 24 in an inch model and becomes 609.6 in a millimetre model.
            var transform = Transform.Translation(0, station.StationInches * inchesToModel, 0);
            list.Add(new InstanceReferenceGeometry(definition.Id, transform));
            // Each reference takes the station's name, so the placed copies can be told apart by
            // object name.
            attrs.Add(new ObjectAttributes { Name = station.Name, LayerIndex = layerIndex });
        }

        geometry = list.ToArray();
        attributes = attrs.ToArray();
    }

    /// <summary>
    /// Appends roof-sheathing leaves to the outer arrays. Zero leaves means sheathing is off and
    /// nothing changes; any other count except exactly two throws. The alignment check runs first,
    /// so mismatched inputs throw even when one side is empty.
    /// </summary>
    private static void AppendRoofSheathingLeaves(
        IReadOnlyList<CommonTrussRoofSheathingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof-sheathing geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;
        if (leaves.Count != 2)
            throw new InvalidOperationException("Enabled roof sheathing requires exactly two roof-sheathing leaves.");

        // New arrays replace the ref parameters rather than growing the old ones, with the
        // existing outer items kept first and the leaves added after them. Callers that still hold
        // the old arrays do not see the additions.
        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends Roof Return sheathing leaves after the existing outer items. Unlike roof sheathing,
    /// any number of leaves is accepted, and an empty list leaves the arrays as they were.
    /// </summary>
    private static void AppendRoofReturnSheathingLeaves(
        IReadOnlyList<CommonTrussRoofReturnSheathingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof Return sheathing geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends gable-wall sheathing leaves with the same alignment check and empty-list no-op. The
    /// outer arrays are replaced only when at least one leaf exists.
    /// </summary>
    private static void AppendGableSheathingLeaves(
        IReadOnlyList<CommonTrussGableSheathingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Gable-wall sheathing geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends gable-wall cladding leaves after the existing outer items, keeping geometry and
    /// attributes at matching indices. A count mismatch throws before the outer arrays are touched.
    /// </summary>
    private static void AppendGableCladdingLeaves(
        IReadOnlyList<CommonTrussGableCladdingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Gable-wall cladding geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends eave and gable framing leaves. Equal counts are required, and an empty list returns
    /// early so the caller's arrays keep their identity.
    /// </summary>
    private static void AppendEaveGableFramingLeaves(
        IReadOnlyList<CommonTrussEaveGableFramingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Eave/gable framing geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends Roof Return framing leaves using the same concatenate-and-replace pattern. The leaf
    /// order from the input list is kept in the outer arrays.
    /// </summary>
    private static void AppendRoofReturnLeaves(
        IReadOnlyList<CommonTrussRoofReturnRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof Return framing geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends heel-block leaves after the current outer items. A mismatched attribute count
    /// throws, and zero leaves changes nothing.
    /// </summary>
    private static void AppendHeelBlockLeaves(
        IReadOnlyList<CommonTrussHeelBlockRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Heel-block geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends roof-batten leaves, with geometry taken from each leaf in input order and paired
    /// with the attribute at the same index.
    /// </summary>
    private static void AppendRoofBattenLeaves(
        IReadOnlyList<CommonTrussRoofBattenRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof-batten geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends roof-cladding leaves. Any count is accepted once geometry and attributes match, and
    /// an empty list leaves the outer arrays untouched.
    /// </summary>
    private static void AppendRoofCladdingLeaves(
        IReadOnlyList<CommonTrussRoofCladdingRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof-cladding geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }

    /// <summary>
    /// Appends roof-label leaves last in this group of helpers, using the same alignment guard and
    /// empty-list early return as the other append helpers.
    /// </summary>
    private static void AppendRoofLabelLeaves(
        IReadOnlyList<CommonTrussRoofLabelRhinoLeaf> leaves,
        IReadOnlyList<ObjectAttributes> leafAttributes,
        ref GeometryBase[] outerGeometry,
        ref ObjectAttributes[] outerAttributes)
    {
        if (leaves.Count != leafAttributes.Count)
            throw new InvalidOperationException("Roof-label geometry and attributes are not aligned.");
        if (leaves.Count == 0) return;

        var geometry = new List<GeometryBase>(outerGeometry.Length + leaves.Count);
        geometry.AddRange(outerGeometry);
        geometry.AddRange(leaves.Select(leaf => leaf.Geometry));
        var attributes = new List<ObjectAttributes>(outerAttributes.Length + leafAttributes.Count);
        attributes.AddRange(outerAttributes);
        attributes.AddRange(leafAttributes);
        outerGeometry = geometry.ToArray();
        outerAttributes = attributes.ToArray();
    }
}
