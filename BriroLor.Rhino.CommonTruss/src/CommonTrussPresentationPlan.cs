/*
 * Immutable record that groups the Rhino object attributes for each member with layer indices, a
 * material index and a wood-texture flag.
 */
using System.Collections.Generic;
using Rhino.DocObjects;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussPresentationPlan(
    IReadOnlyList<ObjectAttributes> MemberAttributes,
    int DefaultLayerIndex,
    int MemberLayerIndex,
    int MaterialIndex,
    bool WoodTextureEnabled
);
