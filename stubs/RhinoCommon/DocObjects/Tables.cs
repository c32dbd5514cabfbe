// Stand-in for RhinoCommon: Rhino.DocObjects.Tables, the in-memory tables of a document (objects, layers,
// materials, instance definitions, dimension styles, views, strings). Tables keep copies of what they are given.
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using System.Collections;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects.Tables;

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    private readonly RhinoDoc _doc;
    private readonly List<RhinoObject> _objects = [];

    internal ObjectTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Adds a block reference; Guid.Empty when the definition does not exist or is deleted.</summary>
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes)
    {
        InstanceDefinition definition = _doc.InstanceDefinitions[instanceDefinitionIndex];
        if (definition is null || definition.IsDeleted) return Guid.Empty;
        var obj = RhinoObject.Create(
            Guid.NewGuid(),
            new InstanceReferenceGeometry(definition.Id, instanceXform),
            attributes?.Duplicate() ?? new ObjectAttributes());
        _objects.Add(obj);
        return obj.Id;
    }

    /// <summary>Adds a line (a LineCurve object) on the current layer.</summary>
    public Guid AddLine(Point3d from, Point3d to)
    {
        var obj = RhinoObject.Create(Guid.NewGuid(), new LineCurve(from, to), new ObjectAttributes { LayerIndex = _doc.Layers.CurrentLayerIndex });
        _objects.Add(obj);
        return obj.Id;
    }

    public RhinoObject FindId(Guid id) => _objects.Find(o => o.Id == id);

    public bool Delete(Guid objectId, bool quiet) => _objects.RemoveAll(o => o.Id == objectId) > 0;

    /// <summary>Swaps the object's geometry (a block reference becomes an InstanceObject); Id and attributes stay.</summary>
    public bool Replace(Guid objectId, GeometryBase geometry, bool ignoreModes)
    {
        int index = _objects.FindIndex(o => o.Id == objectId);
        if (index < 0 || geometry is null) return false;
        if (geometry is InstanceReferenceGeometry reference && _doc.InstanceDefinitions.FindById(reference.DefinitionId) is null) return false;
        _objects[index] = RhinoObject.Create(objectId, geometry.Duplicate(), _objects[index].Attributes);
        return true;
    }

    /// <summary>Gives the document's object (found by id) a copy of the new attributes; false when it is not in the document.</summary>
    public bool ModifyAttributes(RhinoObject obj, ObjectAttributes newAttributes, bool quiet)
    {
        RhinoObject target = obj is null ? null : FindId(obj.Id);
        if (target is null || newAttributes is null) return false;
        target.Attributes = newAttributes.Duplicate();
        return true;
    }

    /// <summary>Sets the texture mapping of a channel on the object (documents' objects and block objects alike).</summary>
    public bool ModifyTextureMapping(RhinoObject obj, int channel, TextureMapping mapping)
    {
        if (obj is null || mapping is null) return false;
        obj.Attributes.Mappings[channel] = mapping;
        return true;
    }

    internal bool References(Guid definitionId)
        => _objects.Any(o => o.Geometry is InstanceReferenceGeometry r && r.DefinitionId == definitionId);

    internal void DeleteReferences(Guid definitionId)
        => _objects.RemoveAll(o => o.Geometry is InstanceReferenceGeometry r && r.DefinitionId == definitionId);

    public IEnumerator<RhinoObject> GetEnumerator() => _objects.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class LayerTable
{
    private readonly List<Layer> _layers = [new Layer { Name = "Default" }];

    internal LayerTable() { }

    public int Count => _layers.Count;

    public int CurrentLayerIndex { get; internal set; }

    public Layer this[int index] => index >= 0 && index < _layers.Count ? _layers[index] : null;

    /// <summary>Adds a copy of the layer; -1 when its name is empty or already used.</summary>
    public int Add(Layer layer)
    {
        if (layer is null || string.IsNullOrWhiteSpace(layer.Name) || FindByFullPath(layer.Name, -1) >= 0) return -1;
        _layers.Add(layer.Duplicate());
        return _layers.Count - 1;
    }

    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        int index = _layers.FindIndex(l => string.Equals(l.FullPath, layerPath, StringComparison.OrdinalIgnoreCase));
        return index >= 0 ? index : notFoundReturnValue;
    }
}

public sealed class MaterialTable
{
    private readonly List<Material> _materials = [];

    internal MaterialTable() { }

    public Material this[int index] => index >= 0 && index < _materials.Count ? _materials[index] : null;

    /// <summary>Adds a copy of the material (given a new Id) and returns its index.</summary>
    public int Add(Material material)
    {
        if (material is null) return -1;
        Material copy = material.Duplicate();
        copy.Id = Guid.NewGuid();
        _materials.Add(copy);
        return _materials.Count - 1;
    }

