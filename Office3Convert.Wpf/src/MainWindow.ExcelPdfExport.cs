/*
 * Moves the Excel PDF print settings between the window's controls and an ExcelPdfExportOptions:
 * one method reads them, with validation, and the other writes saved options back.
 */
using System;
using System.Windows;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class MainWindow
{
    private ExcelPdfExportOptions? BuildExcelPrintOptions(ConversionOperation operation)
    {
        if (!ExcelPdfExportPolicy.Supports(operation)) return null;
        // One worksheet per line; blank lines are dropped.
        var worksheets = ExcelWorksheetsText.Text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries);
        var printArea = string.IsNullOrWhiteSpace(ExcelPrintAreaText.Text) ? null : ExcelPrintAreaText.Text.Trim();
        var orientation = ExcelOrientationCombo.SelectedItem is ExcelPrintOrientation value ? value : ExcelPrintOrientation.Preserve;
        var fitWide = ExcelFitWideCheck.IsChecked == true;
        // All defaults give null, so the request carries no Excel options.
        if (worksheets.Length == 0 && printArea is null && orientation == ExcelPrintOrientation.Preserve && !fitWide) return null;
        var options = new ExcelPdfExportOptions
        {
            Worksheets = worksheets,
            PrintArea = printArea,
            Orientation = orientation,
            FitToOnePageWide = fitWide
        };
        // Validated through a minimal request holding only these options; a validation error
        // propagates to the caller.
        ExcelPdfExportPolicy.Validate(new ConversionRequest
        {
            Operation = operation,
            InputFiles = Array.Empty<string>(),
            OutputDirectory = ".",
            ToolsDirectory = ".",
            ExcelPdfOptions = options
        });
        return options;
    }
    private void ApplyExcelPrintOptions(ExcelPdfExportOptions? options)
    {
        ExcelWorksheetsText.Text = string.Join(Environment.NewLine, options?.Worksheets ?? Array.Empty<string>());
        ExcelPrintAreaText.Text = options?.PrintArea ?? "";
        // Null options reset the controls to their defaults.
        ExcelOrientationCombo.SelectedItem = options?.Orientation ?? ExcelPrintOrientation.Preserve;
        ExcelFitWideCheck.IsChecked = options?.FitToOnePageWide == true;
    }
}
