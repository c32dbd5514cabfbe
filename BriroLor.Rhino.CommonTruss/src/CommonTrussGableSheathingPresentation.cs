/*
 * Turns gable-wall sheathing panels into Rhino object attributes, and later adds texture mappings
 * to the same panels once they sit inside a block definition. Prepare picks the layer and writes
 * metadata onto each panel's Brep and attributes. When materials are on, it attaches a document
 * material and marks the exterior face channel. ApplyNativeTextureMappings runs after the block
 * definition exists and reads that metadata back from the block's objects. Both passes resolve
 * material IDs through the same lookup, so built-in and custom IDs give matching materials and
 * mapping sizes.
 */
using System.Globalization;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

/// <summary>
/// Applies semantic metadata and displays Common/Fink gable-wall sheathing with
/// direct material definitions.
/// </summary>
internal static class CommonTrussGableSheathingPresentation
{
    /// <summary>
    /// Start of every document material name built here; a material's ID and a suffix (_base,
    /// _exterior, _solid, __face_bridge) are added to it, and that name is how existing materials
    /// are found and refreshed.
    /// </summary>
    private const string MaterialPrefix = "talbelix_gable_sheathing";
    /// <summary>
    /// SetMetadata writes these keys and TryReadMetadata reads them back; changing one string
    /// breaks the link between the two passes.
    /// </summary>
    private const string ObjectTypeKey = "talbelix_object_type";
    private const string MaterialIdKey = "talbelix_material_id";
    private const string MaterialEnabledKey = "talbelix_material_enabled";
    private const string AxisKey = "talbelix_sheathing_axis";
    private const string ExteriorFaceKey = "talbelix_exterior_face";
    private const string LayerKey = "talbelix_sheathing_layer";
    private const string LocationKey = "talbelix_panel_location";

    /// <summary>
    /// Returns one attributes object per leaf, in the same order as the leaves, so the caller can
    /// pair them by index. The leaves' Breps are also changed in place: user strings are set and
    /// face material channels reset or assigned.
    /// </summary>
    public static IReadOnlyList<ObjectAttributes> Prepare(
        RhinoDoc doc,
        GlobalSettings settings,
        IReadOnlyList<CommonTrussGableSheathingRhinoLeaf> leaves,
        BriroLor.Core.Materials.CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(leaves);
        ArgumentNullException.ThrowIfNull(customMaterials);

        // The layer is found or created once and then shared by every panel. When the layers
        // option is neither YES nor ON, the common default layer is used.
        var layerIndex = IsYes(settings.Layers.LayersOption)
            ? EnsureFlatLayer(doc, settings.Layers.WallSheath, "wall_sheath")
            : CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
        var materialsEnabled = IsYes(settings.Materials.MaterialsOption);
        var attributes = new List<ObjectAttributes>(leaves.Count);

        foreach (var leaf in leaves)
        {
            // A WireDensity of -1 limits the wireframe display to the boundary wires.
            var objectAttributes = new ObjectAttributes
            {
                Name = leaf.Spec.Name,
                LayerIndex = layerIndex,
                WireDensity = -1,
            };
            // Metadata is written even when materials are off, with the enabled flag set to NO.
            // ApplyNativeTextureMappings then skips these panels later.
            SetMetadata(leaf.Geometry, objectAttributes, leaf.Spec, materialsEnabled);
            if (materialsEnabled)
            {
                // This must run on the same Brep instance the caller adds to the document, because
                // the face channel index for the exterior is set on that geometry.
                ApplyMaterial(
                    doc,
                    leaf.Geometry,
                    objectAttributes,
                    leaf.Spec.MaterialId,
                    leaf.Spec.Axis,
                    leaf.Spec.ExteriorFace,
                    customMaterials);
            }

            attributes.Add(objectAttributes);
        }

        return attributes;
    }

