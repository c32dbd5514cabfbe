// Stand-in for RhinoCommon: Rhino.Geometry.InstanceReferenceGeometry (a block reference: definition id and
// transform) and Rhino.Geometry.TextEntity with TextJustification (text, plane and height; a rough box).
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using Rhino.DocObjects;

namespace Rhino.Geometry;

public class InstanceReferenceGeometry : GeometryBase
{
    internal Guid DefinitionId;
    internal Transform Xform;

    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
    {
        DefinitionId = instanceDefinitionId;
        Xform = transform;
    }

    public override bool IsValid => DefinitionId != Guid.Empty;

    /// <summary>The box of the definition's objects (nested blocks too) under this reference's transform.</summary>
    internal override BoundingBox BoxOf(Transform xform)
    {
        BoundingBox box = BoundingBox.Empty;
        InstanceDefinition definition = RhinoDoc.FindDefinition(DefinitionId);
        if (definition is null) return box;
        Transform placed = xform * Xform;
        foreach (RhinoObject obj in definition.Objects)
            box = box.Union(obj.Geometry.BoxOf(placed));
        return box;
    }

    internal override IEnumerable<Point3d> DefiningPoints() => [];

    internal override void Apply(Transform xform) => Xform = xform * Xform;
}

[Flags]
public enum TextJustification
{
    None = 0,
    Center = 2,
    Middle = 131072
}

public class TextEntity : GeometryBase
{
    internal string Text = "";
    internal Plane Plane;

    internal TextEntity() { }

    public Font Font { get; set; }
    public TextJustification Justification { get; set; }
    public double DimensionScale { get; set; } = 1.0;
    public double TextHeight { get; set; } = 1.0;

    /// <summary>Text on the plane, turned about the plane's normal by the rotation. Null without text or a valid plane.</summary>
    public static TextEntity Create(string text, Plane plane, DimensionStyle style, bool wrapped, double rectWidth, double rotationRadians)
    {
        if (text is null || !plane.IsValid) return null;
        if (rotationRadians != 0.0)
        {
            Transform turn = Rhino.Geometry.Transform.Rotation(rotationRadians, plane.ZAxis, plane.Origin);
            Point3d x = plane.Origin + plane.XAxis, y = plane.Origin + plane.YAxis;
            x.Transform(turn);
            y.Transform(turn);
            plane = new Plane(plane.Origin, x - plane.Origin, y - plane.Origin);
        }
        return new TextEntity { Text = text, Plane = plane };
    }

    public override bool IsValid => Plane.IsValid;

    /// <summary>A rough text box: 0.6 x height per character, one height per line, placed by the justification.</summary>
    internal override IEnumerable<Point3d> DefiningPoints()
    {
        string[] lines = Text.Split('\n');
        double height = TextHeight * DimensionScale;
        double w = 0.6 * height * lines.Max(l => l.Length), h = height * lines.Length;
        double x0 = Justification.HasFlag(TextJustification.Center) ? -0.5 * w : 0.0;
        double y0 = Justification.HasFlag(TextJustification.Middle) ? -0.5 * h : 0.0;
        return [Plane.PointAt(x0, y0, 0), Plane.PointAt(x0 + w, y0, 0), Plane.PointAt(x0 + w, y0 + h, 0), Plane.PointAt(x0, y0 + h, 0)];
    }

    internal override void Apply(Transform xform)
    {
        Point3d o = Plane.Origin, x = o + Plane.XAxis, y = o + Plane.YAxis;
        o.Transform(xform);
        x.Transform(xform);
        y.Transform(xform);
        TextHeight *= (x - o).Length;
        Plane = new Plane(o, x - o, y - o);
    }
}
