/*
 * Checks the round trip of assembly data attached to a document object. Write stores a
 * TalbelixAssemblyData record, including a JSON element in its Parameters map, and TryRead
 * recovers it from the object as looked up again in the document. An object that never had data is
 * refused, with a null record and a non-blank error.
 */
using System.Text.Json;
using BriroLor.Core.Assemblies;
using BriroLor.Rhino.Persistence;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BriroLor.Tests.Plugin;

public class RhinoAssemblyDataStoreTests
{
    /// <summary>A block reference to an empty block: the stand-in document adds no other kind of object.</summary>
    private static RhinoObject AddObject(RhinoDoc doc)
    {
        // An empty block definition named PLAIN at the origin, placed once with the identity
        // transform; the object is then looked up by id so the test holds the document's own copy.
        int index = doc.InstanceDefinitions.Add("PLAIN", "", Point3d.Origin, Array.Empty<GeometryBase>(), Array.Empty<ObjectAttributes>());
        return doc.Objects.FindId(doc.Objects.AddInstanceObject(index, Transform.Identity, new ObjectAttributes()));
    }

    [Fact]
    public void Write_StoresTheRecordOnTheDocumentsObject_AndTryReadGivesItBack()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var obj = AddObject(doc);
        var data = new TalbelixAssemblyData { TrussFamily = "COMMON" };
        data.Parameters["commonTruss"] = JsonSerializer.SerializeToElement(new { trussType = "Howe" });

        Assert.True(RhinoAssemblyDataStore.Write(doc, obj, data));

        Assert.True(RhinoAssemblyDataStore.TryRead(doc.Objects.FindId(obj.Id), out var read, out var error));
        Assert.Null(error);
        Assert.Equal(data.AssemblyId, read!.AssemblyId);
        Assert.Equal("COMMON", read.TrussFamily);
        Assert.Equal("Howe", read.Parameters["commonTruss"].GetProperty("trussType").GetString());
    }

    [Fact]
    public void TryRead_RefusesAnObjectWithoutData()
    {
        var doc = RhinoDoc.CreateHeadless(null);

        Assert.False(RhinoAssemblyDataStore.TryRead(AddObject(doc), out var data, out var error));
        Assert.Null(data);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
