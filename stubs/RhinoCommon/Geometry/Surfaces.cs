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

        internal IEnumerable<List<Point3d>> Loops() => Holes.Prepend(Ring0);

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
        internal List<List<Point3d>> UncappedLoops = []; // closed boundary loops not yet capped
        internal bool Solid;

        internal Brep() { }

        public BrepFaceList Faces => new(FaceList);

        public bool IsSolid => Solid;

        public override bool IsValid => FaceList.Count > 0 && FaceList.All(f => f.IsValid);

        /// <summary>Caps each planar uncapped loop with a face; solid when every loop was capped. Null when there is
        /// no planar loop to cap.</summary>
        public Brep CapPlanarHoles(double tolerance)
        {
            var planar = UncappedLoops.Where(loop => Planes.TryFit(loop, tolerance, out _)).ToList();
            if (planar.Count == 0) return null;
            var capped = (Brep)Duplicate();
            capped.UncappedLoops = UncappedLoops.Except(planar).Select(loop => new List<Point3d>(loop)).ToList();
            capped.FaceList.AddRange(planar.Select(loop => new BrepFace(loop)));
            capped.Solid = capped.UncappedLoops.Count == 0;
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

        /// <summary>The inputs' faces joined along shared edges: one Brep per connected group, solid when each
        /// edge of its faces is covered once by other faces' edges (collinear pieces within the tolerance).</summary>
        public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
        {
            var faces = brepsToJoin?.Where(b => b is not null).SelectMany(b => b.FaceList).Select(f => (BrepFace)f.Duplicate()).ToList() ?? [];
            if (faces.Count == 0) return [];
            double tol = Math.Max(tolerance, RhinoMath.ZeroTolerance);
            var edges = faces.Select(f => f.Loops().SelectMany(Segments).ToList()).ToList();
            int[] group = Enumerable.Range(0, faces.Count).ToArray();
            int Root(int i) => group[i] == i ? i : group[i] = Root(group[i]);
            var open = new bool[faces.Count];
            for (int i = 0; i < faces.Count; i++)
                foreach (var (a, b) in edges[i])
                {
                    double covered = 0.0;
                    for (int j = 0; j < faces.Count; j++)
                    {
                        if (j == i) continue;
                        double shared = edges[j].Sum(e => Overlap(a, b, e.A, e.B, tol));
                        if (shared > tol) group[Root(j)] = Root(i);
                        covered += shared;
                    }
                    open[i] |= Math.Abs(covered - a.DistanceTo(b)) > tol;
                }

            return Enumerable.Range(0, faces.Count).GroupBy(Root).Select(g =>
            {
                var joined = new Brep { Solid = g.All(i => !open[i]) };
                joined.FaceList.AddRange(g.Select(i => faces[i]));
                return joined;
            }).ToArray();
        }

        private static IEnumerable<(Point3d A, Point3d B)> Segments(List<Point3d> loop) =>
            loop.Zip(loop.Skip(1).Append(loop[0])).Where(s => s.First.DistanceTo(s.Second) > 0.0);

        // Length of segment c-d lying along segment a-b (both points of c-d on a-b's line within tol).
        private static double Overlap(Point3d a, Point3d b, Point3d c, Point3d d, double tol)
        {
            Vector3d dir = b - a;
            double length = dir.Length;
            dir.Unitize();
            double tc = (c - a) * dir, td = (d - a) * dir;
            if ((a + dir * tc).DistanceTo(c) > tol || (a + dir * td).DistanceTo(d) > tol) return 0.0;
            return Math.Max(0.0, Math.Min(length, Math.Max(tc, td)) - Math.Max(0.0, Math.Min(tc, td)));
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
                    brep.UncappedLoops = [[.. rings[0]], [.. rings[^1]]];
                }
            }
            return brep;
        }

        internal override IEnumerable<Point3d> DefiningPoints() => FaceList.SelectMany(f => f.DefiningPoints());

        internal override void Apply(Transform xform)
        {
            foreach (BrepFace face in FaceList) face.Apply(xform);
            UncappedLoops = UncappedLoops.Select(loop => Moved(loop, xform)).ToList();
        }

        internal override void CopyOwnData()
        {
            FaceList = FaceList.Select(f => (BrepFace)f.Duplicate()).ToList();
            UncappedLoops = UncappedLoops.Select(loop => new List<Point3d>(loop)).ToList();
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
