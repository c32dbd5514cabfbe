/*
 * Offers licence-gated Edit and Regenerate actions for truss assemblies stored on Rhino objects,
 * and only the COMMON family is acted on. Both actions read the assembly payload and refresh its
 * placement from the object. Both then write the result back through
 * CommonTrussAssemblyService.Update, using global settings loaded from the plug-in. Edit opens a
 * dialog and does its writes in an apply handler that may run many times. That handler keeps the
 * payload and assembly data it captured up to date between runs. Regenerate rebuilds at once from
 * the stored parameters.
 */
namespace BriroLor.Rhino.Commands;

using System;
using Eto.Forms;
using BriroLor.Core.Assemblies;
using BriroLor.Core.CommonTruss;
using BriroLor.Rhino.CommonTruss;
using BriroLor.Rhino.Persistence;
using BriroLor.Rhino.Services;
using BriroLor.Rhino.UI;
using global::Rhino;
using global::Rhino.Commands;
using global::Rhino.DocObjects;
using global::Rhino.UI;

internal static class TrussAssemblyActions
{
    /// <summary>
    /// When the licence gate refuses, this returns Failure before the payload is read or the
    /// document is touched.
    /// </summary>
    public static Result Edit(RhinoDoc doc, RhinoObject selected, TalbelixAssemblyData data)
    {
        return TalbelixLicenseGate.EnsureAuthorized("Edit")
            ? EditAuthorized(doc, selected, data)
            : Result.Failure;
    }

