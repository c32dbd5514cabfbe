namespace BriroLor.Core.CommonTruss;

/// <summary>
/// Roof sheathing for an active roof return: a slab on each return roof plane, on each hip end of
/// a HIP return and, when the return reshapes the main roof, on each main slope cut back along the
/// return hips (the main-roof sheathing calculator builds nothing in that case).
/// </summary>
public static class CommonTrussRoofReturnSheathingCalculator
{
    private const double Epsilon = 1e-9;

    public static CommonTrussRoofReturnSheathingPlan Calculate(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions returnOptions,
        CommonTrussRoofReturnPlan returnPlan,
        CommonTrussRoofSheathingOptions options)
    {
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(options);
        if (envelope.AdvancedEnabled != options.AdvancedEnabled)
        {
            throw new CommonTrussCalculationException(
                "The roof-sheathing options do not match the Common/Fink roof-envelope Advanced state.");
        }
        if (!IsActive(parameters, arrayPlan, envelope, returnOptions, returnPlan) || !options.RoofSheathingEnabled)
        {
            return new CommonTrussRoofReturnSheathingPlan
            {
                Enabled = false,
                MainRoofRequiresShaping = false,
                ThicknessInches = 0.0,
                MaterialId = "NONE",
                ReturnSolids = [],
                MainSolids = []
            };
        }
        // Same thickness and material rules as the main-roof sheathing.
        if (!double.IsFinite(options.ThicknessInches) || options.ThicknessInches <= Epsilon)
        {
            throw new CommonTrussCalculationException("Roof sheathing thickness must be greater than zero.");
        }
        if (!options.MaterialId.StartsWith("mdkmat_", StringComparison.OrdinalIgnoreCase)
            && options.MaterialId is not ("OSB" or "OSB_HORZ" or "PLY" or "PLY_HORZ"))
        {
            throw new CommonTrussCalculationException("Unsupported Common/Fink roof sheathing material.");
        }

        var (returnFaces, mainFaces) = Faces(parameters, arrayPlan, envelope, returnPlan, 0.0, 0.0, 0.0);
        return new CommonTrussRoofReturnSheathingPlan
        {
            Enabled = true,
            MainRoofRequiresShaping = returnPlan.MainRoofRequiresShaping,
            ThicknessInches = options.ThicknessInches,
            MaterialId = options.MaterialId,
            ReturnSolids = returnFaces.Select(face => Solid(face, options)).ToArray(),
            MainSolids = mainFaces.Select(face => Solid(face, options)).ToArray()
        };
    }

    private static CommonTrussRoofReturnSheathingSolidSpec Solid(Face face, CommonTrussRoofSheathingOptions options) => new()
    {
        Name = "SHEATHING_" + face.Name,
        Kind = face.Kind,
        Side = face.Side,
        Location = face.Location,
        MaterialId = options.MaterialId,
        Base = face.Base,
        Extrusion = Scale(face.Normal, options.ThicknessInches),
        SlopeAxis = face.SlopeAxis,
        TransverseAxis = face.TransverseAxis
    };

    /// <summary>
    /// One planar roof face: the outline lies on the face plane and Normal is its unit outward
    /// normal; SlopeAxis runs up the slope and TransverseAxis level along the face.
    /// </summary>
    internal readonly record struct Face(
        string Name,
        string Kind,
        string Side,
        string Location,
        IReadOnlyList<CommonTrussRoofReturnPoint3> Base,
        CommonTrussRoofReturnVector3 Normal,
        CommonTrussRoofReturnVector3 SlopeAxis,
        CommonTrussRoofReturnVector3 TransverseAxis);

    /// <summary>
    /// False for an inactive return. Throws when the return options, return plan, envelope and
    /// array describe different roofs.
    /// </summary>
    internal static bool IsActive(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnOptions returnOptions,
        CommonTrussRoofReturnPlan returnPlan)
    {
        ArgumentNullException.ThrowIfNull(parameters);
        ArgumentNullException.ThrowIfNull(arrayPlan);
        ArgumentNullException.ThrowIfNull(envelope);
        ArgumentNullException.ThrowIfNull(returnOptions);
        ArgumentNullException.ThrowIfNull(returnPlan);
        bool enabled = returnOptions.AdvancedEnabled && returnOptions.Enabled;
        if (enabled != returnPlan.Enabled ||
            (enabled && !string.Equals(returnOptions.ReturnType, returnPlan.ReturnType, StringComparison.Ordinal)))
        {
            throw new CommonTrussCalculationException("The Roof Return options do not match the Roof Return plan.");
        }
        if (!enabled)
        {
            return false;
        }
        if (Math.Abs(parameters.SpanInches - envelope.SpanInches) > Epsilon ||
            Math.Abs(arrayPlan.ArrayLengthInches - envelope.BuildingLengthInches) > Epsilon ||
            Math.Abs(arrayPlan.PlyInches - envelope.PlyInches) > Epsilon)
        {
            throw new CommonTrussCalculationException("The Roof Return covering received incompatible Common/Fink envelope/array data.");
        }
        return true;
    }

