/*
 * Previews the configured image transform on one frame of a single input image, then generates the
 * full output through either the legacy worker bridge or the in-process conversion engine. Each
 * action (load, preview, generate) goes through Run, which allows one action at a time, gives it a
 * fresh cancellation source, and finishes a close that was requested mid-action. On load the
 * source file and watermark settings are fingerprinted. Preview and generation re-check both and
 * refuse to continue if either differs. Only a successful preview enables generation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class ImageTransformPreviewWindow : Window
{
    private readonly ConversionRequest _request;
    private readonly bool _worker;
    /// <summary>
    /// Captured in the Loaded handler; while it is still null, preview and generation both fail
    /// with the changed-source error.
    /// </summary>
    private ConversionInputFingerprint _source = default!;
    /// <summary>
    /// Watermark fingerprint taken at load; WatermarkUnchanged compares every later recomputation
    /// against it.
    /// </summary>
    private string _watermarkFingerprint = default!;
    /// <summary>
    /// Replaced by Run for each action; the previous one is disposed first, and the last one on
    /// Closed.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// _closing marks a close that was postponed until the running action ends; _previewed, once
    /// set, lets SetControls enable GenerateButton.
    /// </summary>
    private bool _busy, _closing, _previewed;
    /// <summary>
    /// Frame count from the latest preview, used only in the dimensions text.
    /// </summary>
    private int _frames;

    public Image OriginalImage { get; } = new() { Height = 380, Stretch = Stretch.Uniform };
    public Image TransformedImage { get; } = new() { Height = 380, Stretch = Stretch.Uniform };
    public TextBox FrameText { get; } = new() { Text = "1", Width = 55, Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("预览此帧"), Margin = new Thickness(4), Padding = new Thickness(10) };
    public Button GenerateButton { get; } = new() { Content = UiText.T("生成全部帧"), Margin = new Thickness(4), Padding = new Thickness(10), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前操作"), Margin = new Thickness(4), Padding = new Thickness(10) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public TextBlock Dimensions { get; } = new() { Margin = new Thickness(4) };
    public IReadOnlyList<string> OutputPaths { get; private set; } = Array.Empty<string>();
    public bool IsWorking => _busy;

    /// <summary>
    /// Rejects anything other than a supported image-transform operation on exactly one input file
    /// with transform options, then runs ImageTransform.Validate before building any controls.
    /// </summary>
    public ImageTransformPreviewWindow(ConversionRequest request, bool worker)
    {
        if (!ImageTransform.Supports(request.Operation) || request.InputFiles.Count != 1 || request.ImageTransformOptions is null)
            throw new ArgumentException(UiText.T("请启用图片尺寸与裁切并选择一份图片。"));
        ImageTransform.Validate(request);
        _request = request; _worker = worker;
        Title = UiText.T("图片处理预览"); Width = 950; Height = 610; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var host = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel(); DockPanel.SetDock(top, Dock.Top); host.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("使用打开窗口时的参数；预览不写最终输出。生成处理所选图片的全部帧；主窗口开始可批量处理队列。"), TextWrapping = TextWrapping.Wrap });
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = UiText.T("帧号"), VerticalAlignment = VerticalAlignment.Center }); row.Children.Add(FrameText); row.Children.Add(PreviewButton); row.Children.Add(GenerateButton); row.Children.Add(CancelButton);
        top.Children.Add(row); top.Children.Add(Dimensions); top.Children.Add(Status);
        var grid = new Grid(); grid.ColumnDefinitions.Add(new()); grid.ColumnDefinitions.Add(new());
        var left = new StackPanel(); left.Children.Add(new TextBlock { Text = UiText.T("EXIF方向校正后的原图") }); left.Children.Add(OriginalImage);
        var right = new StackPanel(); right.Children.Add(new TextBlock { Text = UiText.T("旋转、翻转、裁切、缩放和亮度对比度结果") }); right.Children.Add(TransformedImage);
        Grid.SetColumn(right, 1); grid.Children.Add(left); grid.Children.Add(right); host.Children.Add(grid); Content = host;
        // A non-blank frame order means generation writes only the listed frames in that order, so
        // the button text says so.
        if (!string.IsNullOrWhiteSpace(request.ImageFrameOrder)) GenerateButton.Content = UiText.T("按指定顺序生成所选帧");
        PreviewButton.Click += (_, _) => Run(ShowFrameAsync);
        CancelButton.Click += (_, _) => _cancellation?.Cancel();
        GenerateButton.Click += (_, _) => Run(async token =>
        {
            // Generation needs a completed preview plus an unchanged source and watermark since
            // load, and the permission check runs before any conversion starts.
            if (!_previewed || _source is null || !_source.MatchesCurrent() || !WatermarkUnchanged()) throw new IOException(UiText.T("源图片已变化或水印已变化，请重新打开预览。"));
            new ProductPermissionService().Demand(_request);
            // In worker mode a missing default bridge surfaces as FileNotFoundException in Status;
            // otherwise the engine runs on the thread pool. Both get the window's cancellation
            // token.
            var result = _worker
                ? await new LegacyBridgeClient().ConvertAsync(_request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。")), null, token)
                : await Task.Run(() => new ConversionEngine().ConvertAsync(_request, null, token), token);
            OutputPaths = result.OutputFiles; Status.Text = UiText.T("已生成：") + string.Join("；", OutputPaths);
        });
        // Fingerprints are captured off the UI thread. With a frame order set, the frame box is
        // prefilled with the first selected zero-based index plus one (index 2 shows "3"). The
        // first preview then runs inside the same action.
        Loaded += (_, _) => Run(async token => { _source = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles[0]), token); _watermarkFingerprint = await Task.Run(() => ImageWatermark.Fingerprint(_request.ImageTransformOptions?.Watermark), token); if (!string.IsNullOrWhiteSpace(_request.ImageFrameOrder)) { var first = await Task.Run(() => { using var reader = ImageFrameReader.Open(_request.InputFiles[0]); return ImageFrameSelectionPolicy.Indexes(_request.ImageFrameOrder!, reader.FrameCount)[0]; }, token); FrameText.Text = (first + 1).ToString(System.Globalization.CultureInfo.InvariantCulture); } await ShowFrameAsync(token); });
        // Closing while busy is vetoed and cancellation requested; Run's finally block calls Close
        // again once the action unwinds.
        Closing += (_, e) => { if (_busy) { e.Cancel = true; _closing = true; _cancellation?.Cancel(); } };
        // Clearing the image sources drops the window's references to the decoded bitmaps.
        Closed += (_, _) => { _cancellation?.Dispose(); OriginalImage.Source = null; TransformedImage.Source = null; };
    }

    /// <summary>
    /// Because this is async void, every exception is caught and shown in Status rather than
    /// propagated. Calls made while another action runs or the window is closing are ignored
    /// outright, not queued.
    /// </summary>
    private async void Run(Func<CancellationToken, Task> action)
    {
        if (_busy || _closing) return;
        _busy = true; SetControls(); _cancellation?.Dispose(); _cancellation = new CancellationTokenSource();
        try { await action(_cancellation.Token); }
        catch (OperationCanceledException) { Status.Text = UiText.T("已取消，原件及已有输出保留。"); }
        catch (Exception ex) { Status.Text = ex.Message; }
        finally { _busy = false; SetControls(); if (_closing) Close(); }
    }

    /// <summary>
    /// Cancel is usable only during an action; Generate stays disabled until a preview has
    /// succeeded.
    /// </summary>
    private void SetControls() { PreviewButton.IsEnabled = !_busy; FrameText.IsEnabled = !_busy; GenerateButton.IsEnabled = !_busy && _previewed; CancelButton.IsEnabled = _busy; }
    private async Task ShowFrameAsync(CancellationToken token)
    {
        if (_source is null || !_source.MatchesCurrent() || !WatermarkUnchanged()) throw new IOException(UiText.T("源图片已变化或水印已变化，请重新打开预览。"));
        // Frame numbers are one-based: "0", "-1" or "abc" are rejected before the file is opened.
        if (!int.TryParse(FrameText.Text, out var page) || page < 1) throw new ArgumentException(UiText.T("预览帧号须为正整数。"));
        // Runs off the UI thread. The reader is opened with a flag that is true when metadata,
        // JPEG background or watermark options exist. The requested frame (page - 1) is
        // transformed first. With any of those three options, both images are converted for
        // display using the frame's color contexts. The watermark, JPEG background composite and
        // TIFF frame preparation then follow in that order. A page above the frame count, e.g. 5
        // of 3, throws the range message.
        var (original, transformed, frames, delay) = await Task.Run(() => { using var reader = ImageFrameReader.Open(_request.InputFiles[0], _request.ImageTransformOptions!.Metadata is not null || _request.ImageTransformOptions.JpegBackgroundColor is not null || _request.ImageTransformOptions.Watermark is not null); if (page > reader.FrameCount) throw new ArgumentException(UiText.F($"帧号须为1～{reader.FrameCount}。")); var frame = reader.ReadFrame(page - 1, token, 16_000_000L); var source = frame.Bitmap; var value = ImageTransform.Apply(source, _request.ImageTransformOptions!, token); if (_request.ImageTransformOptions!.Metadata is not null || _request.ImageTransformOptions.JpegBackgroundColor is not null || _request.ImageTransformOptions.Watermark is not null) { var contexts = reader.ColorContextsForPreview(page - 1); value = ImageMetadataPolicy.PreviewDisplay(value, contexts); source = ImageMetadataPolicy.PreviewDisplay(source, contexts); } if (_request.ImageTransformOptions!.Watermark is { } watermark) value = ImageWatermark.Apply(value, watermark, token); if (_request.ImageTransformOptions.JpegBackgroundColor is { } background) value = ImageJpegBackground.Composite(value, background, token); if (_request.ImageTransformOptions.Tiff is { } tiff) value = ImageTiffPolicy.PrepareFrame(BitmapFrame.Create(value), tiff, token); return (source, value, reader.FrameCount, frame.DelayMilliseconds); }, token);
        // A cancel that lands after the background work finishes still stops the UI from being
        // updated.
        token.ThrowIfCancellationRequested();
        // Re-checked because the file or watermark could change while the frame was decoding.
        if (!_source.MatchesCurrent() || !WatermarkUnchanged()) throw new IOException(UiText.T("预览期间源图片已变化或水印已变化。"));
        _frames = frames;
        OriginalImage.Source = original; TransformedImage.Source = transformed;
        Dimensions.Text = UiText.F($"第{page}/{_frames}帧：{original.PixelWidth}×{original.PixelHeight} → {transformed.PixelWidth}×{transformed.PixelHeight} 像素；输出DPI {transformed.DpiX:0.###}×{transformed.DpiY:0.###}。");
        // Only frames that report a delay get the GIF timing suffix.
        if (delay is { } delayMilliseconds) Dimensions.Text += UiText.F($" GIF延时 {delayMilliseconds} ms。");
        _previewed = true; Status.Text = UiText.T("有效预览已完成。");
    }
    /// <summary>
    /// Recomputes the fingerprint on every call, so edits made to the watermark options after load
    /// are detected.
    /// </summary>
    private bool WatermarkUnchanged() => _watermarkFingerprint == ImageWatermark.Fingerprint(_request.ImageTransformOptions?.Watermark);
}

/// <summary>
/// Returns minimum when value is below it, maximum when above, else value: Clamp(12, 1, 10) gives
/// 10, Clamp(-3, 0, 5) gives 0.
/// </summary>
internal static class WpfCompatibility { public static int Clamp(int value, int minimum, int maximum) => value < minimum ? minimum : value > maximum ? maximum : value; }
