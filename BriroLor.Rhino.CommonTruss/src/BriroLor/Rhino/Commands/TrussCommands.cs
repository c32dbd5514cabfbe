/*
 * Defines the plug-in's Rhino commands. The roof-truss command runs an interactive draw flow. It
 * checks the licence, lets the user pick a family and sets up a default-named session. It then
 * keeps a modeless dialog open while placement runs, and finally creates the assembly from the
 * session payload. Edit and Regenerate share one helper that picks an object and reads its stored
 * assembly data, then hand off to TrussAssemblyActions. Several commands only print an
 * unavailability notice. The stamp command writes default COMMON metadata onto any object.
 */
using BriroLor.Core.Assemblies;
using BriroLor.Core.CommonTruss;
using BriroLor.Rhino.CommonTruss; using BriroLor.Rhino.Persistence; using BriroLor.Rhino.Services; using BriroLor.Rhino.UI; using Rhino; using Rhino.Commands; using Rhino.DocObjects; using Rhino.Input; using Rhino.UI;
using System.Globalization;

namespace BriroLor.Rhino.Commands;

internal static class CommandHelpers
{
    /// <summary>
    /// Returns Success, not Cancel or Failure, so an unavailable feature ends the command normally
    /// after printing its notice.
    /// </summary>
    public static Result Placeholder(string feature) { RhinoApp.WriteLine($"BriroLor: {feature} is not available in this release."); return Result.Success; }
    /// <summary>
    /// Returns the pick result unchanged when the pick does not succeed, such as Cancel on Escape.
    /// Returns Failure when the object cannot be resolved or its assembly data cannot be read.
    /// Callers should use obj and data only when Success is returned.
    /// </summary>
    public static Result GetAssembly(RhinoDoc doc, string prompt, out RhinoObject? obj, out TalbelixAssemblyData? data)
    {
        // Out parameters must be set before the early returns below.
        obj = null; data = null;
        var r = RhinoGet.GetOneObject(prompt, false, ObjectType.AnyObject, out var objRef);
        if (r != Result.Success) return r;
        obj = objRef.Object();
        if (obj == null) return Result.Failure;
        // Uses a generic message when the store reports failure without error text.
        if (!RhinoAssemblyDataStore.TryRead(obj, out data, out var err)) { RhinoApp.WriteLine(err ?? "Unable to read BriroLor assembly data."); return Result.Failure; }
        return Result.Success;
    }
}

public sealed class TalbelixRoofTrussCommand : Command
{
    public override string EnglishName => "TalbelixRoofTruss";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            // The licence check runs before any prompt, so an unlicensed user sees no dialog.
            if (!TalbelixLicenseGate.EnsureAuthorized("Roof Truss")) return Result.Failure;
            // Scripted runs are cancelled because the flow depends on dialogs and interactive
            // placement.
            if (mode != RunMode.Interactive) { RhinoApp.WriteLine("TalbelixRoofTruss currently supports interactive mode only."); return Result.Cancel; }
            BriroLorPlugIn plugIn = BriroLorPlugIn.Instance ?? throw new InvalidOperationException("BriroLor plug-in instance is unavailable.");
            string? familyId;
            // SelectedFamilyId is copied out before the using block disposes the dialog.
            using (TrussFamilyDialog familyDialog = new(plugIn)) { familyDialog.ShowModal(RhinoEtoApp.MainWindowForDocument(doc)); familyId = familyDialog.SelectedFamilyId; }
            if (string.IsNullOrWhiteSpace(familyId)) return Result.Cancel;
            // Any family other than COMMON, in any letter case, prints a notice and returns
            // Success rather than Cancel.
            if (!string.Equals(familyId, "COMMON", StringComparison.OrdinalIgnoreCase)) { RhinoApp.WriteLine($"BriroLor family '{familyId}' is not available in this release."); return Result.Success; }