    /// <summary>
    /// Builds the covering faces of an active return. lift raises every face along its normal
    /// (the support offset of a covering laid over sheathing or battens), eaveExtension pushes
    /// the eave edges out along the slope and gableExtension pushes the main roof's gable edges
    /// out along the building. Work is done per side in plan coordinates u (inward from the
    /// structural tail along the span) and v (inward from the return's outer edge along the
    /// building); main slope z = tailZ + u·tan(φ), return plane z = tailZ + tcy4mod + v·tan(φ3),
    /// and the hips lie where the two meet.
    /// </summary>
    internal static (IReadOnlyList<Face> Return, IReadOnlyList<Face> Main) Faces(
        CommonTrussParameters parameters,
        CommonTrussArrayPlan arrayPlan,
        CommonTrussRoofEnvelopeResult envelope,
        CommonTrussRoofReturnPlan plan,
        double lift,
        double eaveExtension,
        double gableExtension)
    {
        double tanM = envelope.TanPhi;
        double sinM = envelope.SinPhi;
        double cosM = envelope.CosPhi;
        double tanR = Math.Tan(plan.Phi3Radians);
        double sinR = Math.Sin(plan.Phi3Radians);
        double cosR = Math.Cos(plan.Phi3Radians);
        double ext = plan.ExtensionInches;
        double end = plan.LengthInches;
        double ply = arrayPlan.PlyInches;
        bool hip = plan.ReturnType == "HIP";
        // The front return's outer edge lies one ply outside the extension; the back one mirrors it
        // about the middle of the array, as the return framing does.
        var locations = new List<(string Name, double YOuter, double Sign, double YCover)>
        {
            ("FRONT", -ext - ply, 1.0, envelope.RoofCoveringFrontYInches - gableExtension)
        };
        if (arrayPlan.GableMode != "FRONT")
        {
            locations.Add(("BACK", arrayPlan.ArrayLengthInches - ply + ext, -1.0, envelope.RoofCoveringBackYInches + gableExtension));
        }
        // A FULL return is one plane across the gable at the left tail's height.
        double leftReturnBaseZ = envelope.LeftStructuralUpperTail.Z + plan.Tcy4ModInches;
        var sides = new[]
        {
            new SidePlane("LEFT", 1.0, envelope.LeftStructuralUpperTail, leftReturnBaseZ),
            new SidePlane("RIGHT", -1.0, envelope.RightStructuralUpperTail,
                hip ? envelope.RightStructuralUpperTail.Z + plan.Tcy4RModInches : leftReturnBaseZ)
        };
        double liftM = lift / cosM;
        double liftR = lift / cosR;
        double uEave = -envelope.FasciaHorizontalExtensionInches - lift * sinM - eaveExtension * cosM;
        double zM(SidePlane s, double u) => s.Tail.Z + u * tanM + liftM;
        double zR(SidePlane s, double v) => s.ReturnBaseZ + v * tanR + liftR;
        double hipU(SidePlane s, double v) => (zR(s, v) - s.Tail.Z - liftM) / tanM;
        double vEave(SidePlane s) => (zM(s, uEave) - s.ReturnBaseZ - liftR) / tanR;
        CommonTrussRoofReturnPoint3 At(SidePlane s, (string Name, double YOuter, double Sign, double YCover) l, double u, double v, double z)
            => new(s.Tail.X + s.Sign * u, l.YOuter + l.Sign * v, z);

        var returnFaces = new List<Face>();
        foreach (var l in locations)
        {
            var transverse = new CommonTrussRoofReturnVector3(1.0, 0.0, 0.0);
            var normalR = new CommonTrussRoofReturnVector3(0.0, -l.Sign * sinR, cosR);
            var slopeR = new CommonTrussRoofReturnVector3(0.0, l.Sign * cosR, sinR);
            if (!hip)
            {
                SidePlane left = sides[0], right = sides[1];
                returnFaces.Add(Checked(new Face("RETURN_ROOF_FULL_" + l.Name, "RETURN_ROOF", "FULL", l.Name,
                [
                    At(left, l, uEave, vEave(left), zR(left, vEave(left))),
                    At(right, l, uEave, vEave(right), zR(right, vEave(right))),
                    At(right, l, hipU(right, ext), ext, zR(right, ext)),
                    At(left, l, hipU(left, ext), ext, zR(left, ext))
                ], normalR, slopeR, transverse)));
                continue;
            }
            foreach (var s in sides)
            {
                // The end hip runs at 45 degrees in plan from the outer edge at the return's end to
                // the wall line, so the end plane meets the return plane where v = end - u.
                double vE = vEave(s);
                returnFaces.Add(Checked(new Face($"RETURN_ROOF_{s.Name}_{l.Name}", "RETURN_ROOF", s.Name, l.Name,
                [
                    At(s, l, uEave, vE, zR(s, vE)),
                    At(s, l, end - vE, vE, zR(s, vE)),
                    At(s, l, end - ext, ext, zR(s, ext)),
                    At(s, l, hipU(s, ext), ext, zR(s, ext))
                ], normalR, slopeR, transverse)));
                returnFaces.Add(Checked(new Face($"RETURN_HIP_END_{s.Name}_{l.Name}", "RETURN_HIP_END", s.Name, l.Name,
                [
                    At(s, l, end - vE, vE, zR(s, vE)),
                    At(s, l, end - vE, ext, zR(s, vE)),
                    At(s, l, end - ext, ext, zR(s, ext))
                ], new(s.Sign * sinR, 0.0, cosR), new(-s.Sign * cosR, 0.0, sinR), new(0.0, 1.0, 0.0))));
            }
        }

        var mainFaces = new List<Face>();
        if (plan.MainRoofRequiresShaping)
        {
            foreach (var s in sides)
            {
                double uRidge = s.Sign * (envelope.UpperRoofRidge.X - s.Tail.X) - lift * sinM;
                var outline = new List<CommonTrussRoofReturnPoint3>();
                foreach (var l in locations)
                {
                    // Where the main covering stops short of the return's outer edge, the slope is
                    // carried out along the hip to that edge; otherwise its gable edge is straight.
                    double vCover = l.Sign * (l.YCover - l.YOuter);
                    double vE = vEave(s);
                    var corner = vCover > vE + Epsilon
                        ? new[] { (uEave, vE), (hipU(s, vCover), vCover), (uRidge, vCover) }
                        : new[] { (uEave, vCover), (uRidge, vCover) };
                    var points = corner.Select(p => At(s, l, p.Item1, p.Item2, zM(s, p.Item1)));
                    outline.AddRange(l.Name == "FRONT" ? points : points.Reverse());
                }
                if (locations.Count == 1)
                {
                    double yBack = envelope.RoofCoveringBackYInches;
                    outline.Add(new(s.Tail.X + s.Sign * uRidge, yBack, zM(s, uRidge)));
                    outline.Add(new(s.Tail.X + s.Sign * uEave, yBack, zM(s, uEave)));
                }
                mainFaces.Add(Checked(new Face("MAIN_ROOF_" + s.Name, "MAIN_ROOF", s.Name, "MAIN", outline,
                    new(-s.Sign * sinM, 0.0, cosM), new(s.Sign * cosM, 0.0, sinM), new(0.0, 1.0, 0.0))));
            }
        }
        return (returnFaces, mainFaces);
    }

