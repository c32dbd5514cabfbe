using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Rhino.CommonTruss;
using BriroLor.Rhino.Persistence;
using BriroLor.Tests.Plugin;
using Rhino;
using Rhino.DocObjects;
using RhinoHost;
using Xunit;

namespace BriroLor.Tests.Host;

/// <summary>
/// The jobs as a user runs them: a script through the host and the plug-in, in-process. Each test
/// has a fresh HOME (its own trial and settings) and its own plug-in instance, so the tests share the
/// plug-in collection (Instance and HOME are process-wide).
/// </summary>
[Collection(PlugInCollection.Name)]
public sealed class RhinoHostTests : IDisposable
{
    private readonly FreshPlugIn _home = new(load: false);

    private const string Roof = """
        TalbelixRoofTruss
        click COMMON
        0,0,0
        288,0,0
        288,480,0
        """;

    public void Dispose() => _home.Dispose();

    private static (string Output, RhinoDoc Doc) Run(string script)
    {
        var output = new StringWriter();
        int code = RhinoHostRunner.Run(new StringReader(script), output, new HostOptions(), out RhinoDoc doc);
        Assert.True(code == 0, output.ToString());
        return (output.ToString(), doc);
    }

    private static CommonTrussAssemblyPayload Payload(RhinoObject obj)
    {
        Assert.True(RhinoAssemblyDataStore.TryRead(obj, out var data, out _));
        Assert.True(CommonTrussAssemblyService.TryGetPayload(data!, out var payload, out _));
        return payload!;
    }

    [Fact]
    public void RoofTruss_builds_the_roof_of_the_truss_type_set_on_the_page()
    {
        // Applied between the picks: the span pushed after the second pick keeps the typed truss type.
        var (output, doc) = Run(Roof.Replace("click COMMON", "click COMMON\npage set basic 0 Howe").Replace("288,0,0", "288,0,0\npage apply"));

        Assert.Contains("Common Truss assembly created", output);
        var roof = Assert.IsType<InstanceObject>(Assert.Single(doc.Objects));
        Assert.StartsWith("TRUSS_ASSEMBLY_", roof.InstanceDefinition.Name);
        Assert.True(roof.Geometry.GetBoundingBox(true).Max.Y >= 480);
        Assert.Equal("Howe", Payload(roof).Parameters.TrussType);
    }

    [Fact]
    public void RoofTruss_with_another_family_prints_its_notice_and_builds_nothing()
    {
        var (output, doc) = Run("TalbelixRoofTruss\nclick ATTIC");

        Assert.Contains("BriroLor family 'ATTIC' is not available in this release.", output);
        Assert.Empty(doc.Objects);
    }

    [Fact]
    public void EditTruss_apply_updates_the_roof()
    {
        var (_, doc) = Run(Roof + "\nTalbelixEditTruss\n1\npage set basic 1 30\npage apply");

        var roof = Assert.Single(doc.Objects);
        Assert.Equal(360, Payload(roof).Parameters.SpanInches, 3);
        Assert.True(roof.Geometry.GetBoundingBox(true).Max.X >= 360);
    }

    [Fact]
    public void RegenerateTruss_rebuilds_the_roof_in_place()
    {
        var (output, doc) = Run(Roof + "\nWait 1\nTalbelixRegenerateTruss\nlast");

        Assert.True(RhinoAssemblyDataStore.TryRead(Assert.Single(doc.Objects), out var data, out _));
        Assert.Contains($"Common Truss assembly regenerated: {data!.AssemblyId}.", output);
    }

    [Fact]
    public void Settings_ok_saves_the_changed_setting()
    {
        var (output, _) = Run("BriroLorSettings\nset general.roofPrefix SHED\nclick ok");

        Assert.Contains("BriroLor settings saved.", output);
        var store = new JsonGlobalSettingsStore(TalbelixDataPaths.ForCurrentUser().SettingsFilePath);
        Assert.Equal("SHED", store.Load().General.RoofPrefix);
    }

    [Fact]
    public void Phase0StampAssembly_writes_common_assembly_data_on_a_line()
    {
        var (output, doc) = Run("Line 0,0,0 10,0,0\nTalbelixPhase0StampAssembly\nlast");

        Assert.True(RhinoAssemblyDataStore.TryRead(Assert.Single(doc.Objects), out var data, out _));
        Assert.Equal("COMMON", data!.TrussFamily);
        Assert.Contains($"Stamped Talbelix COMMON assembly metadata: {data.AssemblyId}", output);
    }

    [Fact]
    public void Placeholder_command_prints_its_notice()
    {
        var (output, _) = Run("TalbelixEngineering");

        Assert.Contains("BriroLor: Engineering is not available in this release.", output);
    }

    [Fact]
    public void EditTruss_on_an_object_without_assembly_data_opens_no_dialog()
    {
        var (output, _) = Run("Line 0,0,0 10,0,0\nTalbelixEditTruss\nlast");

        Assert.Contains("is not a BriroLor assembly", output);
        Assert.DoesNotContain("Window shown", output);
    }

    [Fact]
    public void RoofTruss_page_value_refused_by_validation_is_not_applied()
    {
        var (output, doc) = Run("TalbelixRoofTruss\nclick COMMON\npage set basic 2 0\npage apply\nEscape");

        Assert.Contains("Common Truss parameters were not applied: Pitch must be greater than zero.", output);
        Assert.Empty(doc.Objects);
    }
}
