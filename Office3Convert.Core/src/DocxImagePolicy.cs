/*
 * Checks and applies an image policy to a PDF-derived DOCX layout before the images are written.
 * The policy can cap the display size in points, cap the pixel density, and re-encode images as
 * PNG or JPEG. Apply rebuilds every page with transformed images. Its local functions share
 * running totals for decoded pixels, input bytes and output bytes, so the budgets count all images
 * in page order. An image that needs no resampling under Preserve encoding keeps its bytes and
 * only gets the new render size.
 */
#nullable disable
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Media.Imaging;

namespace Office3Convert.Core;

public static class DocxImagePolicy
{
    public static bool Supports(ConversionOperation operation)=>operation is ConversionOperation.PdfToDocx or ConversionOperation.PdfOcrDocx;
    public static void Validate(ConversionRequest request)
    {
        var options=request.DocxImageOptions;
        if(options is null)return;
        if(!Supports(request.Operation)||request.DocxLayoutMode!=DocxLayoutMode.Compatibility)throw new ArgumentException(UiText.T("图片策略只用于Editable DOCX输出。"));
        ValidateOptions(options);
    }
    public static void ValidateOptions(DocxImageOptions options)
    {
        foreach(var value in new[]{options.MaximumWidthPoints,options.MaximumHeightPoints})
            if(value is {} f&&(double.IsNaN(f)||double.IsInfinity(f)||f<1||f>14400))throw new ArgumentException(UiText.T("DOCX图片显示上限须为1～14400磅。"));
        // The && binds tighter than ||, so the encoding check runs even when no DPI is set.
        if(options.MaximumDpi is {} dpi&&(dpi<36||dpi>600)||!Enum.IsDefined(typeof(DocxImageEncoding),options.Encoding))throw new ArgumentException(UiText.T("DOCX最高DPI须为36～600，编码类型须明确支持。"));
        if(options.Encoding==DocxImageEncoding.Jpeg)
        {
            if(options.JpegQuality is not ( >=1 and <=100))throw new ArgumentException(UiText.T("JPEG须明确填写1～100质量。"));
            ImageJpegBackground.Validate(options.JpegBackgroundColor);
        }
        else if(options.JpegQuality is not null||options.JpegBackgroundColor!="#FFFFFF")throw new ArgumentException(UiText.T("JPEG质量/背景只用于明确JPEG编码。"));
        // Preserve encoding with no size or DPI limit would change nothing, so it is rejected.
        if(options.MaximumWidthPoints is null&&options.MaximumHeightPoints is null&&options.MaximumDpi is null&&options.Encoding==DocxImageEncoding.Preserve)throw new ArgumentException(UiText.T("请至少明确设置图片尺寸、最高DPI或编码策略。"));
    }
    internal static PdfDocxLayoutDocument Apply(PdfDocxLayoutDocument layout,DocxImageOptions options,CancellationToken token)
    {
        if(options is null)return layout;
        ValidateOptions(options);
        long totalPixels=0,totalBytes=0,totalOutput=0;
        // ToArray runs every transform right away, so budget and cancellation exceptions are
        // raised inside Apply.
        return new PdfDocxLayoutDocument(layout.Pages.Select(Page).ToArray(),layout.SkippedImageCount);
        // Output bytes count toward this budget, and that includes images whose original bytes
        // were kept.
        PdfDocxImage Count(PdfDocxImage image){if((totalOutput+=image.Bytes.Length)>256L*1024*1024)throw new InvalidDataException(UiText.T("DOCX图片输出编码累计超过256MiB。"));return image;}
        PdfDocxLayoutPage Page(PdfDocxLayoutPage page)=>page with{Images=page.Images.Select(Transform).ToArray()};
        PdfDocxImage Transform(PdfDocxImage image)
        {
            token.ThrowIfCancellationRequested();if(image.Bytes.Length>128L*1024*1024)throw new InvalidDataException(UiText.T("DOCX单图编码超过128MiB。"));
            totalBytes+=image.Bytes.Length;if(totalBytes>256L*1024*1024)throw new InvalidDataException(UiText.T("DOCX图片编码累计超过256MiB。"));
            using var input=new MemoryStream(image.Bytes,false);var decoder=BitmapDecoder.Create(input,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.Default);
            if(decoder.Frames.Count!=1)throw new InvalidDataException(UiText.T("DOCX图片策略只接受独立静态图片，不丢弃多帧内容。"));
            var frame=decoder.Frames[0];long pixels=(long)frame.PixelWidth*frame.PixelHeight;
            // Because || short-circuits, an image is added to the pixel total only after it passes
            // the edge and single-image checks.
            if(frame.PixelWidth is <1 or>16384||frame.PixelHeight is <1 or>16384||pixels>16000000||(totalPixels+=pixels)>128000000)throw new InvalidDataException(UiText.T("DOCX图片超过1600万单图/1.28亿累计像素或16384边长安全预算。"));
            // The box size in points comes from the layout coordinates, with Top above Bottom.
            double w=image.Right-image.Left,h=image.Top-image.Bottom;
            // The factor only shrinks the image. For a 600×300 box with a width cap of 300 and a
            // height cap of 400, the ratios are 0.5 and 1.33, so the factor is 0.5.
            double factor=Math.Min(1,Math.Min(options.MaximumWidthPoints is {} mw?mw/w:1,options.MaximumHeightPoints is {} mh?mh/h:1));
            double renderWidth=w*factor,renderHeight=h*factor;
            var layoutImage=image with{RenderWidthPoints=renderWidth,RenderHeightPoints=renderHeight};
            // A zero-width box makes the ratio infinite, the factor stays at 1 and the render
            // width is 0, so the image is rejected here.
            if(double.IsNaN(renderWidth)||double.IsInfinity(renderWidth)||double.IsNaN(renderHeight)||double.IsInfinity(renderHeight)||renderWidth<1||renderHeight<1)throw new ArgumentException(UiText.T("图片等比例缩放后任一边须至少1磅，请调整显示上限。"));
            // If a 300 pt render at 150 DPI allows 625 px but the frame is 1250 px wide, the scale
            // is 0.5. The smaller axis ratio wins.
            double displayScale=options.MaximumDpi is {} maxDpi ? Math.Min(1,Math.Min(renderWidth*maxDpi/72/frame.PixelWidth,renderHeight*maxDpi/72/frame.PixelHeight)) : 1;
            if(options.MaximumDpi is {} dpiLimit&&(renderWidth*dpiLimit/72<1||renderHeight*dpiLimit/72<1))throw new ArgumentException(UiText.T("当前显示尺寸无法在最高DPI内容纳至少一个像素，请调整策略。"));
            if(displayScale==1&&options.Encoding==DocxImageEncoding.Preserve)return Count(layoutImage);
            var source=ImageMetadataPolicy.PreviewDisplay(frame,frame.ColorContexts);
            if(displayScale<1)
            {
                // Floor keeps the result within the DPI limit: 1250×0.5 gives 625. Max keeps each
                // side at least 1 px.
                int nw=Math.Max(1,(int)Math.Floor(frame.PixelWidth*displayScale)),nh=Math.Max(1,(int)Math.Floor(frame.PixelHeight*displayScale));
                source=ImageTransform.Apply(source,new ImageTransformOptions{Mode=ImageResizeMode.Exact,Width=nw,Height=nh},token);
            }
            bool jpeg=options.Encoding==DocxImageEncoding.Jpeg;
            // JPEG has no alpha channel, so the image is first composited onto the chosen
            // background.
            if(jpeg)source=ImageJpegBackground.Composite(source,options.JpegBackgroundColor,token);
            BitmapEncoder encoder=jpeg ? new JpegBitmapEncoder{QualityLevel=options.JpegQuality!.Value} : new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            using var output=new BoundedStream();encoder.Save(output);token.ThrowIfCancellationRequested();
            return Count(layoutImage with{Bytes=output.ToArray(),Extension=jpeg?".jpg":".png",ContentType=jpeg?"image/jpeg":"image/png"});
        }
    }
    /// <summary>
    /// A MemoryStream that refuses to grow past 128 MiB, so an encoder that writes too much fails
    /// during the write.
    /// </summary>
    private sealed class BoundedStream:MemoryStream
    {
        private const long Limit=128L*1024*1024;
        public override void Write(byte[] buffer,int offset,int count){if(Position+count>Limit)throw new InvalidDataException(UiText.T("DOCX图片重编码超过128MiB。"));base.Write(buffer,offset,count);}
        public override void WriteByte(byte value){if(Position>=Limit)throw new InvalidDataException(UiText.T("DOCX图片重编码超过128MiB。"));base.WriteByte(value);}
        public override void SetLength(long value){if(value>Limit)throw new InvalidDataException(UiText.T("DOCX图片重编码超过128MiB。"));base.SetLength(value);}
    }
}
