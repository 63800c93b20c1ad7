using System.Runtime.CompilerServices;

namespace Office3Convert.Core;

/// <summary>State of one engine, tool or program the conversions need.</summary>
public enum CapabilityState
{
    Available,
    /// <summary>Present but needs attention, e.g. a tool whose models are incomplete.</summary>
    Degraded,
    Missing
}

/// <summary>
/// Finds which built-in engines, Office programs and outside tools are usable here. The worker's
/// health check finds <see cref="Detect"/> by reflection, so it stays the only Detect method.
/// </summary>
public sealed class CapabilityDetector
{
    /// <summary>Ids as the desktop names them (UiLabels.CapabilityName).</summary>
    public CapabilityReport Detect(string legacyProjectDirectory = "", string tools = "")
    {
        tools = string.IsNullOrWhiteSpace(tools) ? LegacyProjectLocator.DefaultToolsDirectory : tools;
        var items = new List<CapabilityStatus>
        {
            Assembly("PDFsharp", "PDF engine (PDFsharp)", typeof(PdfSharp.Pdf.PdfDocument)),
            Assembly("PdfPig", "PDF text and table engine (PdfPig)", typeof(UglyToad.PdfPig.PdfDocument)),
            PdfImageEngine(),
            Wic(),
            new("Windows.Media.Ocr", "Windows OCR", CapabilityState.Missing, "This build has no Windows OCR engine; OCR runs through Tesseract."),
            Tesseract(tools),
            Office("Word.Application", "Microsoft Word"),
            Office("Excel.Application", "Microsoft Excel"),
            Office("PowerPoint.Application", "Microsoft PowerPoint"),
            Tool(tools, "p2s.exe", "PDF to SWF tool"),
            Tool(tools, "pdftk.exe", "Legacy PDF tool"),
            LegacyRaster(tools),
            Tool(tools, "office.exe", "Legacy Office tool"),
            Legacy(legacyProjectDirectory, tools, "Convert.dll", "Legacy conversion library"),
            Legacy(legacyProjectDirectory, tools, "PDF2ManyX.ocx", "Legacy PDF control"),
        };
        return new CapabilityReport(items);
    }

    private static CapabilityStatus Assembly(string id, string name, Type type)
    {
        var assembly = type.Assembly.GetName();
        return new(id, name, CapabilityState.Available, assembly.Name + " " + assembly.Version);
    }

    private static CapabilityStatus PdfImageEngine()
    {
        var status = PdfImageEngineSupport.GetStatus();
        return new("PDFtoImage", "PDF image engine (PDFtoImage)", status.IsAvailable ? CapabilityState.Available : CapabilityState.Missing, status.Details);
    }

    /// <summary>The image transcoder is WPF imaging over WIC, which exists only on Windows with the desktop runtime.</summary>
    private static CapabilityStatus Wic()
    {
        const string id = "WIC", name = "Image engine (WIC)";
        if (!OperatingSystem.IsWindows()) return new(id, name, CapabilityState.Missing, "Windows Imaging Component needs Windows.");
        try { return new(id, name, CapabilityState.Available, LoadWic()); }
        catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or TypeLoadException or NotSupportedException)
        {
            return new(id, name, CapabilityState.Missing, exception.GetBaseException().Message);
        }
    }

    // Kept apart so that a missing PresentationCore fails here, inside the catch above.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string LoadWic() => typeof(System.Windows.Media.Imaging.BitmapDecoder).Assembly.GetName().ToString();

    private static CapabilityStatus Tesseract(string tools)
    {
        var availability = TesseractOcrEngineAdapter.GetAvailability(tools, string.Empty);
        var state = availability.Available ? CapabilityState.Available
            : availability.ExecutablePath is null ? CapabilityState.Missing : CapabilityState.Degraded;
        return new("Tesseract.OCR", "Tesseract OCR", state, availability.Details);
    }

    private static CapabilityStatus Office(string programId, string name)
    {
        if (!OperatingSystem.IsWindows()) return new(programId, name, CapabilityState.Missing, "Office automation needs Windows.");
        return Type.GetTypeFromProgID(programId) is null
            ? new(programId, name, CapabilityState.Missing, programId + " is not registered.")
            : new(programId, name, CapabilityState.Available, programId + " is registered.");
    }

    private static CapabilityStatus Tool(string tools, string fileName, string name)
    {
        var path = Path.Combine(tools, fileName);
        return File.Exists(path)
            ? new(fileName, name, CapabilityState.Available, Path.GetFullPath(path))
            : new(fileName, name, CapabilityState.Missing, fileName + " was not found in " + tools + ".");
    }

    /// <summary>ptj.exe runs only when its certified copy is present; an uncertified one is present but unusable.</summary>
    private static CapabilityStatus LegacyRaster(string tools)
    {
        var tool = Tool(tools, "ptj.exe", "Legacy PDF image tool");
        if (tool.State != CapabilityState.Available) return tool;
        var status = LegacyPdfRasterSupport.GetStatus(tools);
        return status.IsAvailable ? tool : tool with { State = CapabilityState.Degraded, Details = status.Reason ?? tool.Details };
    }

    private static CapabilityStatus Legacy(string legacyProjectDirectory, string tools, string fileName, string name)
    {
        var found = new[] { legacyProjectDirectory, tools }
            .Where(directory => !string.IsNullOrWhiteSpace(directory))
            .Select(directory => Path.Combine(directory, fileName))
            .FirstOrDefault(File.Exists);
        return found is null
            ? new(fileName, name, CapabilityState.Missing, fileName + " was not found.")
            : new(fileName, name, CapabilityState.Available, Path.GetFullPath(found));
    }
}

public static class CapabilityReportExtensions
{
    /// <summary>
    /// Why the operation cannot run with these capabilities, or null when it can: the engine has
    /// no handler for it, or its Office program, the SWF tool, the legacy office.exe, an OCR
    /// engine or a built-in engine it uses is missing. A missing PDF image engine counts only when
    /// the certified ptj.exe fallback is missing too; OCR needs Tesseract unless Windows OCR is here.
    /// </summary>
    public static string? GetUnavailableReason(this CapabilityReport report, ConversionOperation operation)
    {
        var descriptor = OperationCatalog.Get(operation);
        if (!descriptor.HasEngineHandler) return $"Unsupported operation: {operation}";
        var required = new List<string>();
        if (operation.RequiresOffice()) required.Add(operation.RequiredOfficeProgramId());
        if (operation.RequiresSwfTool()) required.Add("p2s.exe");
        if (operation == ConversionOperation.PdfToLegacyDoc) required.Add("office.exe");
        if (descriptor.RequiresOcrEngine && !report.IsAvailable("Windows.Media.Ocr")) required.Add("Tesseract.OCR");
        if (operation.UsesBuiltInPdfEngine()) required.Add("PDFsharp");
        if (operation.UsesBuiltInPdfTextEngine()) required.Add("PdfPig");
        if (operation.UsesBuiltInImageTranscoder()) required.Add("WIC");
        if (operation.UsesBuiltInPdfImageEngine() && !report.IsAvailable("ptj.exe")) required.Add("PDFtoImage");
        foreach (var id in required)
        {
            if (report.IsAvailable(id)) continue;
            var item = report.Find(id);
            return item is null
                ? UiText.F($"缺少所需组件：{id}")
                : UiText.F($"缺少所需组件：{item.Name}（{item.Details}）");
        }
        return null;
    }
}