            Core.Settings.GlobalSettings settings = plugIn.GlobalSettingsStore.Load();
            // The index is committed only after the assembly is created, so a cancelled or failed
            // run never reaches CommitUsedIndex.
            int roofIndex = RhinoRoofIndexStore.GetNextIndex(doc);
            CommonTrussParameters initial = CommonTrussParameters.CreateDefaults(settings);
            string indexText = roofIndex.ToString(CultureInfo.InvariantCulture);
            // "NULLPREFIX" means no prefix. For index 7, prefix "R" gives the name "R7", while
            // NULLPREFIX gives "7".
            initial.TrussName = string.Equals(settings.General.RoofPrefix, "NULLPREFIX", StringComparison.Ordinal)
                ? indexText : settings.General.RoofPrefix + indexText;
            // The same session is shared by the dialog and by the placement run, and it later
            // supplies the assembly payload.
            CommonTrussSession session = new(
                CommonTrussSessionMode.Draw, initial,
                CommonTrussLegacySections.CreateDefaults(settings), null);
            using CommonTrussDialog dialog = new(plugIn, session, doc.ModelUnitSystem);
            dialog.Owner = RhinoEtoApp.MainWindowForDocument(doc);
            // Show keeps the dialog modeless, so it stays open while CommonTrussPlacement.Run
            // takes input.
            dialog.PositionAtRightOfOwnerScreen(); dialog.Show();
            Result placement = CommonTrussPlacement.Run(doc, session, dialog);
            // A successful placement flagged CancelRequested is reported as Cancel; any other
            // non-success result is returned as it is. The dialog is closed on this path too.
            if (placement != Result.Success || session.CancelRequested) { dialog.CloseForCompletion(); return placement == Result.Success ? Result.Cancel : placement; }
            CommonTrussAssemblyPayload payload = session.CreateAssemblyPayload();
            // The dialog is closed whether or not creation produced an id.
            Guid id = CommonTrussAssemblyService.Create(doc, payload, settings); dialog.CloseForCompletion();
            // Guid.Empty is how a failed creation is reported.
            if (id == Guid.Empty) { RhinoApp.WriteLine("BriroLor could not create the Common Truss assembly."); return Result.Failure; }
            RhinoRoofIndexStore.CommitUsedIndex(doc, roofIndex);
            RhinoApp.WriteLine($"Common Truss assembly created: {id}."); return Result.Success;
        }
        catch (Exception ex) { RhinoApp.WriteLine($"BriroLor Roof Truss command failed: {ex}"); return Result.Failure; }
    }
}
/// <summary>
/// This and the next four commands share the placeholder path and perform no licence check.
/// </summary>
public sealed class TalbelixFloorTrussCommand : Command { public override string EnglishName => "TalbelixFloorTruss"; protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandHelpers.Placeholder("Floor Truss"); }
public sealed class TalbelixRoofRaftersCommand : Command { public override string EnglishName => "TalbelixRoofRafters"; protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandHelpers.Placeholder("Roof Rafters"); }
public sealed class TalbelixMinorRoofCommand : Command { public override string EnglishName => "TalbelixMinorRoof"; protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandHelpers.Placeholder("Minor Roof"); }
public sealed class BriroLorSetCommand : Command { public override string EnglishName => "BriroLorSet"; protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandHelpers.Placeholder("Truss Set"); }
public sealed class TalbelixEngineeringCommand : Command { public override string EnglishName => "TalbelixEngineering"; protected override Result RunCommand(RhinoDoc doc, RunMode mode) => CommandHelpers.Placeholder("Engineering"); }

public sealed class TalbelixEditTrussCommand : Command
{
    public override string EnglishName => "TalbelixEditTruss";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            if (!TalbelixLicenseGate.EnsureAuthorized("Edit")) return Result.Failure;
            Result r = CommandHelpers.GetAssembly(doc, "Select BriroLor assembly to edit", out RhinoObject? obj, out TalbelixAssemblyData? data);
            // The null checks guard the out values even when r is Success.
            if (r != Result.Success || obj == null || data == null) return r;
            return TrussAssemblyActions.EditAuthorized(doc, obj, data);
        }
        catch (Exception ex) { RhinoApp.WriteLine($"BriroLor Edit failed: {ex}"); return Result.Failure; }
    }
}

public sealed class TalbelixRegenerateTrussCommand : Command
{
    public override string EnglishName => "TalbelixRegenerateTruss";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            if (!TalbelixLicenseGate.EnsureAuthorized("Regenerate")) return Result.Failure;
            Result r = CommandHelpers.GetAssembly(doc, "Select BriroLor assembly to regenerate", out RhinoObject? obj, out TalbelixAssemblyData? data);
            if (r != Result.Success || obj == null || data == null) return r;
            return TrussAssemblyActions.RegenerateAuthorized(doc, obj, data);
        }
        catch (Exception ex) { RhinoApp.WriteLine($"BriroLor Regenerate failed: {ex}"); return Result.Failure; }
    }
}

public sealed class BriroLorSettingsCommand : Command
{
    public override string EnglishName => "BriroLorSettings";

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        try
        {
            // A missing plug-in instance gives Failure before the run mode is considered.
            BriroLorPlugIn? plugIn = BriroLorPlugIn.Instance;
            if (plugIn == null) return Result.Failure;
            // Non-interactive runs are cancelled because settings are edited only through the
            // modal dialog.
            if (mode != RunMode.Interactive) return Result.Cancel;
            using GlobalSettingsDialog dialog = new(plugIn, doc);
            dialog.ShowModal(RhinoEtoApp.MainWindowForDocument(doc));
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"BriroLor Global Settings failed: {ex}");
            return Result.Failure;
        }
    }
}

/// <summary>
/// Attaches default COMMON assembly metadata to any picked object, without building geometry, for
/// testing data read and write. It has no licence check or exception handler.
/// </summary>
public sealed class TalbelixPhase0StampAssemblyCommand : Command
{
    public override string EnglishName => "TalbelixPhase0StampAssembly";
    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
        if (mode != RunMode.Interactive) return Result.Cancel;
        Result r = RhinoGet.GetOneObject("Select a Rhino object to stamp with Talbelix assembly data", false, ObjectType.AnyObject, out ObjRef objRef);
        if (r != Result.Success) return r;
        RhinoObject obj = objRef.Object(); if (obj == null) return Result.Failure;
        // Only TrussFamily is set; every other field keeps its default.
        TalbelixAssemblyData data = new() { TrussFamily = "COMMON" };
        if (!RhinoAssemblyDataStore.Write(doc, obj, data)) { RhinoApp.WriteLine("Unable to attach Talbelix assembly data to the selected object."); return Result.Failure; }
        // Prints the AssemblyId that the newly constructed data carries.
        RhinoApp.WriteLine($"Stamped Talbelix COMMON assembly metadata: {data.AssemblyId}");
        return Result.Success;
    }
}
