/*
 * Uses the shared plug-in fixture to check two things. Saving global settings does not disturb the
 * licence trial that a first load starts. The roof index of a document starts from the saved
 * settings and moves only through CommitUsedIndex.
 */
using BriroLor.Core.Settings;
using BriroLor.Licensing;
using BriroLor.Rhino;
using BriroLor.Rhino.Persistence;
using Rhino;
using Xunit;

namespace BriroLor.Tests.Plugin;

[Collection(PlugInCollection.Name)]
public class BriroLorPlugInTests(PlugInFixture fixture)
{
    [Fact]
    public void FirstLoad_StartsTheTrial_AndSavedSettingsDoNotEndIt()
    {
        Assert.Equal(LicenseState.TrialValid, fixture.PlugIn.LicenseService.Authorize().State);

        fixture.PlugIn.GlobalSettingsStore.Save(new GlobalSettings { General = new GeneralSettings { RoofPrefix = "HOUSE" } });

        // A second plug-in built over the same HOME reads the same record, so the trial still
        // holds after settings.json has been written.
        Assert.Equal(LicenseState.TrialValid, new BriroLorPlugIn().LicenseService.Authorize().State);
    }

    [Fact]
    public void RoofIndex_StartsFromTheSettings_AndMovesOnlyWhenCommitted()
    {
        // A plug-in of this fixture's HOME becomes Instance again (other tests of the collection load their own).
        new BriroLorPlugIn().GlobalSettingsStore.Save(new GlobalSettings { General = new GeneralSettings { RoofIndex = 7 } });
        var doc = RhinoDoc.CreateHeadless(null);

        Assert.Equal(7, RhinoRoofIndexStore.GetNextIndex(doc));
        // Reading twice gives the same number, so GetNextIndex does not use the index up.
        Assert.Equal(7, RhinoRoofIndexStore.GetNextIndex(doc));
        RhinoRoofIndexStore.CommitUsedIndex(doc, 7);
        Assert.Equal(8, RhinoRoofIndexStore.GetNextIndex(doc));
        // A new headless document starts again from the settings value 7, so the commit moved only
        // the first document's index.
        Assert.Equal(7, RhinoRoofIndexStore.GetNextIndex(RhinoDoc.CreateHeadless(null)));
    }
}
