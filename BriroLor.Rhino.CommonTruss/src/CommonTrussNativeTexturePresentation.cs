/*
 * Creates or refreshes image-textured render materials, mirrors each into the document material
 * table, and builds texture mappings whose sizes are given in inches and converted to model units.
 * EnsureImageMaterialFromPath does most of the work. It checks its inputs and the texture file,
 * then finds a render material by case-insensitive name or builds one from a seed Material.
 * ConfigureMappedTexture then points the diffuse texture at the requested mapping channel, and a
 * converted Material is written back by name. The planar and box builders unitize and
 * orthogonalise their axes; CreateLumberMapping only chooses axes and sizes before delegating to
 * CreateBoxMapping. ApplyMapping stores a finished mapping on one object channel.
 */
using BriroLor.Rhino.Infrastructure;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussNativeTexturePresentation
{
    /// <summary>
    /// Channel numbers used as defaults; EnsureImageMaterialFromPath accepts any channel above
    /// zero, so callers are not limited to these three.
    /// </summary>
    public const int PrimaryMappingChannel = 1;
    public const int SecondaryMappingChannel = 2;
    public const int TertiaryMappingChannel = 3;

    /// <summary>
    /// Resolves the file name through PluginAssets.MaterialPath and returns the document material
    /// index from EnsureImageMaterialFromPath.
    /// </summary>
    public static int EnsureImageMaterial(
        RhinoDoc doc,
        string materialName,
        string textureFileName,
        int mappingChannel = PrimaryMappingChannel)
    {
        string texturePath = PluginAssets.MaterialPath(textureFileName);
        return EnsureImageMaterialFromPath(doc, materialName, texturePath, mappingChannel);
    }

    /// <summary>
    /// Returns the index of the document material named materialName. If a render material with
    /// that name already exists, only its diffuse texture's mapping settings are reset; the texture
    /// path must still exist on disk but is not written into that material.
    /// </summary>
    public static int EnsureImageMaterialFromPath(
        RhinoDoc doc,
        string materialName,
        string texturePath,
        int mappingChannel = PrimaryMappingChannel)
    {
        ArgumentNullException.ThrowIfNull(doc);
        if (string.IsNullOrWhiteSpace(materialName))
        {
            throw new ArgumentException("A material name is required.", nameof(materialName));
        }

        if (string.IsNullOrWhiteSpace(texturePath))
        {
            throw new ArgumentException("A texture path is required.", nameof(texturePath));
        }

        if (mappingChannel <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(mappingChannel));
        }

        // The path is made absolute and checked before any document change, so a missing file
        // throws and leaves the document untouched.
        string fullTexturePath = System.IO.Path.GetFullPath(texturePath);
        RenderMaterial? renderMaterial = null;
        if (!System.IO.File.Exists(fullTexturePath))
        {
            throw new System.IO.FileNotFoundException("The Talbelix texture is missing.", fullTexturePath);
        }

        // The first case-insensitive name match wins. persistentContent is true because this
        // material already lives in the document, so the change goes through the undo helper.
        foreach (RenderMaterial candidate in doc.RenderMaterials)
        {
            if (string.Equals(candidate.Name, materialName, StringComparison.OrdinalIgnoreCase))
            {
                renderMaterial = candidate;
                ConfigureMappedTexture(doc, renderMaterial, mappingChannel, persistentContent: true);
                break;
            }
        }

        if (renderMaterial is null)
        {
            // Projection is by mapping channel with repeat wrapping on U, V and W, so the image
            // tiles across whatever extent the object's mapping defines.
            var texture = new Texture
            {
                FileName = fullTexturePath,
                Enabled = true,
                ProjectionMode = TextureProjectionModes.MappingChannel,
                WrapU = TextureUvwWrapping.Repeat,
                WrapV = TextureUvwWrapping.Repeat,
                WrapW = TextureUvwWrapping.Repeat
            };

            var seedMaterial = new Material { Name = materialName };
            if (!seedMaterial.SetBitmapTexture(texture))
            {
                throw new InvalidOperationException(
                    "Rhino could not configure bitmap texture '" +
                    System.IO.Path.GetFileName(fullTexturePath) + "'.");
            }
            // The name is set again on the render material because only the seed carried it. The
            // texture is configured without undo before Add, since the material is not yet in the
            // document.
            renderMaterial = RenderMaterial.CreateBasicMaterial(seedMaterial, doc);
            renderMaterial.Name = materialName;
            ConfigureMappedTexture(doc, renderMaterial, mappingChannel, persistentContent: false);
            doc.RenderMaterials.Add(renderMaterial);
        }

        // The conversion is asked not to generate textures. Find's true argument skips deleted
        // materials. A repeat call with the same name modifies the existing slot and returns the
        // same index, so the table never gains duplicates through this path.
        Material documentMaterial = renderMaterial.ToMaterial(RenderTexture.TextureGeneration.Disallow);
        documentMaterial.Name = materialName;
        int existingIndex = doc.Materials.Find(materialName, true);
        if (existingIndex >= 0)
        {
            if (!doc.Materials.Modify(documentMaterial, existingIndex, quiet: true))
            {
                throw new InvalidOperationException("Rhino could not refresh material '" + materialName + "'.");
            }
            return existingIndex;
        }

        int added = doc.Materials.Add(documentMaterial);
        if (added < 0)
        {
            throw new InvalidOperationException("Rhino could not create material '" + materialName + "'.");
        }
        return added;
    }

    /// <summary>
    /// Same work as EnsureImageMaterial, but returns the render material object rather than the
    /// document material index; here the channel must be given explicitly.
    /// </summary>
    public static RenderMaterial EnsureImageRenderMaterial(
        RhinoDoc doc,
        string materialName,
        string textureFileName,
        int mappingChannel)
    {
        string texturePath = PluginAssets.MaterialPath(textureFileName);
        return EnsureImageRenderMaterialFromPath(doc, materialName, texturePath, mappingChannel);
    }

    public static RenderMaterial EnsureImageRenderMaterialFromPath(
        RhinoDoc doc,
        string materialName,
        string texturePath,
        int mappingChannel)
    {
        // The returned index is discarded; the render material is looked up again by
        // case-insensitive name, and the first match is returned.
        EnsureImageMaterialFromPath(doc, materialName, texturePath, mappingChannel);
        foreach (RenderMaterial renderMaterial in doc.RenderMaterials)
        {
            if (string.Equals(renderMaterial.Name, materialName, StringComparison.OrdinalIgnoreCase))
            {
                return renderMaterial;
            }
        }
        throw new InvalidOperationException("Rhino could not resolve render material '" + materialName + "'.");
    }

    /// <summary>
    /// Uses the same modify-or-add pattern as EnsureImageMaterialFromPath, but takes a given render
    /// material and lets the document material carry a different name from it.
    /// </summary>
    public static int EnsureRenderBackedDocumentMaterial(
        RhinoDoc doc,
        RenderMaterial renderMaterial,
        string documentMaterialName)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(renderMaterial);
        Material documentMaterial = renderMaterial.ToMaterial(RenderTexture.TextureGeneration.Disallow);
        documentMaterial.Name = documentMaterialName;
        int existingIndex = doc.Materials.Find(documentMaterialName, true);
        if (existingIndex >= 0)
        {
            if (!doc.Materials.Modify(documentMaterial, existingIndex, quiet: true))
            {
                throw new InvalidOperationException("Rhino could not refresh material '" + documentMaterialName + "'.");
            }
            return existingIndex;
        }

        int addedIndex = doc.Materials.Add(documentMaterial);
        if (addedIndex < 0)
        {
            throw new InvalidOperationException("Rhino could not create material '" + documentMaterialName + "'.");
        }
        return addedIndex;
    }

    /// <summary>
    /// Builds a planar mapping whose single tile spans uInches by vInches starting at origin. In a
    /// model in feet, scale is 1/12, so uInches 48 gives uModel 4. The negated comparisons also
    /// reject NaN.
    /// </summary>
    public static TextureMapping CreatePlanarMapping(
        RhinoDoc doc,
        Vector3d uAxis,
        Vector3d vAxis,
        double uInches,
        double vInches,
        Point3d? origin = null)
    {
        ArgumentNullException.ThrowIfNull(doc);
        double scale = InchesToModelUnits(doc);
        double uModel = uInches * scale;
        double vModel = vInches * scale;
        if (!(uModel > 0.0) || !(vModel > 0.0))
        {
            throw new InvalidOperationException("Native planar texture dimensions must be positive.");
        }

        Vector3d normalizedUAxis = uAxis;
        Vector3d normalizedVAxis = vAxis;
        // IsValid is checked first, so Unitize never runs on non-finite vectors; Unitize returns
        // false for zero length, and it unitizes the local copies.
        if (!normalizedUAxis.IsValid || !normalizedVAxis.IsValid || !normalizedUAxis.Unitize() || !normalizedVAxis.Unitize())
        {
            throw new InvalidOperationException("Native planar texture axes must be finite non-zero vectors.");
        }

        // V is made perpendicular to U only when their dot product exceeds 1e-8. For example,
        // U=(1,0,0) and V=(1,1,0) unitize to V=(0.707,0.707,0), which becomes (0,0.707,0) and then
        // (0,1,0). A V parallel to U leaves zero and throws.
        if (Math.Abs(Vector3d.Multiply(normalizedUAxis, normalizedVAxis)) > 1e-8)
        {
            normalizedVAxis -= Vector3d.Multiply(normalizedUAxis, normalizedVAxis) * normalizedUAxis;
            if (!normalizedVAxis.Unitize())
            {
                throw new InvalidOperationException("Native planar texture axes are parallel.");
            }
        }

        // When origin is null, the world origin is used; the plane's normal follows from U and V.
        var plane = new Plane(origin ?? Point3d.Origin, normalizedUAxis, normalizedVAxis);
        if (!plane.IsValid)
        {
            throw new InvalidOperationException("Rhino could not construct a native planar texture-mapping plane.");
        }

        // The depth along the normal is plus or minus one inch in model units, with a floor of
        // 1e-6.
        double normalDepth = Math.Max(scale, 1e-6);
        return TextureMapping.CreatePlaneMapping(
                   plane,
                   new Interval(0.0, uModel),
                   new Interval(0.0, vModel),
                   new Interval(-normalDepth, normalDepth))
               ?? throw new InvalidOperationException("Rhino could not create native planar texture mapping.");
    }

    /// <summary>
    /// Builds a capped box mapping centred on the geometry's bounding box. Each extent is split
    /// evenly about the centre; with inch model units, uInches 96 gives -48..48 along U.
    /// </summary>
    public static TextureMapping CreateBoxMapping(
        RhinoDoc doc,
        GeometryBase geometry,
        Vector3d uAxis,
        Vector3d vAxis,
        double uInches,
        double vInches,
        double wInches)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(geometry);
        double scale = InchesToModelUnits(doc);
        double uModel = uInches * scale;
        double vModel = vInches * scale;
        double wModel = wInches * scale;
        if (!(uModel > 0.0) || !(vModel > 0.0) || !(wModel > 0.0))
        {
            throw new InvalidOperationException("Native box texture dimensions must be positive.");
        }

        Vector3d normalizedUAxis = uAxis;
        Vector3d normalizedVAxis = vAxis;
        if (!normalizedUAxis.IsValid || !normalizedVAxis.IsValid || !normalizedUAxis.Unitize() || !normalizedVAxis.Unitize())
        {
            throw new InvalidOperationException("Native box texture axes must be finite non-zero vectors.");
        }

        // Unlike the planar builder, V is always orthogonalised against U here, with no tolerance
        // check first.
        normalizedVAxis -= Vector3d.Multiply(normalizedUAxis, normalizedVAxis) * normalizedUAxis;
        if (!normalizedVAxis.Unitize())
        {
            throw new InvalidOperationException("Native box texture axes are parallel.");
        }

        // If the bounding box is invalid, the world origin is used as the centre.
        BoundingBox bbox = geometry.GetBoundingBox(true);
        Point3d center = bbox.IsValid ? bbox.Center : Point3d.Origin;
        var plane = new Plane(center, normalizedUAxis, normalizedVAxis);
        if (!plane.IsValid)
        {
            throw new InvalidOperationException("Rhino could not construct a native box texture-mapping plane.");
        }

        return TextureMapping.CreateBoxMapping(
                   plane,
                   new Interval(-0.5 * uModel, 0.5 * uModel),
                   new Interval(-0.5 * vModel, 0.5 * vModel),
                   new Interval(-0.5 * wModel, 0.5 * wModel),
                   capped: true)
               ?? throw new InvalidOperationException("Rhino could not create native box texture mapping.");
    }

    /// <summary>
    /// Chooses grain axes from grainMode, which is trimmed and upper-cased so " xz" matches "XZ".
    /// "Y" ignores the angle, giving U along Y and V along Z. For "XZ" at angle 0, U=(1,0,0) and
    /// V=U×Y=(0,0,1). yzProfile is consulted only after "Y" and "XZ" fail, so it never overrides
    /// them. For "YZ" at angle 0, U=(0,1,0) and V=X×U=(0,0,1).
    /// </summary>
    public static TextureMapping CreateLumberMapping(
        RhinoDoc doc,
        GeometryBase geometry,
        string grainMode,
        double grainAngleRadians,
        bool yzProfile = false)
    {
        string normalizedMode = grainMode.Trim().ToUpperInvariant();
        Vector3d uAxis;
        Vector3d vAxis;
        if (normalizedMode == "Y")
        {
            uAxis = Vector3d.YAxis;
            vAxis = Vector3d.ZAxis;
        }
        else if (normalizedMode == "XZ")
        {
            if (!double.IsFinite(grainAngleRadians))
            {
                throw new InvalidOperationException("Native lumber grain angle is not finite.");
            }
            uAxis = new Vector3d(
                Math.Cos(grainAngleRadians),
                0.0,
                Math.Sin(grainAngleRadians));
            vAxis = Vector3d.CrossProduct(uAxis, Vector3d.YAxis);
        }
        else if (normalizedMode == "YZ" || yzProfile)
        {
            if (!double.IsFinite(grainAngleRadians))
            {
                throw new InvalidOperationException("Native lumber grain angle is not finite.");
            }
            uAxis = new Vector3d(
                0.0,
                Math.Cos(grainAngleRadians),
                Math.Sin(grainAngleRadians));
            vAxis = Vector3d.CrossProduct(Vector3d.XAxis, uAxis);
        }
        else
        {
            throw new InvalidOperationException("Unsupported native lumber grain mode '" + grainMode + "'.");
        }

        // The U extent is the lumber length, and both V and W use the lumber width.
        return CreateBoxMapping(
            doc,
            geometry,
            uAxis,
            vAxis,
            CommonTrussRhinoPresentation.LumberTextureLengthInches,
            CommonTrussRhinoPresentation.LumberTextureWidthInches,
            CommonTrussRhinoPresentation.LumberTextureWidthInches);
    }

    /// <summary>
    /// Failure throws, so whenever the method returns, the value is true.
    /// </summary>
    public static bool ApplyMapping(
        RhinoDoc doc,
        RhinoObject obj,
        int channel,
        TextureMapping mapping)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(obj);
        ArgumentNullException.ThrowIfNull(mapping);
        if (!doc.Objects.ModifyTextureMapping(obj, channel, mapping))
        {
            throw new InvalidOperationException(
                $"Rhino could not persist native texture mapping channel {channel} for '{obj.Attributes.Name}'.");
        }
        return true;
    }

    /// <summary>
    /// Returns model units per inch; millimetres give 25.4. Zero, negative, NaN and infinite scales
    /// are all rejected.
    /// </summary>
    public static double InchesToModelUnits(RhinoDoc doc)
    {
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);
        if (!(scale > 0.0) || !double.IsFinite(scale))
        {
            throw new InvalidOperationException(
                "Unsupported Rhino model unit system for native texture mapping: " +
                doc.ModelUnitSystem + ".");
        }
        return scale;
    }

    /// <summary>
    /// Works on the texture in the diffuse child slot and throws if there is none.
    /// </summary>
    private static void ConfigureMappedTexture(
        RhinoDoc doc,
        RenderMaterial renderMaterial,
        int mappingChannel,
        bool persistentContent)
    {
        RenderTexture? mappedTexture =
            renderMaterial.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Diffuse);
        if (mappedTexture is null)
        {
            throw new InvalidOperationException(
                "Rhino could not resolve mapped texture for '" + renderMaterial.Name + "'.");
        }

        const RenderContent.ChangeContexts changeContext = RenderContent.ChangeContexts.Program;
        // The undo helper exists only for content already in the document. ModifyContent is called
        // before the edits so the prior state is captured; a null using variable is allowed.
        using var undo = persistentContent ? new ContentUndoHelper(doc) : null;
        if (persistentContent)
        {
            undo!.ModifyContent(mappedTexture);
        }

        // Repeat is unlocked, then set to 1 on every axis, and rotation is cleared, so tile size
        // and orientation come only from the object's texture mapping.
        mappedTexture.BeginChange(changeContext);
        mappedTexture.SetProjectionMode(TextureProjectionMode.MappingChannel, changeContext);
        mappedTexture.SetMappingChannel(mappingChannel, changeContext);
        mappedTexture.SetRepeatLocked(false, changeContext);
        mappedTexture.SetRepeat(new Vector3d(1.0, 1.0, 1.0), changeContext);
        mappedTexture.SetRotation(Vector3d.Zero, changeContext);
        mappedTexture.EndChange();
    }
}