    internal static CommonTrussRoofReturnVector3 Scale(CommonTrussRoofReturnVector3 v, double factor) =>
        new(v.X * factor, v.Y * factor, v.Z * factor);

    private readonly record struct SidePlane(string Name, double Sign, CommonTrussPoint2 Tail, double ReturnBaseZ);

    /// <summary>
    /// Rejects non-finite points and outlines that enclose no area (twice the area is the length
    /// of the summed vertex cross products).
    /// </summary>
    private static Face Checked(Face face)
    {
        double sx = 0.0, sy = 0.0, sz = 0.0;
        for (int i = 0; i < face.Base.Count; i++)
        {
            var a = face.Base[i];
            var b = face.Base[(i + 1) % face.Base.Count];
            if (!double.IsFinite(a.X) || !double.IsFinite(a.Y) || !double.IsFinite(a.Z))
            {
                throw new CommonTrussCalculationException($"Roof Return covering {face.Name} contains a non-finite point.");
            }
            sx += a.Y * b.Z - a.Z * b.Y;
            sy += a.Z * b.X - a.X * b.Z;
            sz += a.X * b.Y - a.Y * b.X;
        }
        if (Math.Sqrt(sx * sx + sy * sy + sz * sz) <= Epsilon)
        {
            throw new CommonTrussCalculationException($"Roof Return covering {face.Name} is degenerate.");
        }
        return face;
    }
}
