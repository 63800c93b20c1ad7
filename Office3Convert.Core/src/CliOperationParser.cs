using System;

namespace Office3Convert.Core;

/// <summary>
/// Reads the CLI's --operation value: a member name in any case. Numbers and comma lists, which
/// Enum.TryParse would take, are refused.
/// </summary>
public static class CliOperationParser
{
    public static bool TryParse(string? value, out ConversionOperation operation)
    {
        foreach (var candidate in Enum.GetValues<ConversionOperation>())
        {
            if (string.Equals(candidate.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                operation = candidate;
                return true;
            }
        }
        operation = default;
        return false;
    }
}