    /// <summary>Index of the material with that name (ignoring case), or -1.</summary>
    public int Find(string materialName, bool ignoreDeletedMaterials)
        => _materials.FindIndex(m => string.Equals(m.Name, materialName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Copies the settings into the material at the index; it keeps its Id.</summary>
    public bool Modify(Material newSettings, int materialIndex, bool quiet)
    {
        if (newSettings is null || materialIndex < 0 || materialIndex >= _materials.Count) return false;
        Material copy = newSettings.Duplicate();
        copy.Id = _materials[materialIndex].Id;
        _materials[materialIndex] = copy;
        return true;
    }
}

public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
{
    private readonly RhinoDoc _doc;
    private readonly List<InstanceDefinition> _definitions = [];

    internal InstanceDefinitionTable(RhinoDoc doc) => _doc = doc;

    /// <summary>Number of entries, deleted ones included (indices stay stable).</summary>
    public int Count => _definitions.Count;

    public InstanceDefinition this[int index] => index >= 0 && index < _definitions.Count ? _definitions[index] : null;

    /// <summary>Adds a definition holding copies of the geometry, moved so that basePoint becomes the block's origin,
    /// each with its attributes (default attributes where none are given). -1 when the name is empty or in use.</summary>
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        if (string.IsNullOrWhiteSpace(name) || Find(name) is not null || geometry is null) return -1;
        var definition = new InstanceDefinition(_definitions.Count, name) { Description = description ?? "" };
        Transform toOrigin = Transform.Translation(-basePoint.X, -basePoint.Y, -basePoint.Z);
        definition.Objects = MakeObjects(geometry, attributes, toOrigin);
        _definitions.Add(definition);
        return definition.Index;
    }

    /// <summary>The non-deleted definition with that name (ignoring case), or null.</summary>
    public InstanceDefinition Find(string instanceDefinitionName)
        => _definitions.Find(d => !d.IsDeleted && string.Equals(d.Name, instanceDefinitionName, StringComparison.OrdinalIgnoreCase));

    /// <summary>Renames the definition and sets its description; false when the new name is empty or used by another.</summary>
    public bool Modify(InstanceDefinition idef, string newName, string newDescription, bool quiet)
    {
        if (idef is null || idef.IsDeleted || this[idef.Index] != idef || string.IsNullOrWhiteSpace(newName)) return false;
        InstanceDefinition other = Find(newName);
        if (other is not null && other != idef) return false;
        idef.Name = newName;
        idef.Description = newDescription ?? "";
        return true;
    }

    /// <summary>Replaces the definition's objects with copies of the new geometry.</summary>
    public bool ModifyGeometry(int idefIndex, IEnumerable<GeometryBase> newGeometry, IEnumerable<ObjectAttributes> newAttributes)
    {
        InstanceDefinition definition = this[idefIndex];
        if (definition is null || definition.IsDeleted || newGeometry is null) return false;
        definition.Objects = MakeObjects(newGeometry, newAttributes, Transform.Identity);
        return true;
    }

    /// <summary>Marks the definition deleted. It fails while other definitions use it, and while document
    /// objects use it unless deleteReferences is set (which deletes the document's references first).</summary>
    public bool Delete(int idefIndex, bool deleteReferences, bool quiet)
    {
        InstanceDefinition definition = this[idefIndex];
        if (definition is null || definition.IsDeleted) return false;
        if (deleteReferences) _doc.Objects.DeleteReferences(definition.Id);
        bool nested = _definitions.Any(d => !d.IsDeleted && d.Objects.Any(o =>
            o.Geometry is InstanceReferenceGeometry r && r.DefinitionId == definition.Id));
        if (nested || _doc.Objects.References(definition.Id)) return false;
        definition.IsDeleted = true;
        definition.Objects = [];
        return true;
    }

    /// <summary>A name that no definition uses: root itself, else root followed by a two-digit number.</summary>
    public string GetUnusedInstanceDefinitionName(string root)
    {
        root = string.IsNullOrWhiteSpace(root) ? "Block" : root;
        if (Find(root) is null) return root;
        for (int n = 1; ; n++)
        {
            string name = $"{root} {n:00}";
            if (Find(name) is null) return name;
        }
    }

    internal InstanceDefinition FindById(Guid id) => _definitions.Find(d => d.Id == id);

    private static List<RhinoObject> MakeObjects(IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes, Transform xform)
    {
        var attributeList = attributes?.ToList() ?? [];
        var objects = new List<RhinoObject>();
        foreach (GeometryBase item in geometry)
        {
            if (item is null) continue;
            GeometryBase copy = item.Duplicate();
            copy.Apply(xform);
            ObjectAttributes attribute = objects.Count < attributeList.Count ? attributeList[objects.Count] : null;
            objects.Add(RhinoObject.Create(Guid.NewGuid(), copy, attribute?.Duplicate() ?? new ObjectAttributes()));
        }
        return objects;
    }

    public IEnumerator<InstanceDefinition> GetEnumerator() => _definitions.Where(d => !d.IsDeleted).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DimStyleTable
{
    internal DimStyleTable() { }

    public DimensionStyle Current { get; } = new DimensionStyle();
}

public sealed class ViewTable
{
    internal ViewTable() { }

    /// <summary>There is no viewport to redraw.</summary>
    public void Redraw() { }
}

public sealed class StringTable
{
    private readonly Dictionary<string, string> _values = new();

    internal StringTable() { }

    public string GetValue(string key) => key is not null && _values.TryGetValue(key, out string value) ? value : null;

    /// <summary>Sets the document string and returns the previous value (null when there was none).</summary>
    public string SetString(string key, string value)
    {
        if (key is null) return null;
        string previous = GetValue(key);
        if (value is null) _values.Remove(key);
        else _values[key] = value;
        return previous;
    }
}
