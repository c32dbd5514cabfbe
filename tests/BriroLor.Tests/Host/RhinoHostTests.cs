/*
 * Runs scripted user sessions in-process: RhinoHostRunner reads commands line by line from a
 * TextReader, writes what the user would see to a TextWriter, and hands back the resulting
 * RhinoDoc. Tests then check both the printed output and the objects in that document, decoding
 * truss parameters and placement through the stored assembly data. Run covers the plain case and
 * fails with the whole host output as the message when the exit code is not zero. UserBetweenLines
 * lets a test change the document at one chosen point in the script. Payload then reads the stored
 * data back off an object.
 */
using BriroLor.Core.CommonTruss;
using BriroLor.Core.Settings;
using BriroLor.Rhino.CommonTruss;
using BriroLor.Rhino.Persistence;
using BriroLor.Tests.Plugin;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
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
    /// <summary>
    /// xUnit builds a new test-class instance for every test, so each test creates its own
    /// FreshPlugIn here and releases it in Dispose.
    /// </summary>
    private readonly FreshPlugIn _home = new(load: false);

    /// <summary>
    /// Tests splice extra lines in with string Replace on "click COMMON" and "288,0,0", so each of
    /// those two lines must appear only once in this script.
    /// </summary>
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
        // The runner reports success through its return value and gives back the document it
        // worked on through the out parameter.
        int code = RhinoHostRunner.Run(new StringReader(script), output, new HostOptions(), out RhinoDoc doc);
        // Passing the output as the message shows the whole session transcript when a script
        // fails.
        Assert.True(code == 0, output.ToString());
        return (output.ToString(), doc);
    }

    /// <summary>The script's lines; before <paramref name="line"/> is first read, the user does <paramref name="act"/>.</summary>
    private sealed class UserBetweenLines(string script, string line, Action act) : TextReader
    {
        private readonly StringReader _lines = new(script);
        private bool _done;

        /// <summary>
        /// Only ReadLine is overridden, so the hook fires only for a reader that pulls the script
        /// through ReadLine. The action runs before the matching line is returned, so the document
        /// is already changed when the host processes that line.
        /// </summary>
        public override string? ReadLine()
        {
            string? next = _lines.ReadLine();
            // _done limits the action to the first matching line, even if the same text comes up
            // again later in the script.
            if (!_done && next == line)
            {
                _done = true;
                act();
            }
            return next;
        }
    }

    /// <summary>
    /// Decoding happens in two stages: first the raw assembly data is read off the object, then the
    /// Common Truss payload is decoded from it. Either failure fails the test, and the error
    /// outputs are discarded.
    /// </summary>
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
        // The third pick is at y = 480, so the built roof must reach at least that far along Y.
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
        // The original span is 288, from the pick at 288,0,0. Typing 30 into basic field 1 comes
        // back as a 360-inch span, twelve times the typed value.
        var (_, doc) = Run(Roof + "\nTalbelixEditTruss\n1\npage set basic 1 30\npage apply");

        var roof = Assert.Single(doc.Objects);
        // Assert.Single also checks that the edit replaced the roof instead of adding a second
        // object.
        Assert.Equal(360, Payload(roof).Parameters.SpanInches, 3);
        Assert.True(roof.Geometry.GetBoundingBox(true).Max.X >= 360);
    }

    [Fact]
    public void EditTruss_apply_keeps_a_move_made_while_the_dialog_is_open()
    {
        var output = new StringWriter();
        // The move must happen before "page apply" is read, which is while the edit dialog is
        // still open.
        var script = new UserBetweenLines(Roof + "\nTalbelixEditTruss\n1\npage set basic 1 30\npage apply", "page apply", () =>
        {
            // The user moves the roof 120 in along Y in the viewport.
            var roof = (InstanceObject)Assert.Single(RhinoDoc.ActiveDoc.Objects);
            // Premultiplying by the translation shifts the existing placement 120 along world Y,
            // keeping the roof's current rotation and position.
            var moved = new InstanceReferenceGeometry(roof.InstanceDefinition.Id, Transform.Translation(0, 120, 0) * roof.InstanceXform);
            Assert.True(RhinoDoc.ActiveDoc.Objects.Replace(roof.Id, moved, true));
        });
        // The runner is called directly because this test needs a custom reader, which the
        // string-based Run helper does not take.
        Assert.True(RhinoHostRunner.Run(script, output, new HostOptions(), out RhinoDoc doc) == 0, output.ToString());

        var roof = Assert.Single(doc.Objects);
        // Placement and geometry both start at y = 120 rather than 0, so applying the edit rebuilt
        // the roof from where it had been moved. The next assertion confirms the span change was
        // applied as well.
        Assert.Equal(120, Payload(roof).Placement.FrontLeft.Y, 6);
        Assert.Equal(120, roof.Geometry.GetBoundingBox(true).Min.Y, 6);
        Assert.Equal(360, Payload(roof).Parameters.SpanInches, 3);
    }

    [Fact]
    public void EditTruss_apply_keeps_the_larger_lumber_size_picked_in_an_inch_document()
    {
        // Advanced field 13 is the lumber size; the edit applies another change and sends it back as shown.
        var (_, doc) = Run(Roof.Replace("click COMMON", "click COMMON\npage set advanced 13 2x6\npage apply")
            + "\nTalbelixEditTruss\n1\npage set basic 1 30\npage apply");

        var payload = Payload(Assert.Single(doc.Objects));
        Assert.Equal(360, payload.Parameters.SpanInches, 3);
        // The lumber size set at creation survives an edit that changes only the span.
        Assert.Equal("2x6", payload.LegacySections.Advanced[13]);
    }

    [Fact]
    public void RegenerateTruss_rebuilds_the_roof_in_place()
    {
        var (output, doc) = Run(Roof + "\nWait 1\nTalbelixRegenerateTruss\nlast");

        // A single object after regeneration means the roof was rebuilt in place, not added
        // alongside.
        Assert.True(RhinoAssemblyDataStore.TryRead(Assert.Single(doc.Objects), out var data, out _));
        Assert.Contains($"Common Truss assembly regenerated: {data!.AssemblyId}.", output);
    }

    [Fact]
    public void Settings_ok_saves_the_changed_setting()
    {
        var (output, _) = Run("BriroLorSettings\nset general.roofPrefix SHED\nclick ok");

        Assert.Contains("BriroLor settings saved.", output);
        // Reading the settings file from disk proves that "click ok" persisted the change, not
        // just held it in memory.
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
        // The missing "Window shown" line shows that the dialog never opened.
        Assert.DoesNotContain("Window shown", output);
    }

    [Fact]
    public void RoofTruss_page_value_refused_by_validation_is_not_applied()
    {
        // Basic field 2 set to 0 is refused with the pitch message, and Escape then ends the
        // command without building anything.
        var (output, doc) = Run("TalbelixRoofTruss\nclick COMMON\npage set basic 2 0\npage apply\nEscape");

        Assert.Contains("Common Truss parameters were not applied: Pitch must be greater than zero.", output);
        Assert.Empty(doc.Objects);
    }
}