    /// <summary>
    /// Second pass, run after the panels are placed in a block. It adds planar texture mappings to
    /// each tagged block object. It quietly does nothing for a negative index, a missing or deleted
    /// definition, or a definition with no objects. Objects whose metadata is missing or whose
    /// materials are off are skipped.
    /// </summary>
    public static void ApplyNativeTextureMappings(
        RhinoDoc doc,
        int definitionIndex,
        BriroLor.Core.Materials.CustomMaterialLibrary customMaterials)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(customMaterials);
        if (definitionIndex < 0)
        {
            return;
        }

        var definition = doc.InstanceDefinitions[definitionIndex];
        if (definition is null || definition.IsDeleted)
        {
            return;
        }

        var objects = definition.GetObjects();
        if (objects is null)
        {
            return;
        }

        foreach (var blockObject in objects)
        {
            if (blockObject?.Geometry is null ||
                !TryReadMetadata(
                    blockObject.Geometry,
                    blockObject.Attributes,
                    out var materialId,
                    out var axis))
            {
                continue;
            }

            // Custom IDs are resolved with the same fallback name and color that ApplyMaterial
            // uses, so the mapping fits the material that was attached.
            var custom = CommonTrussCustomMaterialPresentation.IsCustomId(materialId)
                ? CommonTrussCustomMaterialPresentation.Resolve(
                    customMaterials,
                    materialId,
                    "talbelix_wall_sheathing",
                    System.Drawing.Color.FromArgb(221, 221, 221))
                : null;
            // A custom material without a texture is a plain color, so it needs no mapping.
            if (custom is not null && !custom.IsTexture)
            {
                continue;
            }

            // A custom texture becomes a definition with no exterior layer. Its repeat size comes
            // from the library entry, not from the built-in table.
            var materialDefinition = custom is null
                ? MaterialDefinition(materialId)
                : new GableSheathingMaterialDefinition(
                    custom.EffectiveId,
                    Image(custom.TexturePath!, custom.UInches, custom.VInches),
                    null);
            // Built-in solid-color entries have no file name and so get no mapping.
            if (materialDefinition.Base.FileName is null)
            {
                continue;
            }

            // Example: a panel extruded along Y lies in the XZ plane, so the texture's U runs
            // along world X and V along world Z.
            var (uAxis, vAxis) = MappingAxes(axis);
            var baseMapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                doc,
                uAxis,
                vAxis,
                materialDefinition.Base.UInches,
                materialDefinition.Base.VInches);
            CommonTrussNativeTexturePresentation.ApplyMapping(
                doc,
                blockObject,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel,
                baseMapping);

