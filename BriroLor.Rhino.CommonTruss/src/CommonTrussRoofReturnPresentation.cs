/*
 * Prepares Rhino object attributes for Roof Return framing members and later applies box texture
 * mappings to the wood-textured ones inside a block definition. Prepare resolves the target layers
 * and one shared lumber material once, then for each leaf picks a layer by collection role and
 * writes metadata onto both the geometry and the attributes. ApplyNativeTextureMappings reads that
 * metadata back, preferring the geometry copy and falling back to the attributes, and maps only
 * objects tagged as ROOF_RETURN_FRAMING with WOOD mode. The grain axis makes this round trip as
 * invariant-culture round-trip strings, so the mapping step depends on Prepare having run with
 * wood texture enabled.
 */
using System;
using System.Collections.Generic;
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss
{
    /// <summary>
    /// Prepares exact-edge Roof Return member attributes and safely manages the
    /// shared native lumber appearance.
    /// </summary>
    internal static class CommonTrussRoofReturnPresentation
    {
        /// <summary>
        /// These keys are shared by SetMetadata as writer and TryReadWoodMetadata as reader;
        /// renaming one stops already-tagged objects from being recognised.
        /// </summary>
        private const string ObjectTypeKey = "talbelix_object_type";
        private const string MaterialEnabledKey = "talbelix_material_enabled";
        private const string MaterialModeKey = "talbelix_return_material_mode";
        private const string GrainXKey = "talbelix_grain_axis_x";
        private const string GrainYKey = "talbelix_grain_axis_y";
        private const string GrainZKey = "talbelix_grain_axis_z";

        public static IReadOnlyList<ObjectAttributes> Prepare(
            RhinoDoc doc,
            GlobalSettings settings,
            IReadOnlyList<CommonTrussRoofReturnRhinoLeaf> leaves)
        {
            if (doc is null) throw new ArgumentNullException(nameof(doc));
            if (settings is null) throw new ArgumentNullException(nameof(settings));
            if (leaves is null) throw new ArgumentNullException(nameof(leaves));

            // Layers are used only when the option is YES or ON in any case; otherwise every leaf
            // goes on the document's default layer.
            bool useLayers = IsYes(settings.Layers.LayersOption);
            int defaultLayer = CommonTrussRhinoPresentation.DefaultLayerIndex(doc);
            // Both layers are resolved once before the loop, so all leaves share the same two
            // indices.
            int rafterLayer = useLayers
                ? EnsureFlatLayer(doc, settings.Layers.RoofRafter, "roof_rafter")
                : defaultLayer;
            int frameLayer = useLayers
                ? EnsureFlatLayer(doc, settings.Layers.RoofFrame, "roof_frame")
                : defaultLayer;

            bool useMaterials = IsYes(settings.Materials.MaterialsOption);
            // A lumber texture is considered only when materials are enabled at all.
            bool useLumberTexture = useMaterials && IsWood(settings.Materials.LumberTexture);
            // -1 means no material; it stays so only when materials are off, since both ensure
            // paths either return an index or throw.
            int material = -1;
            if (useMaterials)
            {
                material = useLumberTexture
                    ? CommonTrussNativeTexturePresentation.EnsureImageMaterial(doc,
                        "talbelix_lumber_horz", "LUMBERHORZ.jpg", CommonTrussNativeTexturePresentation.PrimaryMappingChannel)
                    : EnsureSolidLumberMaterial(doc, settings.Materials.LumberColor);
            }

            var result = new List<ObjectAttributes>(leaves.Count);
            foreach (CommonTrussRoofReturnRhinoLeaf leaf in leaves)
            {
                // The role comparison is exact and case-sensitive; any other role, including null,
                // lands on the frame layer.
                int layer = leaf.Spec.CollectionRole == "ROOF_RAFTER"
                    ? rafterLayer
                    : frameLayer;
                var attrs = new ObjectAttributes
                {
                    Name = leaf.Spec.Name,
                    LayerIndex = layer,
                    WireDensity = useLumberTexture ? -1 : 1
                };
                // Metadata is written even with materials off, recording mode NONE so later
                // mapping skips the object.
                SetMetadata(leaf.Geometry, attrs, leaf.Spec, useMaterials, useLumberTexture);
                // Object material and material-derived colour are set together so the display
                // colour follows the shared lumber material.
                if (material >= 0)
                {
                    attrs.MaterialIndex = material;
                    attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                    attrs.ColorSource = ObjectColorSource.ColorFromMaterial;
                }
                result.Add(attrs);
            }

            return result;
        }

        /// <summary>
        /// A negative index or a missing or deleted definition returns quietly; objects whose
        /// metadata fails to qualify are skipped without error.
        /// </summary>
        public static void ApplyNativeTextureMappings(RhinoDoc doc, int definitionIndex)
        {
            if (doc is null) throw new ArgumentNullException(nameof(doc));
            if (definitionIndex < 0) return;
            InstanceDefinition? definition = doc.InstanceDefinitions[definitionIndex];
            if (definition is null || definition.IsDeleted) return;
            RhinoObject[]? objects = definition.GetObjects();
            if (objects is null) return;

            foreach (RhinoObject? rhinoObject in objects)
            {
                GeometryBase? geometry = rhinoObject?.Geometry;
                if (geometry is null) continue;
                // The null-forgiving access is sound because geometry was read through the same
                // object just above.
                if (!TryReadWoodMetadata(geometry, rhinoObject!.Attributes, out Vector3d grain)) continue;

                TextureMapping mapping = CreateArbitraryLumberMapping(doc, geometry, grain);
                CommonTrussNativeTexturePresentation.ApplyMapping(doc, rhinoObject, CommonTrussNativeTexturePresentation.PrimaryMappingChannel, mapping);
            }
        }

        private static TextureMapping CreateArbitraryLumberMapping(
            RhinoDoc doc,
            GeometryBase geometry,
            Vector3d grain)
        {
            // Unitize fails on a zero vector, so a zero grain throws here.
            if (!grain.IsValid || !grain.Unitize())
                throw new InvalidOperationException("Roof Return lumber grain axis is invalid.");

            // Choose the most orthogonal non-degenerate cross axis.
            Vector3d[] candidates = { Vector3d.ZAxis, Vector3d.YAxis, Vector3d.XAxis };
            Vector3d transverse = Vector3d.Zero;
            bool found = false;
            double best = double.NegativeInfinity;
            foreach (Vector3d candidate in candidates)
            {
                // Subtracting the projection onto the unit grain leaves the part of the candidate
                // perpendicular to it. For grain (0,0,1) the Z candidate drops to length 0 and is
                // skipped, Y gives length 1 and is kept, and X also gives 1 but is not strictly
                // longer, so ties keep the earlier candidate in Z, Y, X order.
                Vector3d orthogonal = candidate - (Vector3d.Multiply(candidate, grain) * grain);
                double length = orthogonal.Length;
                if (length <= RhinoMath.ZeroTolerance || length <= best) continue;
                transverse = orthogonal;
                best = length;
                found = true;
            }
            if (!found || !transverse.IsValid || !transverse.Unitize())
                throw new InvalidOperationException(
                    "Roof Return lumber grain axis has no valid transverse mapping axis.");

            // The grain becomes the U direction spanning one lumber texture length, while the
            // transverse and third directions each span the texture width.
            return CommonTrussNativeTexturePresentation.CreateBoxMapping(
                doc, geometry, grain, transverse,
                uInches: CommonTrussRhinoPresentation.LumberTextureLengthInches,
                vInches: CommonTrussRhinoPresentation.LumberTextureWidthInches,
                wInches: CommonTrussRhinoPresentation.LumberTextureWidthInches);
        }

        /// <summary>
        /// The type, mode and grain keys go onto both geometry and attributes so a reader finds
        /// them on either; kind, side, location and collection role go only onto the attributes.
        /// </summary>
        private static void SetMetadata(
            GeometryBase geometry,
            ObjectAttributes attributes,
            CommonTrussRoofReturnSolidSpec spec,
            bool materialsEnabled,
            bool woodEnabled)
        {
            // Mode is NONE with materials off, WOOD with a lumber texture, and SOLID for a plain
            // colour.
            string materialMode = !materialsEnabled ? "NONE" : woodEnabled ? "WOOD" : "SOLID";
            string gx = spec.GrainAxis.X.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            string gy = spec.GrainAxis.Y.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            string gz = spec.GrainAxis.Z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

            geometry.SetUserString(ObjectTypeKey, "ROOF_RETURN_FRAMING");
            geometry.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
            geometry.SetUserString(MaterialModeKey, materialMode);
            geometry.SetUserString(GrainXKey, gx);
            geometry.SetUserString(GrainYKey, gy);
            geometry.SetUserString(GrainZKey, gz);

            attributes.SetUserString(ObjectTypeKey, "ROOF_RETURN_FRAMING");
            attributes.SetUserString(MaterialEnabledKey, materialsEnabled ? "YES" : "NO");
            attributes.SetUserString(MaterialModeKey, materialMode);
            attributes.SetUserString(GrainXKey, gx);
            attributes.SetUserString(GrainYKey, gy);
            attributes.SetUserString(GrainZKey, gz);
            attributes.SetUserString("talbelix_return_kind", spec.Kind);
            attributes.SetUserString("talbelix_return_side", spec.Side);
            attributes.SetUserString("talbelix_return_location", spec.Location);
            attributes.SetUserString("talbelix_return_collection_role", spec.CollectionRole);
        }

        /// <summary>
        /// Each value comes from the geometry first, with a blank or whitespace geometry value
        /// falling back to the attributes copy.
        /// </summary>
        private static bool TryReadWoodMetadata(GeometryBase geometry, ObjectAttributes attributes, out Vector3d grain)
        {
            grain = Vector3d.Zero;
            string objectType = FirstValue(geometry.GetUserString(ObjectTypeKey), attributes.GetUserString(ObjectTypeKey));
            string materialMode = FirstValue(geometry.GetUserString(MaterialModeKey), attributes.GetUserString(MaterialModeKey));
            // Type and mode compare case-insensitively, so "wood" also qualifies.
            if (!string.Equals(objectType, "ROOF_RETURN_FRAMING", StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(materialMode, "WOOD", StringComparison.OrdinalIgnoreCase))
                return false;

            if (!TryDouble(FirstValue(geometry.GetUserString(GrainXKey), attributes.GetUserString(GrainXKey)), out double gx)
                || !TryDouble(FirstValue(geometry.GetUserString(GrainYKey), attributes.GetUserString(GrainYKey)), out double gy)
                || !TryDouble(FirstValue(geometry.GetUserString(GrainZKey), attributes.GetUserString(GrainZKey)), out double gz))
                return false;
            grain = new Vector3d(gx, gy, gz);
            // A zero-length grain reports false, so that object is simply skipped instead of
            // reaching the throw in CreateArbitraryLumberMapping.
            return grain.IsValid && grain.Length > RhinoMath.ZeroTolerance;
        }

        /// <summary>
        /// The finiteness check rejects NaN and infinity text, which the float parse would
        /// otherwise accept.
        /// </summary>
        private static bool TryDouble(string? text, out double value) =>
            double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value) && double.IsFinite(value);

        /// <summary>
        /// The material is found by name, so an existing talbelix_lumber material is reused with
        /// whatever colour it already has; the newly built material is only added when none is
        /// found.
        /// </summary>
        private static int EnsureSolidLumberMaterial(RhinoDoc doc, RgbColor color)
        {
            var material = new Material
            {
                Name = "talbelix_lumber",
                DiffuseColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B)
            };

            // The true argument makes the lookup ignore deleted materials.
            int existing = doc.Materials.Find(material.Name, true);
            if (existing >= 0) return existing;
            int index = doc.Materials.Add(material);
            if (index < 0)
                throw new InvalidOperationException("Rhino could not create material '" + material.Name + "'.");
            return index;
        }

        /// <summary>
        /// A blank configured name falls back to the given default, and names are trimmed; a layer
        /// not found by full path is added as a new layer with only its name set.
        /// </summary>
        private static int EnsureFlatLayer(RhinoDoc doc, string? configuredName, string fallbackName)
        {
            string name = string.IsNullOrWhiteSpace(configuredName) ? fallbackName : configuredName.Trim();
            int existing = doc.Layers.FindByFullPath(name, RhinoMath.UnsetIntIndex);
            if (existing != RhinoMath.UnsetIntIndex) return existing;

            var layer = new Layer { Name = name };
            int index = doc.Layers.Add(layer);
            if (index < 0)
                throw new InvalidOperationException("Rhino could not create configured Roof Return layer '" + name + "'.");
            return index;
        }

        /// <summary>
        /// For example (" ", " WOOD ") gives "WOOD", and two null values give an empty string,
        /// which matches no expected tag.
        /// </summary>
        private static string FirstValue(string? first, string? second)
        {
            if (!string.IsNullOrWhiteSpace(first)) return first.Trim();
            return second?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// Null and any value other than YES or ON, compared in any case, count as off.
        /// </summary>
        private static bool IsYes(string? value) =>
            string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "ON", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A lumber texture counts as wood when the setting is YES or WOOD in any case; anything
        /// else selects the solid colour material.
        /// </summary>
        private static bool IsWood(string? value) =>
            string.Equals(value, "YES", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(value, "WOOD", StringComparison.OrdinalIgnoreCase);
    }
}
