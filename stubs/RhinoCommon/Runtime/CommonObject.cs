// Stand-in for RhinoCommon: Rhino.Runtime.CommonObject (base of geometry and attributes), Rhino.Runtime.InProcess
// (a marker, so that the namespace exists) and Rhino.Collections (RhinoList<T>, Point3dList).
namespace Rhino.Runtime
{
    /// <summary>Base of the objects that RhinoCommon backs with native memory; here there is none to free.</summary>
    public abstract class CommonObject : IDisposable
    {
        internal CommonObject() { }

        public virtual bool IsValid => true;

        public void Dispose() => GC.SuppressFinalize(this);
    }
}

namespace Rhino.Runtime.InProcess
{
    /// <summary>Marker: RhinoCore starts Rhino inside another process, which the stand-in never does.</summary>
    internal sealed class RhinoCore { }
}

namespace Rhino.Collections
{
    using System.Collections;

    public class RhinoList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;

        internal RhinoList() => Items = [];
        internal RhinoList(int initialCapacity) => Items = new List<T>(initialCapacity);

        public int Count => Items.Count;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public void Add(T item) => Items.Add(item);

        public IEnumerator<T> GetEnumerator() => Items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Point3dList : RhinoList<Rhino.Geometry.Point3d>
    {
        internal Point3dList() { }
        internal Point3dList(int initialCapacity) : base(initialCapacity) { }
    }
}
