using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace Office3Convert.Core;

/// <summary>
/// Structural check of a DOCX or XLSX output as it is on disk now: the package opens and holds its
/// main document, or a workbook with at least one sheet. A missing file throws rather than failing.
/// </summary>
public static class CurrentOutputValidator
{
    public static bool IsValid(string path)
    {
        if (!File.Exists(path)) throw new FileNotFoundException("Output file was not found.", path);
        try
        {
            if (string.Equals(Path.GetExtension(path), ".docx", StringComparison.OrdinalIgnoreCase))
            {
                using var document = WordprocessingDocument.Open(path, false);
                return document.MainDocumentPart?.Document?.Body is not null;
            }
            if (string.Equals(Path.GetExtension(path), ".xlsx", StringComparison.OrdinalIgnoreCase))
            {
                using var workbook = SpreadsheetDocument.Open(path, false);
                return workbook.WorkbookPart?.Workbook?.Sheets?.Elements<Sheet>().Any() == true;
            }
            return false;
        }
        catch (Exception exception) when (exception is OpenXmlPackageException or InvalidDataException or IOException
            or System.Xml.XmlException or InvalidOperationException)
        {
            return false;
        }
    }
}
