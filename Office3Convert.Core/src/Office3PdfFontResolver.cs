using PdfSharp.Fonts;

namespace Office3Convert.Core;

/// <summary>
/// Gives PDFsharp the fonts the program draws with ("Office3ConvertWatermark", "Office3ConvertOcr"
/// and any other family) from the system's font folder: a TrueType font with Chinese glyphs on
/// Windows (SimHei), else Arial, else DejaVu Sans. Bold uses a bold file when there is one and is
/// simulated otherwise; italic is always simulated.
/// </summary>
public sealed class Office3PdfFontResolver : IFontResolver
{
    private const string Regular = "Office3Regular", Bold = "Office3Bold";
    private static readonly object Gate = new();
    private readonly Dictionary<string, byte[]> _faces = new(StringComparer.Ordinal);

    /// <summary>Installs the resolver once per process, unless the host installed its own.</summary>
    public static void EnsureInitialized()
    {
        lock (Gate)
        {
            if (GlobalFontSettings.FontResolver is null) GlobalFontSettings.FontResolver = new Office3PdfFontResolver();
        }
    }

    public FontResolverInfo? ResolveTypeface(string familyName, bool bold, bool italic)
    {
        var boldFile = bold && Find(true) is not null;
        return new FontResolverInfo(boldFile ? Bold : Regular, bold && !boldFile, italic);
    }

    public byte[]? GetFont(string faceName)
    {
        lock (_faces)
        {
            if (_faces.TryGetValue(faceName, out var bytes)) return bytes;
            var path = Find(faceName == Bold) ?? Find(false) ??
                throw new InvalidOperationException(UiText.T("系统中未找到可用于PDF文字的TrueType字体。"));
            return _faces[faceName] = File.ReadAllBytes(path);
        }
    }

    private static string? Find(bool bold)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        string[] candidates = bold
            ? [Path.Combine(windows, "simhei.ttf"), Path.Combine(windows, "arialbd.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf"]
            : [Path.Combine(windows, "simhei.ttf"), Path.Combine(windows, "arial.ttf"), "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"];
        return candidates.FirstOrDefault(path => Path.IsPathRooted(path) && File.Exists(path));
    }
}
