/*
 * Holds one ceiling gypsum Brep with its text labels, station index and grain settings as an
 * immutable record.
 */
using BriroLor.Licensing;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace BriroLor.Rhino.CommonTruss;

internal sealed record CommonTrussCeilingGypsumRhinoLeaf(
    Brep Geometry, string Kind, string Name, string Location, int StationIndex,
    string GrainMode, double GrainAngleRadians);
