// Stand-in for RhinoCommon: Rhino.Geometry.Surface, Extrusion, Brep, BrepFace, LoftType and
// Rhino.Geometry.Collections.BrepFaceList. No kernel: a swept surface keeps its two point rings, a Brep keeps
// polygonal faces (side quads per profile segment, planar caps); no booleans, meshing or trimming.
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum LoftType
    {
        Normal = 0,
        Straight = 3
    }

    public abstract class Surface : GeometryBase
    {
        // A swept surface: the profile points (Ring0) and the same points moved along the sweep (Ring1).
        internal List<Point3d> Ring0 = [], Ring1 = [];
        internal bool Capped;

        internal Surface() { }

        public override bool IsValid => Ring0.Count >= 2 && base.IsValid;

        /// <summary>The surface swept by moving the profile along the direction (open ends are not capped).</summary>
        public static Surface CreateExtrusion(Curve profile, Vector3d direction)
        {
            if (profile is null || !profile.IsValid || !direction.IsValid || !(direction.Length > 0.0)) return null;
            return new SweptSurface { Ring0 = [.. profile.Points], Ring1 = profile.Points.Select(p => p + direction).ToList() };
        }

        public Brep ToBrep() => MakeBrep();

        internal virtual Brep MakeBrep() => Brep.FromRings([Ring0, Ring1], Capped, false);

        internal override IEnumerable<Point3d> DefiningPoints() => Ring0.Concat(Ring1);

        internal override void Apply(Transform xform)
        {
            Ring0 = Moved(Ring0, xform);
            Ring1 = Moved(Ring1, xform);
        }

        internal override void CopyOwnData()
        {
            Ring0 = [.. Ring0];
            Ring1 = [.. Ring1];
        }
    }

    internal sealed class SweptSurface : Surface { }

    public class Extrusion : Surface
    {
        internal Extrusion() { }

        /// <summary>The profile (projected onto the plane) swept along the plane's normal by height; the ends
        /// are capped when cap is set and the profile is closed. Null for an invalid profile, plane or height.</summary>
        public static Extrusion Create(Curve curve, Plane plane, double height, bool cap)
        {
            if (curve is null || !curve.IsValid || !plane.IsValid || !double.IsFinite(height) || height == 0.0) return null;
            Vector3d normal = plane.ZAxis, direction = normal * height;
            var profile = curve.Points.Select(p => p + normal * -((p - plane.Origin) * normal)).ToList();
            return new Extrusion
            {
                Ring0 = profile,
                Ring1 = profile.Select(p => p + direction).ToList(),
                Capped = cap && curve.IsClosed
            };
        }

        public Brep ToBrep(bool splitKinkyFaces) => MakeBrep();
    }

    public class BrepFace : Surface
    {
        // The outer loop is kept in Ring0; Holes are the inner loops.
        internal List<List<Point3d>> Holes = [];

        internal BrepFace(IEnumerable<Point3d> outer, IEnumerable<IEnumerable<Point3d>> holes = null)
        {
            Ring0 = outer.ToList();
            if (holes is not null) Holes = holes.Select(h => h.ToList()).ToList();
        }

        public int MaterialChannelIndex { get; set; }

        public void ClearMaterialChannelIndex() => MaterialChannelIndex = 0;

        internal override Brep MakeBrep()
        {
            var brep = new Brep();
            brep.FaceList.Add((BrepFace)Duplicate());
            return brep;
        }

        internal override void Apply(Transform xform)
        {
            base.Apply(xform);
            Holes = Holes.Select(h => Moved(h, xform)).ToList();
        }

        internal override void CopyOwnData()
        {
            base.CopyOwnData();
            Holes = Holes.Select(h => new List<Point3d>(h)).ToList();
        }
    }

    public class Brep : GeometryBase
    {
        internal List<BrepFace> FaceList = [];
        internal List<List<Point3d>> OpenLoops = []; // closed boundary loops not yet capped
        internal bool Solid;

        internal Brep() { }

        public BrepFaceList Faces => new(FaceList);

        public bool IsSolid => Solid;

        public override bool IsValid => FaceList.Count > 0 && FaceList.All(f => f.IsValid);

        /// <summary>Caps each planar open loop with a face; solid when every loop was capped. Null when there is
        /// no planar loop to cap.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var planar = OpenLoops.Where(loop => Planes.TryFit(loop, tolerance, out _)).ToList();
            if (planar.Count == 0) return null;
            var capped = (Brep)Duplicate();
            capped.OpenLoops = OpenLoops.Except(planar).Select(loop => new List<Point3d>(loop)).ToList();
            capped.FaceList.AddRange(planar.Select(loop => new BrepFace(loop)));
            capped.Solid = capped.OpenLoops.Count == 0;
            return capped;
        }

        public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance)
        {
            Point3d[] corners = [corner1, corner2, corner3, corner4];
            if (corners.Any(p => !p.IsValid)) return null;
            var brep = new Brep();
            brep.FaceList.Add(new BrepFace(corners.Append(corner1)));
            return brep;
        }

        /// <summary>One planar face from closed coplanar loops: the loop enclosing the largest area is the outer
        /// boundary, the others are holes. Null when a loop is open or the loops are not coplanar.</summary>
        public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            var loops = inputLoops?.Where(c => c is not null).ToList() ?? [];
            if (loops.Count == 0 || loops.Any(c => !c.IsValid || !c.IsClosed)) return null;
            if (!Planes.TryFit(loops.SelectMany(c => c.Points).ToList(), tolerance, out _)) return null;
            Curve outer = loops.MaxBy(c => Planes.Normal(c.Points).Length);
            var brep = new Brep();
            brep.FaceList.Add(new BrepFace(outer.Points, loops.Where(c => c != outer).Select(c => c.Points)));
            return [brep];
        }

        public static Brep[] CreatePlanarBreps(Curve inputLoop, double tolerance) => CreatePlanarBreps([inputLoop], tolerance);

        /// <summary>A ruled loft: quads between matching points of consecutive curves.</summary>
        public static Brep[] CreateFromLoft(IEnumerable<Curve> curves, Point3d start, Point3d end, LoftType loftType, bool closed)
        {
            var rings = curves?.Where(c => c is not null).Select(c => c.Points).ToList() ?? [];
            if (rings.Count < 2) return null;
            return [FromRings(rings, false, closed)];
        }

        /// <summary>One Brep carrying every face of the inputs, taken as one closed solid.</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var parts = brepsToJoin?.Where(b => b is not null).ToList() ?? [];
            if (parts.Count == 0) return [];
            var joined = new Brep { Solid = true };
            joined.FaceList.AddRange(parts.SelectMany(b => b.FaceList).Select(f => (BrepFace)f.Duplicate()));
            return [joined];
        }

        // Side quads between consecutive rings (and from the last back to the first when loftClosed). For closed
        // rings the two end rings are capped (a solid) or kept as open loops for CapPlanarHoles.
        internal static Brep FromRings(IReadOnlyList<List<Point3d>> rings, bool cap, bool loftClosed)
        {
            var brep = new Brep();
            int count = loftClosed ? rings.Count : rings.Count - 1;
            for (int r = 0; r < count; r++)
            {
                List<Point3d> a = rings[r], b = rings[(r + 1) % rings.Count];
                for (int i = 0; i + 1 < Math.Min(a.Count, b.Count); i++)
                {
                    if (a[i].DistanceTo(a[i + 1]) <= 0.0 && b[i].DistanceTo(b[i + 1]) <= 0.0) continue;
                    brep.FaceList.Add(new BrepFace([a[i], a[i + 1], b[i + 1], b[i], a[i]]));
                }
            }

            bool closedRings = rings.All(r => r.Count >= 4 && r[0].DistanceTo(r[^1]) <= RhinoMath.ZeroTolerance);
            if (closedRings && !loftClosed)
            {
                if (cap)
                {
                    brep.FaceList.Add(new BrepFace(rings[0]));
                    brep.FaceList.Add(new BrepFace(rings[^1]));
                    brep.Solid = true;
                }
                else
                {
                    brep.OpenLoops = [[.. rings[0]], [.. rings[^1]]];
                }
            }
            return brep;
        }

        internal override IEnumerable<Point3d> DefiningPoints() => FaceList.SelectMany(f => f.DefiningPoints());

        internal override void Apply(Transform xform)
        {
            foreach (BrepFace face in FaceList) face.Apply(xform);
            OpenLoops = OpenLoops.Select(loop => Moved(loop, xform)).ToList();
        }

        internal override void CopyOwnData()
        {
            FaceList = FaceList.Select(f => (BrepFace)f.Duplicate()).ToList();
            OpenLoops = OpenLoops.Select(loop => new List<Point3d>(loop)).ToList();
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList
    {
        private readonly List<BrepFace> _faces;

        internal BrepFaceList(List<BrepFace> faces) => _faces = faces;

        public int Count => _faces.Count;

        public BrepFace this[int index] => _faces[index];
    }
}
