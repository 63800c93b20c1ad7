/*
 * Previews margin cropping of a single PDF and then generates the cropped file. On load it
 * fingerprints the source, reads its page sizes, builds a whole-document crop candidate in a
 * private scratch directory and reads the candidate's page sizes. It then renders one chosen page
 * before and after cropping. Every button and the load step go through RunWork, so only one
 * operation runs at a time, under one shared cancellation source. The fingerprint is re-checked
 * before detection, preview and generation, and generation is enabled only after a successful
 * preview. Auto-detect swaps in a request carrying the chosen crop options and rebuilds the
 * candidate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Office3Convert.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Office3Convert.Wpf;

public sealed class PdfCropPreviewWindow : Window {
    private ConversionRequest _request;
    /// <summary>
    /// When true, ConvertAsync sends conversions to the legacy bridge worker; otherwise it runs the
    /// in-process engine.
    /// </summary>
    private readonly bool _worker;
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// Stays null until the Loaded work has captured it, which keeps auto-detect disabled until
    /// then.
    /// </summary>
    private ConversionInputFingerprint? _source;
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("crop-preview");
    /// <summary>
    /// Path of the cropped candidate PDF inside the scratch directory; preview renders its pages as
    /// the "after" image.
    /// </summary>
    private string? _candidate;
    /// <summary>
    /// Page sizes indexed by physical page minus one; ShowPageAsync bounds the page by _before and
    /// indexes _after with the same number.
    /// </summary>
    private IReadOnlyList<PdfCropPageSize> _before = [];
    private IReadOnlyList<PdfCropPageSize> _after = [];
    private bool _busy;
    private bool _closing;
    /// <summary>
    /// Set by a completed preview and read by SetControls to enable Generate; auto-detect resets it
    /// when it replaces the candidate.
    /// </summary>
    private bool _previewed;
    public bool IsWorking => _busy;
    public Image OriginalImage { get; } = new() { Height = 390, Stretch = Stretch.Uniform };
    public Image CroppedImage { get; } = new() { Height = 390, Stretch = Stretch.Uniform };
    public TextBox PageText { get; } = new() { Text = "1", Width = 55, Margin = new Thickness(4) };
    public Button PreviewButton { get; } = new() { Content = UiText.T("查看此页"), Margin = new Thickness(4), Padding = new Thickness(10) };
    public Button AutoDetectButton { get; } = new() { Content = UiText.T("逐页白边建议与确认…"), Margin = new Thickness(4), Padding = new Thickness(8) };
    public Button GenerateButton { get; } = new() { Content = UiText.T("生成新PDF"), Margin = new Thickness(4), Padding = new Thickness(10), IsEnabled = false };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消当前操作"), Margin = new Thickness(4), Padding = new Thickness(10) };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public TextBlock Dimensions { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4) };
    public IReadOnlyList<string> OutputPaths { get; private set; } = [];
    public PdfCropOptions? AppliedAutoCropOptions { get; private set; }

    public PdfCropPreviewWindow(ConversionRequest request, bool worker) {
        // Rejects any request that is not a margin crop with exactly one input file.
        if (request.Operation != ConversionOperation.CropPdfMargins || request.InputFiles.Count != 1)
            throw new ArgumentException(UiText.T("裁切预览接受一份PDF。"));
        _request = request;
        _worker = worker;
        Title = UiText.T("PDF裁白边预览"); Width = 950; Height = 630;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) };
        var top = new StackPanel();
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);
        top.Children.Add(new TextBlock { Text = UiText.T("四边边距按旋转后的可见页面计算；本窗口使用打开时的参数。预览不写入最终输出目录。"), TextWrapping = TextWrapping.Wrap });
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(new TextBlock { Text = UiText.T("预览物理页"), VerticalAlignment = VerticalAlignment.Center });
        toolbar.Children.Add(PageText); toolbar.Children.Add(PreviewButton);
        toolbar.Children.Add(GenerateButton); toolbar.Children.Add(AutoDetectButton); toolbar.Children.Add(CancelButton);
        top.Children.Add(toolbar); top.Children.Add(Dimensions); top.Children.Add(Status);
        var grid = new Grid { };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var original = new StackPanel(); original.Children.Add(new TextBlock { Text = UiText.T("裁切前") }); original.Children.Add(OriginalImage);
        var cropped = new StackPanel(); cropped.Children.Add(new TextBlock { Text = UiText.T("裁切后") }); cropped.Children.Add(CroppedImage);
        Grid.SetColumn(cropped, 1);
        grid.Children.Add(original); grid.Children.Add(cropped); root.Children.Add(grid);
        Content = root;
        PreviewButton.Click += (_, _) => RunWork(ShowPageAsync);
        CancelButton.Click += (_, _) => _cancellation?.Cancel();
        AutoDetectButton.Click += (_, _) => RunWork(async token => {
            if (_source is null || !_source.MatchesCurrent())
                throw new IOException(UiText.T("源已变化，请重新打开裁切预览。"));
            var detector = new PdfAutoCropWindow(_request) { Owner = this };
            if (detector.ShowDialog() != true || detector.SelectedOptions is not { } options)
                return;
            token.ThrowIfCancellationRequested();
            if (!_source.MatchesCurrent())
                throw new IOException(UiText.T("源已变化，请重新检测。"));
            // Merges the chosen options by a JSON round trip: the request becomes a spec node, its
            // pdfCropOptions property is overwritten, and the node is read back into a request.
            var obj = System.Text.Json.JsonSerializer.SerializeToNode(ConversionTaskSpec.FromRequest(_request,
                _worker, 1, false, false, true), DesktopTaskImport.JsonOptions)!.AsObject();
            obj["pdfCropOptions"] = System.Text.Json.JsonSerializer.SerializeToNode(options,
                DesktopTaskImport.JsonOptions);
            var next = System.Text.Json.JsonSerializer.Deserialize<ConversionTaskSpec>(
                obj.ToJsonString(), DesktopTaskImport.JsonOptions)!.ToRequest();
            // The candidate copy writes into a scratch subfolder with unique names, while next
            // keeps the real output directory that Generate will use.
            var candidateRequest = ConversionTaskSpec.FromRequest(next,
                _worker, 1, false, false, true).ToRequest(
                outputDirectory: _scratch.GetPath("auto-candidate"),
                outputPolicy: OutputPathPolicy.UniqueName);
            var result = await ConvertAsync(candidateRequest, token);
            var candidate = result.OutputFiles.Single();
            var sizes = await Task.Run(() => PdfCropProcessor.PageSizes(candidate), token);
            token.ThrowIfCancellationRequested();
            // State is committed only after the candidate and its sizes exist, so a cancel or
            // failure above leaves the previous candidate and sizes in place.
            _request = next; _candidate = candidate; _after = sizes; _previewed = false;
            AppliedAutoCropOptions = options;
            await ShowPageAsync(token);
        });
        GenerateButton.Click += (_, _) => RunWork(async token => {
            // Generation needs a preview completed since the last candidate change and an
            // unchanged source.
            if (!_previewed || _source is null || !_source.MatchesCurrent())
                throw new IOException(UiText.T("尚未完成有效预览或源PDF已变化，请重新打开。"));
            // Throws before anything is written to the final output directory; RunWork puts the
            // exception message in Status.
            new ProductPermissionService().Demand(_request);
            var results = await ConvertAsync(_request, token);
            OutputPaths = results.OutputFiles;
            Status.Text = UiText.T("已生成新PDF：") + string.Join("；", OutputPaths);
        });
        Loaded += (_, _) => RunWork(async token => {
            // The fingerprint is taken first, so every later check compares against the source as
            // it was when the window opened.
            _source = await Task.Run(() => ConversionInputFingerprint.Capture(_request.InputFiles[0]), token);
            _before = await Task.Run(() => PdfCropProcessor.PageSizes(_request.InputFiles[0], _request.InputPassword), token);
            // The initial candidate uses the request's own crop options and writes only into the
            // scratch directory.
            var wholeRequest = ConversionTaskSpec.FromRequest(_request, _worker, 1, false, false, true)
                .ToRequest(outputDirectory: _scratch.GetPath("candidate"), outputPolicy: OutputPathPolicy.UniqueName);
            new ProductPermissionService().Demand(wholeRequest);
            var result = await ConvertAsync(wholeRequest, token);
            _candidate = result.OutputFiles.Single();
            _after = await Task.Run(() => PdfCropProcessor.PageSizes(_candidate), token);
            await ShowPageAsync(token);
        });
        // A close during work is refused and the work is cancelled; RunWork's finally block calls
        // Close again once the work has unwound.
        Closing += (_, args) => { if (_busy) { args.Cancel = true; _closing = true; _cancellation?.Cancel(); } };
        Closed += (_, _) => {
            _request = BridgeJson.ApplySecrets(_request, "{}");
            _cancellation?.Dispose();
            // The bitmaps are released before the scratch directory is disposed; RenderAsync loads
            // them fully, so they keep no file open.
            OriginalImage.Source = CroppedImage.Source = null;
            _scratch.Dispose();
        };
    }

    /// <summary>
    /// Declared async void as an event entry point, so it handles every exception itself. A call
    /// made while busy or closing is dropped, not queued.
    /// </summary>
    private async void RunWork(Func<CancellationToken, Task> action) {
        if (_busy || _closing) return;
        _busy = true; SetControls();
        // Each operation gets a fresh token source, so a cancel click affects only the operation
        // now running.
        _cancellation?.Dispose(); _cancellation = new CancellationTokenSource();
        try {
            await action(_cancellation.Token);
        } catch (OperationCanceledException) {
            Status.Text = UiText.T("已取消，原件及已完成输出保留。");
        } catch (Exception exception) {
            Status.Text = exception.Message;
        } finally {
            _busy = false; SetControls();
            // Completes a close that the Closing handler postponed.
            if (_closing) Close();
        }
    }

    /// <summary>
    /// Auto-detect needs the fingerprint, preview needs a candidate and generate needs a completed
    /// preview. Cancel is enabled only while work runs.
    /// </summary>
    private void SetControls() {
        AutoDetectButton.IsEnabled = !_busy && _source is not null;
        PreviewButton.IsEnabled = !_busy && _candidate is not null;
        PageText.IsEnabled = !_busy;
        GenerateButton.IsEnabled = !_busy && _previewed;
        CancelButton.IsEnabled = _busy;
    }

    private Task<ConversionResult> ConvertAsync(ConversionRequest request, CancellationToken token) {
        // The in-process engine runs on the thread pool. The worker path fails with
        // FileNotFoundException when no default bridge is found.
        if (!_worker)
            return Task.Run(() => new ConversionEngine().ConvertAsync(request, cancellationToken: token), token);
        var worker = LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用。"));
        return new LegacyBridgeClient().ConvertAsync(request, worker, cancellationToken: token);
    }

    private async Task ShowPageAsync(CancellationToken token) {
        if (_source is null || !_source.MatchesCurrent())
            throw new IOException(UiText.T("源PDF已变化，请重新打开裁切预览。"));
        // For a 10-page source, "0", "11" or non-numeric text is rejected, and so is any page
        // while no candidate exists yet.
        if (_candidate is null || !int.TryParse(PageText.Text, out var page) || page < 1 || page > _before.Count)
            throw new ArgumentException(UiText.F($"预览页须为1～{_before.Count}。"));
        var beforeSize = _before[page - 1]; var afterSize = _after[page - 1];
        var dimensions = UiText.F($"第{page}页（旋转{beforeSize.RotationDegrees}°）：{beforeSize.WidthPoints:0.##}×{beforeSize.HeightPoints:0.##} → {afterSize.WidthPoints:0.##}×{afterSize.HeightPoints:0.##} 点。");
        // Capabilities are detected on every preview. When PNG rendering is unavailable, the
        // preview still counts as done, showing only the verified page dimensions with both images
        // cleared.
        var unavailable = (await Task.Run(() => new CapabilityDetector().Detect(
            AppContext.BaseDirectory, _request.ToolsDirectory), token))
            .GetUnavailableReason(ConversionOperation.PdfToPng);
        if (unavailable is not null) {
            Dimensions.Text = dimensions;
            OriginalImage.Source = CroppedImage.Source = null;
            _previewed = true;
            Status.Text = UiText.T("图像预览不可用：") + unavailable +
                UiText.T("。已核验并显示实际页面尺寸。");
            return;
        }
        // The original is rendered with the input password and the candidate without one. Each
        // goes to its own scratch subfolder by role.
        var before = await RenderAsync(_request.InputFiles[0], _request.InputPassword, "before", page, token);
        var cropped = await RenderAsync(_candidate, null, "after", page, token);
        token.ThrowIfCancellationRequested();
        // The source is checked again because it could change while the two renders ran.
        if (!_source.MatchesCurrent())
            throw new IOException(UiText.T("预览期间源PDF已变化。"));
        Dimensions.Text = dimensions;
        OriginalImage.Source = before; CroppedImage.Source = cropped;
        _previewed = true; Status.Text = UiText.T("有效预览已完成，可生成新PDF。");
    }

    private async Task<BitmapSource> RenderAsync(string path, string? password, string role, int page, CancellationToken token) {
        // At 72 DPI one pixel equals one PDF point, so a 595×842-point page renders to about
        // 595×842 pixels.
        var request = new ConversionRequest {
            Operation = ConversionOperation.PdfToPng, InputFiles = [path],
            OutputDirectory = _scratch.GetPath(role), ToolsDirectory = _request.ToolsDirectory,
            InputPassword = password, PageRange = page.ToString(CultureInfo.InvariantCulture), PdfImageDpi = 72,
            OutputPolicy = OutputPathPolicy.UniqueName
        };
        // Rendering always uses the in-process engine, whatever _worker is.
        ProductPermissionService.DemandCurrent(request);
        var result = await Task.Run(() => new ConversionEngine().ConvertAsync(request, cancellationToken: token), token);
        var image = new BitmapImage();
        // OnLoad reads the whole file during EndInit, so no handle stays open. Freeze makes the
        // bitmap immutable and usable from any thread. Single() requires exactly one PNG for the
        // one-page range.
        image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.UriSource = new Uri(result.OutputFiles.Single()); image.EndInit(); image.Freeze();
        return image;
    }
}
