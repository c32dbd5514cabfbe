// Stand-in for RhinoCommon: Rhino.Geometry.Mesh and its lists in Rhino.Geometry.Collections (vertices and faces
// are kept; IsClosed is computed; normals, Unweld and Compact change nothing that the stand-in reads).
#nullable disable // like RhinoCommon, the API carries no nullable annotations
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList();
            Faces = new MeshFaceList();
            FaceNormals = new MeshFaceNormalList(this);
            Normals = new MeshVertexNormalList(this);
        }

        public MeshVertexList Vertices { get; private set; }
        public MeshFaceList Faces { get; private set; }
        public MeshFaceNormalList FaceNormals { get; private set; }
        public MeshVertexNormalList Normals { get; private set; }

        public override bool IsValid
            => Faces.Items.Count > 0 && base.IsValid
               && Faces.Items.All(f => f.All(i => i >= 0 && i < Vertices.Points.Count));

        /// <summary>True when every edge (vertices compared by position) is shared by exactly two faces.</summary>
        public bool IsClosed
        {
            get
            {
                if (!IsValid) return false;
                var ids = new Dictionary<(double, double, double), int>();
                int Id(int vertex)
                {
                    Point3d p = Vertices.Points[vertex];
                    (double, double, double) key = (p.X, p.Y, p.Z);
                    if (!ids.TryGetValue(key, out int id)) ids[key] = id = ids.Count;
                    return id;
                }

                var edges = new Dictionary<(int, int), int>();
                foreach (int[] face in Faces.Items)
                {
                    for (int k = 0; k < face.Length; k++)
                    {
                        int a = Id(face[k]), b = Id(face[(k + 1) % face.Length]);
                        if (a == b) continue;
                        (int, int) edge = a < b ? (a, b) : (b, a);
                        edges[edge] = edges.GetValueOrDefault(edge) + 1;
                    }
                }
                return edges.Count > 0 && edges.Values.All(n => n == 2);
            }
        }

        /// <summary>
        /// Returns true and removes nothing, unlike RhinoCommon, whose Compact drops unreferenced
        /// vertices and reindexes faces, so unused vertices stay in Vertices here.
        /// </summary>
        public bool Compact() => true;

        /// <summary>
        /// Leaves every vertex shared, unlike RhinoCommon, which gives faces meeting at an angle of
        /// at least the tolerance their own vertices along that edge, so vertex counts stay
        /// unchanged.
        /// </summary>
        public void Unweld(double angleToleranceRadians, bool modifyNormals) { }

        internal override IEnumerable<Point3d> DefiningPoints() => Vertices.Points;

        internal override void Apply(Transform xform) => Vertices.Points = Moved(Vertices.Points, xform);

        internal override void CopyOwnData()
        {
            Vertices = new MeshVertexList { Points = [.. Vertices.Points] };
            Faces = new MeshFaceList { Items = Faces.Items.Select(f => (int[])f.Clone()).ToList() };
            FaceNormals = new MeshFaceNormalList(this);
            Normals = new MeshVertexNormalList(this);
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        internal List<Point3d> Points = [];

        internal MeshVertexList() { }

        public int Count => Points.Count;

        public int Add(double x, double y, double z)
        {
            Points.Add(new Point3d(x, y, z));
            return Points.Count - 1;
        }
    }

    public class MeshFaceList
    {
        internal List<int[]> Items = [];

        internal MeshFaceList() { }

        public int AddFace(int vertex1, int vertex2, int vertex3) => Add([vertex1, vertex2, vertex3]);

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => Add([vertex1, vertex2, vertex3, vertex4]);

        private int Add(int[] face)
        {
            Items.Add(face);
            return Items.Count - 1;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh _mesh;

        internal MeshFaceNormalList(Mesh mesh) => _mesh = mesh;

        public bool ComputeFaceNormals() => _mesh.Faces.Items.Count > 0;
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh _mesh;

        internal MeshVertexNormalList(Mesh mesh) => _mesh = mesh;

        public bool ComputeNormals() => _mesh.Faces.Items.Count > 0;
    }
}
