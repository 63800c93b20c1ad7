/*
 * An IOException whose message names an output path that already exists, with that path also kept
 * as a property.
 */
using System.IO;

namespace Office3Convert.Core;

public sealed class OutputAlreadyExistsException : IOException
{
    public OutputAlreadyExistsException(string outputPath) : base("Output already exists: " + outputPath)
    {
        OutputPath = outputPath;
    }

    public string OutputPath { get; }
}
