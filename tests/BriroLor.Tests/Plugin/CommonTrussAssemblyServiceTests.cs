/*
 * Builds common roof-truss assemblies on headless Rhino documents and checks what the Rhino side
 * stores and draws. Payload turns default parameters into a session with a rectangular placement
 * from Origin, span wide along X and length deep along Y, then asks the session for its assembly
 * payload. Create hands that payload to CommonTrussAssemblyService.Create and requires a block
 * instance back. The tests then read the assembly data from that instance, rebuild it with a wider
 * span, recover the placement from the block, and check that materials and tie blocks appear when
 * the settings turn them on.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Rhino.CommonTruss;
using BriroLor.Rhino.Persistence;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace BriroLor.Tests.Plugin;

/// <summary>
/// The roof job's build on a headless document in inches, from the defaults the command starts
/// with and the placement its three picks store (front-left corner at 100,50,10).
/// </summary>
[Collection(PlugInCollection.Name)]
public class CommonTrussAssemblyServiceTests
{
    private static readonly CommonPoint3 Origin = new(100, 50, 10);

    /// <summary>
    /// With the default span 288 and length 240 the corners are (100,50,10), (388,50,10),
    /// (388,290,10) and (100,290,10); span and length are also passed to SetPlacement beside the
    /// corners.
    /// </summary>
    private static CommonTrussAssemblyPayload Payload(GlobalSettings settings, string trussType, double span = 288, double length = 240)
    {
        CommonTrussParameters parameters = CommonTrussParameters.CreateDefaults(settings);
        parameters.TrussType = trussType;
        parameters.TrussName = "ROOF1";
        var session = new CommonTrussSession(CommonTrussSessionMode.Draw, parameters, CommonTrussLegacySections.CreateDefaults(settings));
        session.SetPlacement(new CommonTrussPlacementData
        {
            FrontLeft = new(Origin.X, Origin.Y, Origin.Z),
            FrontRight = new(Origin.X + span, Origin.Y, Origin.Z),
            RearRight = new(Origin.X + span, Origin.Y + length, Origin.Z),
            RearLeft = new(Origin.X, Origin.Y + length, Origin.Z)
        }, span, length);
        return session.CreateAssemblyPayload();
    }

    /// <summary>
    /// Fails the test on an empty Guid or when the id does not resolve to an InstanceObject, so a
    /// caller that gets a value back holds the placed block instance.
    /// </summary>
    private static InstanceObject Create(RhinoDoc doc, CommonTrussAssemblyPayload payload, GlobalSettings settings)
    {
        Guid id = CommonTrussAssemblyService.Create(doc, payload, settings);
        Assert.NotEqual(Guid.Empty, id);
        return Assert.IsType<InstanceObject>(doc.Objects.FindId(id));
    }

    /// <summary>
    /// Extent along X of the object's tight bounding box, the axis the span runs along in Payload.
    /// </summary>
    private static double Width(RhinoObject obj) => obj.Geometry.GetBoundingBox(true).Max.X - obj.Geometry.GetBoundingBox(true).Min.X;

    [Theory]
    [InlineData("Fink")]
    [InlineData("Howe")]
    public void Create_BuildsTheOuterBlock_WithItsDataAndTheNestedLayerBlocks(string trussType)
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var settings = new GlobalSettings();

        InstanceObject assembly = Create(doc, Payload(settings, trussType), settings);

        // The assembly data sits on the block instance itself, and the payload stored in it keeps
        // the truss type passed in.
        Assert.True(RhinoAssemblyDataStore.TryRead(assembly, out var data, out _));
        Assert.Equal("COMMON", data!.TrussFamily);
        Assert.True(CommonTrussAssemblyService.TryGetPayload(data, out var stored, out _));
        Assert.Equal(trussType, stored!.Parameters.TrussType);
        InstanceDefinition outer = assembly.InstanceDefinition;
        Assert.StartsWith("TRUSS_ASSEMBLY_", outer.Name);
        // The outer definition mixes nested block references with plain geometry, and the document
        // holds at least one other instance definition besides the outer one.
        Assert.Contains(outer.GetObjects(), o => o.Geometry is InstanceReferenceGeometry);
        Assert.Contains(outer.GetObjects(), o => o.Geometry is not InstanceReferenceGeometry);
        Assert.Contains(doc.InstanceDefinitions, d => d.Index != outer.Index);
    }

    [Fact]
    public void Update_AfterAWiderSpan_RebuildsTheBlockWider_AndSyncReadsBackThePlacement()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var settings = new GlobalSettings();
        CommonTrussAssemblyPayload payload = Payload(settings, "Fink");
        InstanceObject assembly = Create(doc, payload, settings);
        double before = Width(assembly);
        Assert.True(RhinoAssemblyDataStore.TryRead(assembly, out var data, out _));

        // An empty placement is passed in, so every coordinate checked comes from the block:
        // front-left must be Origin and rear-right (388,290), to six decimals.
        CommonTrussPlacementData synced = CommonTrussAssemblyService.SyncPlacementFromAssembly(assembly, new CommonTrussPlacementData(), payload.Parameters, doc.ModelUnitSystem);
        Assert.Equal(Origin.X, synced.FrontLeft.X, 6);
        Assert.Equal(Origin.Y, synced.FrontLeft.Y, 6);
        Assert.Equal(Origin.Z, synced.FrontLeft.Z, 6);
        Assert.Equal(payload.Placement.RearRight.X, synced.RearRight.X, 6);
        Assert.Equal(payload.Placement.RearRight.Y, synced.RearRight.Y, 6);

        // Span 360 instead of 288 is 72 wider, and the check below asks the rebuilt block for more
        // than 60 of that.
        CommonTrussAssemblyPayload wider = Payload(settings, "Fink", span: 360);
        Assert.True(CommonTrussAssemblyService.Update(doc, assembly, data!, wider, settings));

        RhinoObject updated = doc.Objects.FindId(assembly.Id);
        Assert.True(Width(updated) > before + 60);
        Assert.True(RhinoAssemblyDataStore.TryRead(updated, out var updatedData, out _));
        // The updated object is found under the same Id and keeps the same AssemblyId.
        Assert.Equal(data!.AssemblyId, updatedData!.AssemblyId);
    }

    [Fact]
    public void Create_WithMaterialsAndTiesOn_FindsItsTexturesAndPlacesTheTieBlocks()
    {
        var doc = RhinoDoc.CreateHeadless(null);
        var settings = new GlobalSettings
        {
            General = new GeneralSettings { AdvancedOption = "YES", PlatesOption = "ON", TiesOption = "ON", TieType = "H2.5A" },
            Materials = new MaterialSettings { MaterialsOption = "ON", LumberTexture = "WOOD" }
        };

        Create(doc, Payload(settings, "Fink"), settings);

        // Materials ON puts render materials into the document, and TiesOption ON with TieType
        // H2.5A defines a block named after the tie type.
        Assert.NotEmpty(doc.RenderMaterials);
        Assert.NotNull(doc.InstanceDefinitions.Find("H2.5A"));
    }
}
