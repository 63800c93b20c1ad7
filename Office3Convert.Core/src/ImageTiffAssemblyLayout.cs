/*
 * Layout records: Sources lists every frame read, in order; Frames holds the selected, possibly
 * reordered output sequence.
 */
using System.Collections.Generic;

namespace Office3Convert.Core;
public sealed record ImageTiffAssemblySource(int GlobalFrame, string SourcePath, int FrameNumber, int SourceFrameCount, int Width, int Height, double DpiX, double DpiY);

public sealed record ImageTiffAssemblyLayout(
    IReadOnlyList<ImageTiffAssemblySource> Sources,
    IReadOnlyList<ImageTiffAssemblySource> Frames);
