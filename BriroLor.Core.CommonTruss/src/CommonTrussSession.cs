/*
 * Keeps two copies of the truss parameters and legacy sections: a working copy that is edited, and
 * an applied copy that changes only when Apply passes validation. Incoming objects are cloned, so
 * later changes by the caller do not reach the session. A placement must exist before
 * CreateAssemblyPayload, which packs clones of the applied copies with it.
 */
using System;
using System.Collections.Generic;

namespace BriroLor.Core.CommonTruss;

public sealed class CommonTrussSession
{
    public CommonTrussSessionMode Mode { get; }
    public CommonTrussParameters Working { get; private set; }
    public CommonTrussParameters Applied { get; private set; }
    public CommonTrussLegacySections WorkingLegacy { get; private set; }
    public CommonTrussLegacySections AppliedLegacy { get; private set; }
    public CommonTrussPlacementData? Placement { get; private set; }
    public bool Dirty { get; private set; }
    public bool CancelRequested { get; private set; }
    public int AppliedRevision { get; private set; }

    public CommonTrussSession(
        CommonTrussSessionMode mode,
        CommonTrussParameters parameters,
        CommonTrussLegacySections legacySections,
        CommonTrussPlacementData? placement = null)
    {
        Mode = mode;
        // Separate clones, so edits to Working do not change Applied.
        Working = parameters.Clone();
        Applied = parameters.Clone();
        WorkingLegacy = legacySections.Clone();
        AppliedLegacy = legacySections.Clone();
        Placement = placement;
    }

    public void ReplaceWorking(CommonTrussParameters parameters)
    {
        Working = parameters.Clone();
        // Marks unapplied edits; only a successful Apply clears it.
        Dirty = true;
    }

    public void ReplaceWorkingLegacy(CommonTrussLegacySections sections)
    {
        WorkingLegacy = sections.Clone();
        Dirty = true;
    }

    public IReadOnlyList<string> Apply(bool requirePlacementDimensions)
    {
        var messages = CommonTrussValidation.Validate(Working, requirePlacementDimensions);
        // On any validation message, Applied, AppliedLegacy, Dirty and the revision stay
        // unchanged.
        if (messages.Count > 0)
        {
            return messages;
        }

        Applied = Working.Clone();
        AppliedLegacy = WorkingLegacy.Clone();
        Dirty = false;
        // Counts successful applies; two from a new session give 2.
        AppliedRevision++;
        return messages;
    }

    public void SetPlacementDimensions(double spanInches, double buildingLengthInches)
    {
        // Written into both copies directly, without validation and without setting Dirty.
        Working.SpanInches = spanInches;
        Working.BuildingLengthInches = buildingLengthInches;
        Applied.SpanInches = spanInches;
        Applied.BuildingLengthInches = buildingLengthInches;
    }

    public void SetPlacement(
        CommonTrussPlacementData placement,
        double spanInches,
        double buildingLengthInches)
    {
        Placement = placement;
        SetPlacementDimensions(spanInches, buildingLengthInches);
    }

    public void RequestCancel()
    {
        // Only records the request; nothing in this class reads it.
        CancelRequested = true;
    }

    public CommonTrussAssemblyPayload CreateAssemblyPayload()
    {
        // Thrown until the constructor or SetPlacement supplied a placement.
        if (Placement is null) throw new InvalidOperationException("Common Truss placement has not been completed.");
        return new CommonTrussAssemblyPayload
        {
            Parameters = Applied.Clone(),
            LegacySections = AppliedLegacy.Clone(),
            Placement = Placement
        };
    }
}
