using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;

/// <summary>
/// WebP input is read only through an installed WIC decoder, and only when that decoder decodes
/// the three built-in 2x2 probes (lossy, lossless, lossy with alpha) to the expected pixels. Still
/// images only: an animated WebP is refused rather than reduced to its first frame. No codec is
/// installed and no WebP is written.
/// </summary>
public static class WebpInputPolicy
{
    private const string LossyProbe = "UklGRkAAAABXRUJQVlA4IDQAAAAwAgCdASoCAAIAAMASJaACdLoB+AH4AARoAAD++iGX/3easNN39a3/9aOfron+tHP/WVgA";
    private const string LosslessProbe = "UklGRhwAAABXRUJQVlA4TA8AAAAvAUAAAAcQ/Y/+ByKi/wEA";
    private const string AlphaProbe = "UklGRl4AAABXRUJQVlA4WAoAAAAQAAAAAQAAAQAAQUxQSAUAAAAAgICAgABWUDggMgAAAPABAJ0BKgIAAgAAwBIloAJ0ugH4AARMAAD+/mah//rRz9dE/1o5/60c/+Uqi1TbigAA";
    private static readonly Lazy<bool> DecoderWorks = new(ProbeDecoder);

    public static void DemandInputs(IEnumerable<string> inputs)
    {
        foreach (var input in inputs) DemandInput(input);
    }

    public static void DemandInput(string inputFile)
    {
        if (!IsWebp(inputFile)) return;
        if (!DecoderWorks.Value)
            throw new NotSupportedException(UiText.T("WebP输入需要已安装且能解码有损/无损/透明探针的WIC解码器；本机未满足，不自动安装编解码器。"));
        if (IsAnimated(inputFile))
            throw new NotSupportedException(UiText.T("动画WebP不受支持，不回退为首帧。"));
    }

    /// <summary>A .webp name or a RIFF/WEBP signature; a missing file is judged by its name alone.</summary>
    public static bool IsWebp(string path)
    {
        if (string.Equals(Path.GetExtension(path), ".webp", StringComparison.OrdinalIgnoreCase)) return true;
        var header = ReadHeader(path, 12);
        return header.Length == 12 && Encoding.ASCII.GetString(header, 0, 4) == "RIFF" && Encoding.ASCII.GetString(header, 8, 4) == "WEBP";
    }

    /// <summary>The extended header (VP8X) carries the animation flag in bit 1 of its first byte.</summary>
    private static bool IsAnimated(string path)
    {
        var header = ReadHeader(path, 21);
        return header.Length == 21 && Encoding.ASCII.GetString(header, 12, 4) == "VP8X" && (header[20] & 0x02) != 0;
    }

    private static byte[] ReadHeader(string path, int length)
    {
        if (!File.Exists(path)) return [];
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var buffer = new byte[length];
        int total = 0, read;
        while (total < length && (read = stream.Read(buffer, total, length - total)) > 0) total += read;
        return total == length ? buffer : buffer[..total];
    }

    private static bool ProbeDecoder()
    {
        try
        {
            return Probe(LossyProbe, p => p[2] > 200 && p[1] < 40 && p[0] < 40 && p[3] == 255) &&
                Probe(LosslessProbe, p => p[2] == 255 && p[1] == 0 && p[0] == 0 && p[3] == 255) &&
                Probe(AlphaProbe, p => p[0] > 200 && p[3] is > 100 and < 160);
        }
        catch (Exception exception) when (exception is NotSupportedException or FileFormatException or IOException or InvalidOperationException or ArgumentException or System.Runtime.InteropServices.COMException or TypeLoadException)
        {
            return false;
        }
    }

    /// <summary>Decodes one probe and checks every Bgra32 pixel.</summary>
    private static bool Probe(string base64, Func<byte[], bool> expected)
    {
        using var stream = new MemoryStream(Convert.FromBase64String(base64), false);
        var decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
        if (decoder.Frames.Count != 1 || decoder.Frames[0].PixelWidth != 2 || decoder.Frames[0].PixelHeight != 2) return false;
        var pixels = new byte[16];
        new FormatConvertedBitmap(decoder.Frames[0], PixelFormats.Bgra32, null, 0).CopyPixels(pixels, 8, 0);
        for (int offset = 0; offset < pixels.Length; offset += 4)
            if (!expected(pixels[offset..(offset + 4)])) return false;
        return true;
    }
}
