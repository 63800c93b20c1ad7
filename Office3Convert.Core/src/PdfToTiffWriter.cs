/*
 * Renders chosen PDF pages through the Skia-based renderer and writes them as frames of one
 * multipage TIFF with the WPF TIFF encoder. Write first checks the request, the engine, the file
 * size, the page count and the pixel budgets, and only then renders. Each page goes through a PNG
 * hand-off into WPF pixels before it is encoded. After saving, the TIFF is checked by
 * ImageTiffPolicy and reopened, and each frame is decoded again. A fingerprint of the source taken
 * before parsing must still match at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Office3Convert.Core;

/// <summary>Writes the selected PDF pages into one multipage TIFF.</summary>
public static class PdfToTiffWriter
{
    /// <summary>Validates the PDF TIFF options of a request.</summary>
    public static void ValidateRequest(ConversionRequest request)
    {
        // TIFF options on any other operation are rejected instead of ignored, so a misrouted
        // request fails early.
        if(request.PdfTiffOptions is not null && request.Operation != ConversionOperation.PdfToTiff)
            throw new ArgumentException(UiText.T("PDF TIFF参数只用于PdfToTiff。"));
        if(request.PdfTiffOptions is { } options)
            ImageTiffPolicy.Validate(options);
    }

    public static void Write(ConversionRequest request, string input, string output, Action<string> log, CancellationToken token)
    {
        ValidateRequest(request);
        token.ThrowIfCancellationRequested();
        if(!PdfImageEngineSupport.GetStatus().IsAvailable)
            throw new NotSupportedException(UiText.T("PDF多页TIFF需要可用Modern PDFium/Skia；Win7尚未认证此操作。"));
        // Snapshot the source before PDF parsing so every render uses one stable byte sequence.
        using var source = new FileStream(input,FileMode.Open,FileAccess.Read,FileShare.Read);
        // 268,435,456 bytes is 256 MiB. The limit also keeps the checked int cast when the file is
        // buffered below well within range.
        if(source.Length>268_435_456L)
            throw new NotSupportedException(UiText.T("PDF TIFF源安全上限256MiB。"));
        var snapshot = ConversionInputFingerprint.Capture(input);
        using var document = PdfReader.Open(source,request.InputPassword??string.Empty,PdfDocumentOpenMode.Import);
        if(document.PageCount<1||document.PageCount>10_000)
            throw new NotSupportedException(UiText.T("PDF TIFF源页数无效或超过10000页安全上限。"));
        // A blank range selects every page. Indexes are zero-based, which is why logs and progress
        // add one.
        IReadOnlyList<int> indexes=string.IsNullOrWhiteSpace(request.PageRange)?PdfPageRangeParser.AllPageIndexes(document.PageCount):PdfPageRangeParser.ParsePageIndexes(request.PageRange,document.PageCount);
        // TIFF frames are visible selected pages only.
        var geometries=indexes.Select(index=>PdfManualTableGeometry.FromPage(document.Pages[index],document.PageCount)).ToArray();
        long budget=0;
        var dimensions=geometries.Select(g=>
        {
            // PDF sizes are in points, 72 per inch. For example, 612 pt at 150 DPI gives
            // ceil(612*150/72) = 1275 px.
            var w=(int)Math.Ceiling(g.Width*request.PdfImageDpi/72.0);
            var h=(int)Math.Ceiling(g.Height*request.PdfImageDpi/72.0);
            return (w,h);
        }).ToArray();
        foreach(var size in dimensions)
        {
            budget+=(long)size.w*size.h;
            // The running total is added before the test, so the frame that pushes the whole
            // document past 64 million pixels is the one rejected. Each frame is also capped at 16
            // million pixels and 16384 px per side.
            if(size.w<1||size.w>16384||size.h<1||size.h>16384||(long)size.w*size.h>16_000_000L||budget>64_000_000L)
                throw new NotSupportedException(UiText.T("PDF TIFF每帧1600万/整份6400万像素、宽高16384安全预算已超限，请降低渲染DPI或减少所选页。"));
        }
        // The page-count and geometry reads above used this stream, so it is rewound before the
        // whole file is copied into memory for the renderer.
        source.Position=0;
        var bytes=new byte[checked((int)source.Length)];
        for(int offset=0;offset<bytes.Length;){ token.ThrowIfCancellationRequested(); int read=source.Read(bytes,offset,bytes.Length-offset); if(read==0)throw new EndOfStreamException(); offset+=read; }
        var options=request.PdfTiffOptions??new ImageTiffOptions();
        // DPI left unset in the options falls back to the render DPI, so the TIFF's stated
        // resolution matches the rendered pixels.
        var effective=new ImageTiffOptions{Compression=options.Compression,DpiX=options.DpiX??request.PdfImageDpi,DpiY=options.DpiY??request.PdfImageDpi};
        var encoder=new System.Windows.Media.Imaging.TiffBitmapEncoder{Compression=ImageTiffPolicy.Compression(effective)};
        for(int p=0;p<indexes.Count;p++){
            token.ThrowIfCancellationRequested();var size=dimensions[p];ConversionProgressContext.Report("PdfTiffRendering",p,indexes.Count,indexes[p]+1);
            using var bitmap=PdfImageRenderer.RenderBoundPage(bytes,indexes[p],request.PdfImageDpi,size.w,size.h,request.InputPassword,request.ImageGrayscale);
            // The renderer must return exactly the size computed above, because the buffers and
            // the later reopen check rely on it.
            if(bitmap.Width!=size.w||bitmap.Height!=size.h)throw new InvalidDataException(UiText.T("TIFF渲染尺寸与可见页几何不一致。"));
            // The Skia bitmap is handed to WPF as PNG bytes. It is decoded there and converted to
            // Bgra32 at 4 bytes per pixel, hence the stride of size.w*4.
            using var png=bitmap.Encode(SkiaSharp.SKEncodedImageFormat.Png,100) ?? throw new IOException(UiText.T("无法编码中间页像素。"));
            using var pngStream=new MemoryStream(png.ToArray(),false);
            var decoded=BitmapDecoder.Create(pngStream,BitmapCreateOptions.PreservePixelFormat|BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.OnLoad).Frames[0];
            var pixels=new byte[checked(size.w*size.h*4)];var converted=new FormatConvertedBitmap(decoded,System.Windows.Media.PixelFormats.Bgra32,null,0);converted.CopyPixels(pixels,size.w*4,0);
            // The frame is rebuilt with the effective DPI and frozen so it is immutable before it
            // is added to the encoder.
            var source2=BitmapSource.Create(size.w,size.h,effective.DpiX!.Value,effective.DpiY!.Value,System.Windows.Media.PixelFormats.Bgra32,null,pixels,size.w*4);source2.Freeze();
            encoder.Frames.Add(ImageTiffPolicy.PrepareFrame(BitmapFrame.Create(source2),effective,token));log($"Prepared TIFF frame {p+1}/{indexes.Count} from physical page {indexes[p]+1}.");
        }
        token.ThrowIfCancellationRequested();
        using(var temporary=File.Create(output))encoder.Save(temporary);
        token.ThrowIfCancellationRequested();
        ImageTiffPolicy.ValidateEncoded(output,effective,indexes.Count,token);
        using(var saved=File.OpenRead(output)){
            var decoder=BitmapDecoder.Create(saved,BitmapCreateOptions.PreservePixelFormat|BitmapCreateOptions.IgnoreColorProfile,BitmapCacheOption.OnLoad);
            for(int frame=0;frame<indexes.Count;frame++)
            {token.ThrowIfCancellationRequested();var f=decoder.Frames[frame];var expected=dimensions[frame];if(f.PixelWidth!=expected.w||f.PixelHeight!=expected.h)throw new InvalidDataException(UiText.T("TIFF重开后的帧尺寸不符。"));int stride=checked(f.PixelWidth*f.Format.BitsPerPixel+7)/8;f.CopyPixels(new byte[checked(stride*f.PixelHeight)],stride,0);}
        }
        // Runs after the output is written, so a source that changed during conversion still fails
        // the whole call.
        if(!snapshot.MatchesCurrent())
            throw new IOException(UiText.T("TIFF转换期间源PDF已变化。"));
        log($"Verified TIFF: {indexes.Count} selected frame(s), {effective.Compression}, DPI {effective.DpiX}/{effective.DpiY}; render DPI {request.PdfImageDpi}, original source retained.");
    }
}
