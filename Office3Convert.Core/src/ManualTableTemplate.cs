/*
 * Describes a saved manual table layout: schema version, name, the SHA-256 of its origin source,
 * geometry and regions.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;

public sealed record ManualTableTemplate(
    int SchemaVersion,
    string Name,
    string OriginSourceSha256,
    PdfManualTableGeometry Geometry,
    IReadOnlyList<PdfTableRegion> Regions);
