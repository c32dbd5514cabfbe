// Stand-in for RhinoCommon: Rhino.DocObjects objects and their data (RhinoObject, InstanceObject,
// InstanceDefinition, ObjectAttributes, ObjRef, ObjectType and the colour/material source enums).
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using System.Drawing;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime;

namespace Rhino.DocObjects;

/// <summary>
/// Document objects and their attributes are held as plain in-memory data: RhinoObject.Create wraps
/// a block reference's geometry in an InstanceObject, which looks up its definition by the id in
/// that geometry, and Duplicate copies user strings and per-channel mappings into new dictionaries.
/// ObjectType here has only None and AnyObject, unlike RhinoCommon, which defines a flag for each
/// kind of geometry.
/// </summary>
[Flags]
public enum ObjectType : uint
{
    None = 0,
    AnyObject = 0xFFFFFFFF
}

public enum ObjectColorSource
{
    ColorFromLayer = 0,
    ColorFromObject = 1,
    ColorFromMaterial = 2,
    ColorFromParent = 3
}

public enum ObjectMaterialSource
{
    MaterialFromLayer = 0,
    MaterialFromObject = 1,
    MaterialFromParent = 3
}

public class ObjectAttributes : CommonObject
{
    private Dictionary<string, string> _userStrings = new();
    internal Dictionary<int, TextureMapping> Mappings = new(); // texture mapping per channel

    public ObjectAttributes() { }

    public string Name { get; set; } = "";
    public int LayerIndex { get; set; }
    public int MaterialIndex { get; set; } = -1;
    public ObjectMaterialSource MaterialSource { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public int WireDensity { get; set; } = 1;

    /// <summary>Stores a user string; a null value removes the key.</summary>
    public bool SetUserString(string key, string value)
    {
        if (key is null) return false;
        if (value is null) _userStrings.Remove(key);
        else _userStrings[key] = value;
        return true;
    }

    /// <summary>The user string for the key, or null when there is none.</summary>
    public string GetUserString(string key) => key is not null && _userStrings.TryGetValue(key, out string value) ? value : null;

    public ObjectAttributes Duplicate()
    {
        var copy = (ObjectAttributes)MemberwiseClone();
        copy._userStrings = new Dictionary<string, string>(_userStrings);
        copy.Mappings = new Dictionary<int, TextureMapping>(Mappings);
        return copy;
    }
}

public class RhinoObject
{
    internal RhinoObject(Guid id, GeometryBase geometry, ObjectAttributes attributes)
    {
        Id = id;
        Geometry = geometry;
        Attributes = attributes;
    }

    public Guid Id { get; }
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; internal set; }

    /// <summary>The object that holds the geometry: an InstanceObject for a block reference.</summary>
    internal static RhinoObject Create(Guid id, GeometryBase geometry, ObjectAttributes attributes)
        => geometry is InstanceReferenceGeometry
            ? new InstanceObject(id, geometry, attributes)
            : new RhinoObject(id, geometry, attributes);
}

public class InstanceObject : RhinoObject
{
    internal InstanceObject(Guid id, GeometryBase geometry, ObjectAttributes attributes) : base(id, geometry, attributes) { }

    private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)Geometry;

    public InstanceDefinition InstanceDefinition => RhinoDoc.FindDefinition(Reference.DefinitionId);

    public Transform InstanceXform => Reference.Xform;
}

public class InstanceDefinition
{
    internal List<RhinoObject> Objects = [];
    internal string Description = "";

    internal InstanceDefinition(int index, string name) { Index = index; Name = name; }

    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; }
    public string Name { get; internal set; }
    public bool IsDeleted { get; internal set; }

    public RhinoObject[] GetObjects() => Objects.ToArray();
}

public class ObjRef
{
    private readonly RhinoObject _object;

    internal ObjRef(RhinoObject obj) => _object = obj;

    public RhinoObject Object() => _object;
}