    /// <summary>
    /// Success here means only that the edit dialog was shown; the outcome of each later apply is
    /// only logged to the command line.
    /// </summary>
    public static Result EditAuthorized(RhinoDoc doc, RhinoObject selected, TalbelixAssemblyData data)
    {
        try
        {
            // Other truss families return Success rather than Failure, so the command ends quietly
            // after logging that they are unsupported.
            if (!string.Equals(data.TrussFamily, "COMMON", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine($"BriroLor Edit does not support {data.TrussFamily} assemblies in this release.");
                return Result.Success;
            }

            // The payload is also checked for null because the try-method can return true without
            // one; a null error falls back to a generic message.
            if (!CommonTrussAssemblyService.TryGetPayload(data, out var payload, out var error) || payload is null)
            {
                RhinoApp.WriteLine(error ?? "Unable to read Common Truss data.");
                return Result.Failure;
            }

            // The session is built from a placement refreshed against the selected object, not the
            // placement saved in the data.
            payload.Placement = CommonTrussAssemblyService.SyncPlacementFromAssembly(
                selected,
                payload.Placement,
                payload.Parameters,
                doc.ModelUnitSystem);

            var plugin = BriroLorPlugIn.Instance ?? throw new InvalidOperationException("BriroLor plug-in instance is unavailable.");
            var session = new CommonTrussSession(
                CommonTrussSessionMode.Edit,
                payload.Parameters,
                payload.LegacySections,
                payload.Placement);

            // The handler looks the object up again by id on every apply instead of holding the
            // RhinoObject, and it reassigns currentData after each successful update.
            var objectId = selected.Id;
            var currentData = data;
            var dialog = new CommonTrussDialog(plugin, session, doc.ModelUnitSystem);
            // The outer try does not cover this handler once EditAuthorized has returned, so the
            // handler catches and logs its own exceptions.
            dialog.ApplySucceeded += (_, _) =>
            {
                try
                {
                    var obj = doc.Objects.FindId(objectId);
                    // If the object was deleted while the dialog was open, the apply does nothing
                    // and logs nothing.
                    if (obj is null)
                    {
                        return;
                    }

                    var syncedPlacement = CommonTrussAssemblyService.SyncPlacementFromAssembly(
                        obj,
                        payload.Placement,
                        payload.Parameters,
                        doc.ModelUnitSystem);
                    // The resize uses the parameters just applied in the dialog, while Regenerate
                    // resizes with the parameters already stored in the payload.
                    var resizedPlacement = CommonTrussAssemblyService.ResizePlacement(
                        syncedPlacement,
                        session.Applied,
                        doc.ModelUnitSystem);
                    // The resized placement is stored on the session before CreateAssemblyPayload,
                    // so the new payload carries it.
                    session.SetPlacement(
                        resizedPlacement,
                        session.Applied.SpanInches,
                        session.Applied.BuildingLengthInches);

                    var editedPayload = session.CreateAssemblyPayload();
                    var globalSettings = plugin.GlobalSettingsStore.Load();
                    // On failure, payload and currentData keep their earlier values, so the next
                    // apply starts from the last successful state.
                    if (!CommonTrussAssemblyService.Update(doc, obj, currentData, editedPayload, globalSettings))
                    {
                        RhinoApp.WriteLine("BriroLor could not update the Common Truss assembly.");
                        return;
                    }

                    // The data is read back after Update; if the read fails, the previous
                    // currentData is kept for the next apply.
                    var updatedObject = doc.Objects.FindId(objectId);
                    if (updatedObject is not null
                        && RhinoAssemblyDataStore.TryRead(updatedObject, out var updatedData, out _)
                        && updatedData is not null)
                    {
                        currentData = updatedData;
                    }

                    // Later applies sync from this payload's placement, so keeping it current
                    // makes each resize start from the last saved state rather than the one first
                    // read.
                    payload = editedPayload;
                }
                catch (Exception ex)
                {
                    RhinoApp.WriteLine($"Talbelix Common Truss edit apply failed: {ex.Message}");
                }
            };

            dialog.Owner = RhinoEtoApp.MainWindowForDocument(doc);
            CommonTrussDialogRegistry.ShowEdit(data.AssemblyId, dialog);
            RhinoApp.WriteLine($"Common Truss edit session opened for assembly {data.AssemblyId}.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            // The full exception text is logged here, while the apply handler logs only the
            // message.
            RhinoApp.WriteLine($"BriroLor Edit failed: {ex}");
            return Result.Failure;
        }
    }

    public static Result Regenerate(RhinoDoc doc, RhinoObject obj, TalbelixAssemblyData data)
    {
        return TalbelixLicenseGate.EnsureAuthorized("Regenerate")
            ? RegenerateAuthorized(doc, obj, data)
            : Result.Failure;
    }

    /// <summary>
    /// Unlike Edit, this writes straight away with no dialog, and its result reflects whether
    /// Update succeeded.
    /// </summary>
    public static Result RegenerateAuthorized(RhinoDoc doc, RhinoObject obj, TalbelixAssemblyData data)
    {
        try
        {
            if (!string.Equals(data.TrussFamily, "COMMON", StringComparison.OrdinalIgnoreCase))
            {
                RhinoApp.WriteLine($"BriroLor Regenerate does not support {data.TrussFamily} assemblies in this release.");
                return Result.Success;
            }

            if (!CommonTrussAssemblyService.TryGetPayload(data, out var payload, out var error) || payload is null)
            {
                RhinoApp.WriteLine(error ?? "Unable to read Common Truss data.");
                return Result.Failure;
            }

            payload.Placement = CommonTrussAssemblyService.SyncPlacementFromAssembly(
                obj,
                payload.Placement,
                payload.Parameters,
                doc.ModelUnitSystem);
            // The placement is resized against the payload's own stored parameters after being
            // synced to the object.
            payload.Placement = CommonTrussAssemblyService.ResizePlacement(
                payload.Placement,
                payload.Parameters,
                doc.ModelUnitSystem);

            var plugin = BriroLorPlugIn.Instance ?? throw new InvalidOperationException("BriroLor plug-in instance is unavailable.");
            var globalSettings = plugin.GlobalSettingsStore.Load();
            if (!CommonTrussAssemblyService.Update(doc, obj, data, payload, globalSettings))
            {
                RhinoApp.WriteLine("BriroLor could not regenerate the Common Truss assembly.");
                return Result.Failure;
            }

            RhinoApp.WriteLine($"Common Truss assembly regenerated: {data.AssemblyId}.");
            return Result.Success;
        }
        catch (Exception ex)
        {
            RhinoApp.WriteLine($"BriroLor Regenerate failed: {ex}");
            return Result.Failure;
        }
    }
}
