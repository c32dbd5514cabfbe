// Stand-in for RhinoCommon: Rhino.RhinoDoc, a document held in memory (tables, unit system, tolerance).
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Render;

namespace Rhino;

public sealed class RhinoDoc
{
    private static readonly List<WeakReference<RhinoDoc>> Documents = [];

    private RhinoDoc()
    {
        Objects = new ObjectTable(this);
        InstanceDefinitions = new InstanceDefinitionTable(this);
    }

    /// <summary>A new document with no window. The template is not read: the document starts with one layer,
    /// "Default", in inches with an absolute tolerance of 0.001.</summary>
    public static RhinoDoc CreateHeadless(string file3dmTemplatePath)
    {
        var doc = new RhinoDoc();
        lock (Documents)
        {
            Documents.RemoveAll(r => !r.TryGetTarget(out _));
            Documents.Add(new WeakReference<RhinoDoc>(doc));
        }
        return doc;
    }

    public static RhinoDoc ActiveDoc { get; set; }

    public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Inches;
    public double ModelAbsoluteTolerance { get; set; } = 0.001;

    public ObjectTable Objects { get; }
    public LayerTable Layers { get; } = new();
    public MaterialTable Materials { get; } = new();
    public RenderMaterialTable RenderMaterials { get; } = new();
    public InstanceDefinitionTable InstanceDefinitions { get; }
    public DimStyleTable DimStyles { get; } = new();
    public ViewTable Views { get; } = new();
    public StringTable Strings { get; } = new();

    /// <summary>The definition with that id in any live document (block references carry only the id).</summary>
    internal static InstanceDefinition FindDefinition(Guid id)
    {
        lock (Documents)
        {
            foreach (WeakReference<RhinoDoc> reference in Documents)
                if (reference.TryGetTarget(out RhinoDoc doc) && doc.InstanceDefinitions.FindById(id) is { } definition)
                    return definition;
        }
        return null;
    }
}
