/*
 * Turns a roof-label plan into Rhino text entities, one per label spec, each paired with its spec
 * in a leaf. Build reads the document units and current annotation style once, then takes each
 * label's placement plane from LabelPlane, whose axes follow the roof pitch, side and label
 * rotation.
 */
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using BriroLor.Core.CommonTruss;

namespace BriroLor.Rhino.CommonTruss;

internal static class CommonTrussRoofLabelRhinoGeometry
{
    public static IReadOnlyList<CommonTrussRoofLabelRhinoLeaf> Build(
        RhinoDoc doc,
        CommonTrussRoofLabelPlan plan)
    {
        ArgumentNullException.ThrowIfNull(doc);
        ArgumentNullException.ThrowIfNull(plan);

        // An empty plan returns here, before a current annotation style is required, so it never
        // throws for a missing style.
        if (plan.Labels.Count == 0)
        {
            return [];
        }

        // Factor from inches to model units; every spec coordinate and text height is given in
        // inches and multiplied by it.
        double scale = RhinoMath.UnitScale(UnitSystem.Inches, doc.ModelUnitSystem);
        Font sourceFont = Font.FromQuartetProperties(plan.FontFamily, bold: false, italic: false);
        DimensionStyle style = doc.DimStyles.Current
            ?? throw new InvalidOperationException(
                "Rhino does not have a current annotation style for roof labels.");

        var leaves = new List<CommonTrussRoofLabelRhinoLeaf>(plan.Labels.Count);
        foreach (CommonTrussRoofLabelSpec label in plan.Labels)
        {
            Plane plane = LabelPlane(label, scale);
            TextEntity text = TextEntity.Create(label.Text, plane, style, false, 0, 0)
                ?? throw new InvalidOperationException(
                    $"Rhino could not create native roof-label text '{label.Text}'.");
            text.TextHeight = label.TextHeightInches * scale;
            // The height is already in model units, so a style scale of 1 keeps the text from
            // being enlarged a second time.
            text.DimensionScale = 1d;
            text.Justification = TextJustification.Center | TextJustification.Middle;
            text.Font = sourceFont;
            leaves.Add(new CommonTrussRoofLabelRhinoLeaf(label, text));
        }

        return leaves;
    }

    private static Plane LabelPlane(CommonTrussRoofLabelSpec spec, double scale)
    {
        double radians = spec.RoofPitchRadians;
        double horizontalComponent = Math.Cos(radians);
        double verticalComponent = Math.Sin(radians);
        bool left = string.Equals(spec.Side, "LEFT", StringComparison.OrdinalIgnoreCase);
        // Any side other than LEFT, in any letter case, takes the right-hand branch; the baseline
        // lies on the Y axis and the rise in the XZ plane, so they start perpendicular. Example: a
        // pitch with cosine 0.8 and sine 0.6 gives a LEFT rise of (0.8, 0, 0.6).
        Vector3d baseline = left
            ? new Vector3d(0, -1, 0)
            : new Vector3d(0, 1, 0);
        Vector3d rise = left
            ? new Vector3d(horizontalComponent, 0, verticalComponent)
            : new Vector3d(-horizontalComponent, 0, verticalComponent);

        double angle = spec.LabelRotationDegrees * Math.PI / 180d;
        if (Math.Abs(angle) > 1e-12)
        {
            double cos = Math.Cos(angle);
            double sin = Math.Sin(angle);
            Vector3d originalBaseline = baseline;
            Vector3d originalRise = rise;
            baseline = originalBaseline * cos + originalRise * sin;
            rise = originalRise * cos - originalBaseline * sin;
        }

        return new Plane(
            new Point3d(
                spec.XInches * scale,
                spec.YInches * scale,
                spec.ZInches * scale),
            baseline,
            rise);
    }
}
