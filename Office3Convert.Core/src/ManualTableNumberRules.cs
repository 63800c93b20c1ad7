/*
 * Checks whether a cell's text is a plain number under a chosen separator convention and, if so,
 * rewrites it in invariant form with a point as decimal separator and no grouping. Preview turns
 * that result into the label shown for a cell.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Office3Convert.Core;

public static class ManualTableNumberRules
{
    public static bool TryNumber(string value, ManualTableNumberRule rule, out string number)
    {
        number = "";
        if (value is null || value.Length > 32767
            || !Enum.IsDefined(typeof(ManualTableNumberRule), rule))
        {
            return false;
        }

        var candidate = value.Trim();
        var commaDecimal = rule == ManualTableNumberRule.DecimalCommaNoGrouping
            || rule is ManualTableNumberRule.DecimalCommaPointGrouping
                or ManualTableNumberRule.DecimalCommaSpaceGrouping;
        var grouping = rule switch
        {
            ManualTableNumberRule.DecimalPointCommaGrouping => ",",
            ManualTableNumberRule.DecimalCommaPointGrouping => ".",
            ManualTableNumberRule.DecimalCommaSpaceGrouping => " ",
            _ => ""
        };
        if (rule == ManualTableNumberRule.DecimalCommaSpaceGrouping)
        {
            // Non-breaking spaces count as the space grouping separator.
            candidate = candidate.Replace('\u00A0', ' ');
        }

        var integer = "(?:0|[1-9][0-9]*)";
        if (grouping.Length > 0)
        {
            // A grouped integer needs one to three leading digits followed by full three-digit
            // groups. Ungrouped digits still pass, and leading zeros such as "007" never do.
            // Example: under comma grouping "1,234,567" matches but "12,34" does not.
            integer = "(?:0|[1-9][0-9]*|[1-9][0-9]{0,2}(?:"
                + Regex.Escape(grouping) + @"[0-9]{3})+)";
        }
        var decimalSeparator = commaDecimal ? "," : ".";
        if (!Regex.IsMatch(candidate,
                "^[+-]?" + integer + "(?:" + Regex.Escape(decimalSeparator)
                + @"[0-9]+)?$", RegexOptions.CultureInvariant)
            || candidate.Count(char.IsDigit) > 15)
        {
            return false;
        }

        // Example: "+1.234,5" under DecimalCommaPointGrouping becomes "1234,5", then "1234.5" once
        // the plus sign is removed.
        var normalized = grouping.Length > 0 ? candidate.Replace(grouping, "") : candidate;
        if (commaDecimal)
        {
            normalized = normalized.Replace(',', '.');
        }
        if (normalized.StartsWith("+", StringComparison.Ordinal))
        {
            normalized = normalized.Substring(1);
        }

        if (!decimal.TryParse(normalized,
                System.Globalization.NumberStyles.AllowLeadingSign
                | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out _))
        {
            return false;
        }

        number = normalized;
        return true;
    }

    /// <summary>
    /// Only a Number kind with a rule attempts parsing; other cases get fixed labels, and a failed
    /// parse gets a text label.
    /// </summary>
    public static string Preview(string value, ManualTableCellKind kind,
        ManualTableNumberRule? rule) =>
        kind != ManualTableCellKind.Number || rule is null
            ? kind != ManualTableCellKind.Text ? "沿原类型规则" : "文本（保留原值）"
        : TryNumber(value, rule.Value, out var number) ? "数字：" + number
        : "文本（规则不符/前导零/精度上限）";
}
