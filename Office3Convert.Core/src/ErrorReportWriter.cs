using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Office3Convert.Core;

/// <summary>
/// Writes last-error.txt into the output folder for a failed conversion: what was asked, the
/// error and the log lines, with the request's passwords redacted. A later failure overwrites it;
/// FailureDiagnosticPackageWriter picks the file up when present.
/// </summary>
public static class ErrorReportWriter
{
    public static string Write(string outputDirectory, ConversionRequest request, Exception exception, IEnumerable<string> logLines)
    {
        var secrets = ExternalToolLogHelper.GetRequestSecrets(request);
        var text = new StringBuilder()
            .AppendLine("Time: " + DateTimeOffset.Now.ToString("O"))
            .AppendLine("Operation: " + request.Operation)
            .AppendLine("Category: " + FailureCategoryClassifier.ClassifyException(exception))
            .AppendLine("Inputs:");
        foreach (var input in request.InputFiles) text.AppendLine("  " + input);
        text.AppendLine("Error:").AppendLine(exception.ToString()).AppendLine("Log:");
        foreach (var line in logLines) text.AppendLine(line);
        Directory.CreateDirectory(outputDirectory);
        var path = Path.Combine(outputDirectory, "last-error.txt");
        File.WriteAllText(path, ExternalToolLogHelper.RedactSecrets(text.ToString(), secrets), new UTF8Encoding(false));
        return path;
    }
}
