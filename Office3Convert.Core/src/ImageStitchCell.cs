/*
 * Records a source path and frame number with its pixel rectangle.
 */
namespace Office3Convert.Core
{
    public sealed record ImageStitchCell(string SourcePath, int FrameNumber, int Left, int Top,
        int Width, int Height);
}
