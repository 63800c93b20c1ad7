/*
 * Holds a preprocessed page bitmap and the rotation used to make it, orientation plus deskew, and
 * maps word boxes from the prepared image back into source render coordinates. Rebase moves the
 * mapping origin to a recognition region's top-left corner, while the rotation centre keeps the
 * size given to the constructor. Disposing releases the bitmap.
 */
using System;
using System.Linq;
using SkiaSharp;

namespace Office3Convert.Core;

/// <summary>引擎预处理后的页面及逆向坐标映射。</summary>
internal sealed class OcrPreparedPage : IDisposable
{
    private readonly double _radians;
    private readonly int _mappingWidth;
    private readonly int _mappingHeight;
    private int _originX;
    private int _originY;

    public OcrPreparedPage(SKBitmap bitmap,int sourceWidth,int sourceHeight,int preparedWidth,int preparedHeight,int orientationDegrees,double deskewDegrees,bool blankCandidate)
    {
        // _radians combines orientation and deskew in one angle. _mappingWidth and _mappingHeight
        // keep the constructor's source size even after Rebase.
        Bitmap=bitmap;SourceWidth=sourceWidth;SourceHeight=sourceHeight;_mappingWidth=sourceWidth;_mappingHeight=sourceHeight;PreparedWidth=preparedWidth;PreparedHeight=preparedHeight;OrientationDegrees=orientationDegrees;DeskewDegrees=deskewDegrees;BlankCandidate=blankCandidate;_radians=(orientationDegrees+deskewDegrees)*Math.PI/180d;
    }
    public SKBitmap Bitmap {get;}
    public int SourceWidth {get;private set;}
    public int SourceHeight {get;private set;}
    internal double SourceCenterX=>_originX+(_mappingWidth/2d);
    internal double SourceCenterY=>_originY+(_mappingHeight/2d);
    /// <summary>
    /// Rebase changes the origin and the reported SourceWidth and SourceHeight, but not the mapping
    /// size used for centring and clamping.
    /// </summary>
    internal void Rebase(OcrRecognitionRegion region){_originX=region.Left;_originY=region.Top;SourceWidth=region.RasterWidth;SourceHeight=region.RasterHeight;}
    public int PreparedWidth {get;}
    public int PreparedHeight {get;}
    public int OrientationDegrees {get;}
    public double DeskewDegrees {get;}
    public bool BlankCandidate {get;}

    /// <summary>把预处理图中的词框映射回原始渲染坐标系。</summary>
    public OcrWordResult MapWordToSource(OcrWordResult word)
    {
        // All four corners are mapped because the rotation can turn any of them into the extreme.
        var corners=new[]{MapPoint(word.X,word.Y),MapPoint(word.X+word.Width,word.Y),MapPoint(word.X,word.Y+word.Height),MapPoint(word.X+word.Width,word.Y+word.Height)};
        // Left and top are clamped to the last pixel inside the mapped area, right and bottom to
        // its far edge, and width and height are kept at least 1.
        var left=Math.Max(_originX,Math.Min(_originX+_mappingWidth-1,corners.Min(p=>p.X)));
        var top=Math.Max(_originY,Math.Min(_originY+_mappingHeight-1,corners.Min(p=>p.Y)));
        var right=Math.Min(_originX+_mappingWidth,corners.Max(p=>p.X));
        var bottom=Math.Min(_originY+_mappingHeight,corners.Max(p=>p.Y));
        return word with{X=left,Y=top,Width=Math.Max(1,right-left),Height=Math.Max(1,bottom-top)};
    }

    public void Dispose()=>Bitmap.Dispose();

    private (double X,double Y) MapPoint(double x,double y)
    {
        double dx=x-(PreparedWidth/2d),dy=y-(PreparedHeight/2d);
        double cos=Math.Cos(_radians),sin=Math.Sin(_radians);
        // Rotates the offset from the prepared image's centre by _radians and moves it to the
        // source centre. Example at 90°: dx=10, dy=0 gives (cx, cy-10).
        return(cos*dx+sin*dy+SourceCenterX,-sin*dx+cos*dy+SourceCenterY);
    }
}