            // Only composite materials have an exterior asset. It is mapped on the secondary
            // channel with its own repeat size, which matches the channel ApplyMaterial gave to
            // the exterior render material.
            if (materialDefinition.Exterior?.FileName is not null)
            {
                var exteriorMapping = CommonTrussNativeTexturePresentation.CreatePlanarMapping(
                    doc,
                    uAxis,
                    vAxis,
                    materialDefinition.Exterior.UInches,
                    materialDefinition.Exterior.VInches);
                CommonTrussNativeTexturePresentation.ApplyMapping(
                    doc,
                    blockObject,
                    CommonTrussNativeTexturePresentation.SecondaryMappingChannel,
                    exteriorMapping);
            }
        }
    }

    /// <summary>
    /// The lookup ignores surrounding spaces and case, so " osb_tyvek " resolves to OSB_TYVEK, and
    /// the stored Id is the normalized form. Entries with a second asset are composites, where the
    /// second image covers the exterior face. An unknown ID throws instead of falling back to a
    /// default.
    /// </summary>
    internal static GableSheathingMaterialDefinition MaterialDefinition(string materialId)
    {
        string normalized = materialId.Trim().ToUpperInvariant();

        var osb = Image("WOOD_OSB.jpg", 12, 9.875);
        return normalized switch
        {
            "OSB" => new(normalized, osb, null),
            "OSB_HORZ" => new(normalized, Image("WOOD_OSB_HORZ.jpg", 96, 96), null),
            "OSB_VERT" => new(normalized, Image("WOOD_OSB_VERT.jpg", 48, 96), null),
            "OSB_TYVEK" => new(normalized, osb, Image("TYVEK.jpg", 72.48, 96)),
            "OSB_FELT" => new(normalized, osb, Image("FELT.png", 36, 34)),
            "PLY" => new(normalized, Image("WOOD_PLYWOOD2.jpg", 96, 48), null),
            "PLY_HORZ" => new(normalized, Image("WOOD_PLY_HORZ.jpg", 96, 96), null),
            "PLY_VERT" => new(normalized, Image("WOOD_PLY_VERT.jpg", 48, 96), null),
            "ZIP_716" => new(normalized, osb, Image("ZIP_716.jpg", 96, 96)),
            "ZIP_716_VERT" => new(normalized, osb, Image("ZIP_716_VERT.jpg", 48, 96)),
            "ZIP_12" => new(normalized, osb, Image("ZIP_12.jpg", 96, 96)),
            "ZIP_12_VERT" => new(normalized, osb, Image("ZIP_12_VERT.jpg", 48, 96)),
            "DENSGLASS" => new(normalized, Image("DENSGLASS.jpg", 96, 96), null),
            "XPS5" => new(normalized, Image("XPS_FOAM_R50.jpg", 48, 96), null),
            "XPS75" => new(normalized, Image("XPS_FOAM_R75.jpg", 48, 96), null),
            "XPS10" => new(normalized, Image("XPS_FOAM_R100.jpg", 48, 96), null),
            "GPS" => new(normalized, Image("GPS_FOAM.jpg", 7.5, 5), null),
            "EPS" => new(normalized, Solid(217, 255, 249), null),
            "ISO" => new(normalized, Solid(240, 236, 215), null),
            "PU" => new(normalized, Solid(250, 243, 207), null),
            "XPS" => new(normalized, Solid(193, 251, 254), null),
            "XPSPNK" => new(normalized, Solid(254, 199, 248), null),
            "XPSGRN" => new(normalized, Solid(193, 254, 203), null),
            "XPSGRY" => new(normalized, Solid(225, 225, 225), null),
            _ => throw new InvalidOperationException(
                $"Unsupported Common/Fink gable-wall sheathing material '{materialId}'."),
        };
    }

    /// <summary>
    /// The material ID, enabled flag, axis and exterior face go on both the Brep and the
    /// attributes, so TryReadMetadata can find them on whichever one survives into the block. Layer
    /// and location are written only to the attributes.
    /// </summary>
    private static void SetMetadata(
        Brep geometry,
        ObjectAttributes attributes,
        CommonTrussGableSheathingPanelSpec spec,
        bool materialsEnabled)
    {
        geometry.SetUserString(ObjectTypeKey, "GABLE_WALL_SHEATHING");
        geometry.SetUserString(MaterialIdKey, spec.MaterialId);
        geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        geometry.SetUserString(AxisKey, spec.Axis);
        geometry.SetUserString(ExteriorFaceKey, spec.ExteriorFace);
        attributes.SetUserString(ObjectTypeKey, "GABLE_WALL_SHEATHING");
        attributes.SetUserString(MaterialIdKey, spec.MaterialId);
        attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
        attributes.SetUserString(AxisKey, spec.Axis);
        attributes.SetUserString(ExteriorFaceKey, spec.ExteriorFace);
        attributes.SetUserString(LayerKey, spec.Layer.ToString(CultureInfo.InvariantCulture));
        attributes.SetUserString(LocationKey, spec.Location);
    }

    /// <summary>
    /// Custom IDs get one library-backed material. Built-in IDs take one of three branches:
    /// composite (base plus exterior), a single image, or a solid color. Each branch produces a
    /// parent material index and an exterior channel, where channel 0 means there is no exterior.
    /// </summary>
    private static void ApplyMaterial(
        RhinoDoc doc,
        Brep brep,
        ObjectAttributes attributes,
        string materialId,
        string axis,
        string exteriorFace,
        BriroLor.Core.Materials.CustomMaterialLibrary customMaterials)
    {
        if (CommonTrussCustomMaterialPresentation.IsCustomId(materialId))
        {
            attributes.MaterialIndex = CommonTrussCustomMaterialPresentation.EnsureMaterial(
                doc,
                customMaterials,
                materialId,
                "talbelix_wall_sheathing",
                System.Drawing.Color.FromArgb(221, 221, 221),
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
            attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            attributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            attributes.WireDensity = -1;
            // Clearing every face's channel makes all faces show the parent material, removing any
            // channel left from an earlier assignment.
            for (int face = 0; face < brep.Faces.Count; face++)
            {
                brep.Faces[face].ClearMaterialChannelIndex();
            }
            return;
        }

        GableSheathingMaterialDefinition definition = MaterialDefinition(materialId);
        GableSheathingMaterialBridge bridge;
        if (definition.Exterior is not null)
        {
            // Both assets of a composite must be images, because the exterior is carried as a
            // second render material.
            if (definition.Base.FileName is null || definition.Exterior.FileName is null)
            {
                throw new InvalidOperationException(
                    "Composite gable-wall sheathing materials require image-backed base and exterior assets.");
            }

            var baseRender = CommonTrussNativeTexturePresentation.EnsureImageRenderMaterial(
                doc,
                $"{MaterialPrefix}_{definition.Id.ToLowerInvariant()}_base",
                definition.Base.FileName,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
            var exteriorRender = CommonTrussNativeTexturePresentation.EnsureImageRenderMaterial(
                doc,
                $"{MaterialPrefix}_{definition.Id.ToLowerInvariant()}_exterior",
                definition.Exterior.FileName,
                CommonTrussNativeTexturePresentation.SecondaryMappingChannel);
            // The bridge's parent material shows the base texture, and its channel points to the
            // exterior material.
            bridge = EnsureCompositeBridge(doc, definition.Id, baseRender, exteriorRender);
        }
        else if (definition.Base.FileName is not null)
        {
            var render = CommonTrussNativeTexturePresentation.EnsureImageRenderMaterial(
                doc,
                $"{MaterialPrefix}_{definition.Id.ToLowerInvariant()}_base",
                definition.Base.FileName,
                CommonTrussNativeTexturePresentation.PrimaryMappingChannel);
            int parent = CommonTrussNativeTexturePresentation.EnsureRenderBackedDocumentMaterial(
                doc,
                render,
                render.Name);
            // A single-image material needs no extra channel, so channel 0 stops the exterior face
            // step below.
            bridge = new GableSheathingMaterialBridge(parent, 0);
        }
        else
        {
            int solid = EnsureSolidMaterial(doc, definition.Id, definition.Base.Color);
            bridge = new GableSheathingMaterialBridge(solid, 0);
        }

        attributes.MaterialIndex = bridge.ParentMaterialIndex;
        attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
        attributes.ColorSource = ObjectColorSource.ColorFromMaterial;
        attributes.WireDensity = -1;
        for (int face = 0; face < brep.Faces.Count; face++)
        {
            brep.Faces[face].ClearMaterialChannelIndex();
        }

        // Only composites reach the step below, and there only one face gets the exterior channel.
        if (bridge.ExteriorMaterialChannelIndex <= 0)
        {
            return;
        }

        // If the axis or face value is invalid, or no flat face is found, this gives -1 and the
        // panel fails with an error instead of showing the wrong face.
        int cap = FindExteriorProfileCap(brep, axis, exteriorFace);
        if (cap < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not identify the exterior broad face for gable-wall sheathing material '{materialId}'.");
        }

        brep.Faces[cap].MaterialChannelIndex = bridge.ExteriorMaterialChannelIndex;
    }

    /// <summary>
    /// Builds a copy of the base render material, named the bridge, and gives it a channel that
    /// refers to a separate document material for the exterior. The name-based lookup means running
    /// this again for the same ID updates the existing bridge in place instead of adding
    /// duplicates.
    /// </summary>
    private static GableSheathingMaterialBridge EnsureCompositeBridge(
        RhinoDoc doc,
        string materialId,
        RenderMaterial baseRender,
        RenderMaterial exteriorRender)
    {
        int exteriorParent = CommonTrussNativeTexturePresentation.EnsureRenderBackedDocumentMaterial(
            doc,
            exteriorRender,
            $"{exteriorRender.Name}__face_exterior");
        string bridgeName = $"{MaterialPrefix}_{materialId.ToLowerInvariant()}__face_bridge";
        var material = baseRender.ToMaterial(RenderTexture.TextureGeneration.Disallow);
        material.Name = bridgeName;
        // Passing true adds the exterior material's ID as a new channel when it is not listed yet.
        // A result of 0 or below means no usable channel was made.
        int channel = material.MaterialChannelIndexFromId(
            doc.Materials[exteriorParent].Id,
            true);
        if (channel <= 0)
        {
            throw new InvalidOperationException(
                "Rhino could not create the gable-wall sheathing exterior material channel.");
        }

        // A bridge that already exists is overwritten with freshly built settings, so changes to
        // the base render material are picked up.
        int existing = doc.Materials.Find(bridgeName, true);
        if (existing >= 0)
        {
            if (!doc.Materials.Modify(material, existing, true))
            {
                throw new InvalidOperationException($"Rhino could not refresh material '{bridgeName}'.");
            }
            return new GableSheathingMaterialBridge(existing, channel);
        }

        int created = doc.Materials.Add(material);
        if (created < 0)
        {
            throw new InvalidOperationException($"Rhino could not create material '{bridgeName}'.");
        }
        return new GableSheathingMaterialBridge(created, channel);
    }

    /// <summary>
    /// Finds or creates one flat-color material per ID. An existing one is refreshed, so an edited
    /// color replaces the old one instead of adding a second material.
    /// </summary>
    private static int EnsureSolidMaterial(RhinoDoc doc, string materialId, System.Drawing.Color color)
    {
        string name = $"{MaterialPrefix}_{materialId.ToLowerInvariant()}_solid";
        var material = new Material
        {
            Name = name,
            DiffuseColor = color,
        };
        int existing = doc.Materials.Find(name, true);
        if (existing >= 0)
        {
            if (!doc.Materials.Modify(material, existing, true))
            {
                throw new InvalidOperationException($"Rhino could not refresh material '{name}'.");
            }
            return existing;
        }
        int created = doc.Materials.Add(material);
        if (created < 0)
        {
            throw new InvalidOperationException($"Rhino could not create material '{name}'.");
        }
        return created;
    }

    /// <summary>
    /// Finds the flat face perpendicular to the extrusion axis with the lowest (MIN) or highest
    /// (MAX) position along that axis. Example: on axis X, faces at X = 0 and X = 0.4375 have no
    /// width in X, so MIN returns the face at 0. All other faces have a nonzero X extent and are
    /// skipped.
    /// </summary>
    private static int FindExteriorProfileCap(Brep brep, string axis, string exteriorFace)
    {
        string normalizedAxis = axis.Trim().ToUpperInvariant();
        string normalizedFace = exteriorFace.Trim().ToUpperInvariant();
        if ((normalizedAxis != "X" && normalizedAxis != "Y") ||
            normalizedFace is not ("MIN" or "MAX"))
        {
            return -1;
        }

        int result = -1;
        double selected = normalizedFace == "MIN" ? double.PositiveInfinity : double.NegativeInfinity;
        // Math.Max keeps the tolerance at 1e-10 or more, which is the limit for calling a face
        // flat along the axis.
        double tolerance = Math.Max(RhinoMath.ZeroTolerance, 1e-10);
        for (int face = 0; face < brep.Faces.Count; face++)
        {
            BoundingBox box = brep.Faces[face].GetBoundingBox(true);
            if (!box.IsValid ||
                Math.Abs(normalizedAxis == "X"
                    ? box.Max.X - box.Min.X
                    : box.Max.Y - box.Min.Y) > tolerance)
            {
                continue;
            }

            // For a flat face, the midpoint of its bounding box is its position along the axis.
            double value = normalizedAxis == "X"
                ? .5 * (box.Min.X + box.Max.X)
                : .5 * (box.Min.Y + box.Max.Y);
            if ((normalizedFace == "MIN" && value < selected) ||
                (normalizedFace == "MAX" && value > selected))
            {
                selected = value;
                result = face;
            }
        }

        return result;
    }

    /// <summary>
    /// This is true only for objects tagged GABLE_WALL_SHEATHING with materials enabled and a
    /// non-empty material ID and axis. Values on the geometry win over values on the attributes.
    /// </summary>
    private static bool TryReadMetadata(
        GeometryBase geometry,
        ObjectAttributes? attributes,
        out string materialId,
        out string axis)
    {
        materialId = string.Empty;
        axis = string.Empty;
        string? type = FirstValue(
            geometry.GetUserString(ObjectTypeKey),
            attributes?.GetUserString(ObjectTypeKey));
        string? materialsEnabled = FirstValue(
            geometry.GetUserString(MaterialEnabledKey),
            attributes?.GetUserString(MaterialEnabledKey));
        if (!string.Equals(type, "GABLE_WALL_SHEATHING", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(materialsEnabled, "YES", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        materialId = FirstValue(
            geometry.GetUserString(MaterialIdKey),
            attributes?.GetUserString(MaterialIdKey)) ?? string.Empty;
        axis = FirstValue(
            geometry.GetUserString(AxisKey),
            attributes?.GetUserString(AxisKey)) ?? string.Empty;
        return materialId.Length > 0 && axis.Length > 0;
    }

    /// <summary>
    /// V always runs along world Z, and U is the horizontal axis lying in the panel's plane. Any
    /// axis other than X or Y throws.
    /// </summary>
    private static (Vector3d UAxis, Vector3d VAxis) MappingAxes(string axis)
    {
        return axis.Trim().ToUpperInvariant() switch
        {
            "Y" => (Vector3d.XAxis, Vector3d.ZAxis),
            "X" => (Vector3d.YAxis, Vector3d.ZAxis),
            _ => throw new InvalidOperationException(
                $"Unsupported gable-wall sheathing extrusion axis '{axis}'."),
        };
    }

    /// <summary>
    /// A first value that is null or only spaces falls through to the second. The second is trimmed
    /// but not checked, so it can return an empty string.
    /// </summary>
    private static string? FirstValue(string? first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first))
        {
            return first.Trim();
        }

        return second?.Trim();
    }

    /// <summary>
    /// The layer is looked up by its full path and, if missing, created at the top level under the
    /// same name. A blank configured name falls back to the given default.
    /// </summary>
    private static int EnsureFlatLayer(RhinoDoc doc, string configuredName, string fallbackName)
    {
        string name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
        int existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
        if (existing != RhinoMath.UnsetIntIndex)
        {
            return existing;
        }
        var layer = new Layer { Name = name };
        int created = doc.Layers.Add(layer);
        if (created < 0)
        {
            throw new InvalidOperationException(
                $"Rhino could not create the configured gable-wall sheathing layer '{name}'.");
        }
        return created;
    }

    /// <summary>
    /// Either YES or ON counts as enabled, in any case. Anything else, null included, counts as
    /// off.
    /// </summary>
    private static bool IsYes(string value)
    {
        return string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Image assets leave the color at its default, since the look comes from the file and the
    /// repeat size in inches.
    /// </summary>
    private static GableSheathingMaterialAsset Image(string fileName, double uInches, double vInches)
    {
        return new(fileName, uInches, vInches, default);
    }

    /// <summary>
    /// A null file name marks a solid-color asset everywhere in this class. The 1 × 1 repeat size
    /// is never used for mapping.
    /// </summary>
    private static GableSheathingMaterialAsset Solid(byte r, byte g, byte b)
    {
        return new(null, 1, 1, System.Drawing.Color.FromArgb(r, g, b));
    }
}
