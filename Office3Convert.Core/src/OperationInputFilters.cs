/*
 * Reads the dialog filter and folder search patterns for an operation from its catalog entry, and
 * turns those patterns into the extension test that folder discovery applies to each file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Office3Convert.Contracts;

namespace Office3Convert.Core;

public static class OperationInputFilters
{
    public static string GetDialogFilter(ConversionOperation operation)
    {
        return OperationCatalog.Get(operation).DialogFilter;
    }

    public static IReadOnlyList<string> GetFolderSearchPatterns(ConversionOperation operation)
    {
        return OperationCatalog.Get(operation).FolderSearchPatterns;
    }

    internal static Func<string, bool> CreateFilePredicate(ConversionOperation operation)
    {
        var patterns = GetFolderSearchPatterns(operation);
        // Each pattern is reduced to its extension, so "*.docx" becomes ".docx". Patterns without
        // an extension add nothing to the set.
        var extensions = patterns
            .Select(Path.GetExtension)
            .Where(extension => !string.IsNullOrWhiteSpace(extension))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only the exact pattern "*.*" turns on match-all, which also accepts files with no
        // extension.
        var matchAll = patterns.Any(pattern => string.Equals(pattern, "*.*", StringComparison.Ordinal));

        // Only the extension is compared, ignoring case, so "Report.DOCX" matches "*.docx" and any
        // name part of a pattern has no effect.
        return path => matchAll || extensions.Contains(Path.GetExtension(path));
    }
}
