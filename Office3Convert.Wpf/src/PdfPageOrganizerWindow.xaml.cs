/*
 * Lets a user reorder, rotate, delete, extract, pad and interleave the pages of one or more PDFs,
 * then writes a new PDF from a text page plan. Loading inspects each input, hashes the files and
 * creates one OrganizerPage per source page, with thumbnails loaded only when needed. Edits go
 * through Change or PageChanged, which take EditorState snapshots before and after and store them
 * in an undo/redo history; Restore rebuilds Pages from _knownPages by id. Long operations run
 * through RunWork, which sets _busy, disables controls and owns the cancellation source. Before
 * blank insertion, undo/redo, interleaving, duplicate removal and generation, the inputs are
 * rehashed and checked against their load-time hashes.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class PdfPageOrganizerWindow : Window
{
    /// <summary>
    /// Full paths of the inputs; a page's InputIndex is a 1-based position in this array, and blank
    /// pages use 0.
    /// </summary>
    private readonly string[] _inputs;
    private readonly string _output;
    private readonly string _tools;
    /// <summary>
    /// Holds the rendered thumbnail PNGs; it is disposed when the window closes.
    /// </summary>
    private readonly SecureTemporaryDirectory _scratch = SecureTemporaryDirectory.Create("pdf-thumbnails");
    private string? _password;
    private readonly OutputPathPolicy _policy;
    private readonly bool _worker;
    private CancellationTokenSource? _cancellation;
    private Task? _work;
    private bool _closing;
    private bool _busy;
    /// <summary>
    /// Base64 SHA-256 of each input in _inputs order, taken at load; while it is null,
    /// SourcesUnchanged returns false.
    /// </summary>
    private string[]? _sourceHashes;
    /// <summary>
    /// Set from the duplicate dialog and written at the front of the page plan as
    /// "sha256:&lt;value&gt;|".
    /// </summary>
    private string? _duplicateSourceSha;
    private readonly UndoRedoHistory<EditorState> _history = new(100);
    /// <summary>
    /// Last recorded snapshot. It stays null until loading finishes, which blocks Change,
    /// PageChanged and InsertBlankPage.
    /// </summary>
    private EditorState? _lastState;
    /// <summary>
    /// True while this code changes pages itself, so PageChanged does not record those changes and
    /// PageSelected does not start thumbnail loads.
    /// </summary>
    private bool _suppressHistory;
    /// <summary>
    /// Every page ever created, including removed pages and blanks, so undo can put them back by
    /// id; source ids count up from 1.
    /// </summary>
    private readonly Dictionary<int, OrganizerPage> _knownPages = [];
    /// <summary>
    /// Page size in PDF points for each id, used to check thumbnail geometry.
    /// </summary>
    private readonly Dictionary<int, (double Width, double Height)> _pageDimensions = [];
    /// <summary>
    /// Pre-decremented before use, so blank ids run -2, -3, … and never collide with positive
    /// source ids.
    /// </summary>
    private int _nextBlankId = -1;
    private readonly PreviewImageBudget.Scope _previewBudget = new();
    public bool IsWorking => _busy;
    public ObservableCollection<OrganizerPage> Pages { get; } = [];
    public IReadOnlyList<string> OutputPaths { get; private set; } = Array.Empty<string>();

    public PdfPageOrganizerWindow(string input, string output, string tools, string? password, OutputPathPolicy policy, bool useWorker)
        : this([input], output, tools, password, policy, useWorker)
    {
    }

    public PdfPageOrganizerWindow(IReadOnlyList<string> inputs, string output, string tools, string? password, OutputPathPolicy policy, bool useWorker)
    {
        if (inputs.Count == 0) throw new ArgumentException(UiText.T("请至少选择一份PDF。"));
        // Inputs are turned into full paths before anything else uses them.
        _inputs = inputs.Select(Path.GetFullPath).ToArray(); _output = output; _tools = tools; _password = password; _policy = policy; _worker = useWorker;
        InitializeComponent();
        OrganizerPagesList.ItemsSource = Pages;
        // PreviewKeyDown runs before focused controls see the key: Ctrl+Z undoes, Ctrl+Shift+Z and
        // Ctrl+Y redo.
        PreviewKeyDown += (_, args) =>
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) return;
            if (args.Key == Key.Z) { Replay((Keyboard.Modifiers & ModifierKeys.Shift) != 0); args.Handled = true; }
            else if (args.Key == Key.Y) { Replay(true); args.Handled = true; }
        };
        Loaded += (_, _) => RunWork(LoadPagesAsync);
        // Closing while busy is refused; the running work is cancelled instead, and RunWork's
        // finally calls Close again once the work ends.
        Closing += (_, args) => { if (_busy) { args.Cancel = true; _closing = true; _cancellation?.Cancel(); } };
        // Drops thumbnails, the password, the scratch files and the history, and detaches
        // PageChanged from every known page.
        Closed += (_, _) =>
        {
            _previewBudget.Dispose();
            foreach (OrganizerPage page in _knownPages.Values) page.Thumbnail = null;
            _password = null;
            _cancellation?.Dispose();
            _scratch.Dispose();
            _history.Clear();
            _lastState = null;
            foreach (OrganizerPage page in _knownPages.Values) page.PropertyChanged -= PageChanged;
            _knownPages.Clear();
            _pageDimensions.Clear();
        };
    }

    /// <summary>
    /// async void, so every exception is caught here and shown in the status bar. Calls made while
    /// busy or closing are ignored, and the previous token source is disposed before a new one
    /// replaces it.
    /// </summary>
    private async void RunWork(Func<CancellationToken, Task> operation)
    {
        if (_busy || _closing) return;
        _busy = true; SetControls(false);
        _cancellation?.Dispose();
        _cancellation = new CancellationTokenSource();
        try
        {
            _work = operation(_cancellation.Token);
            await _work;
        }
        catch (OperationCanceledException) { OrganizerStatus.Text = UiText.T("操作已取消，原文件保留。"); }
        catch (Exception ex) { OrganizerStatus.Text = ex.Message; }
        finally { _busy = false; SetControls(true); if (_closing) Close(); }
    }

    private void SetControls(bool enabled)
    {
        OrganizerPagesList.IsEnabled = enabled;
        Button[] buttons = [OrganizerUpButton, OrganizerDownButton, OrganizerRotateButton, OrganizerDeleteButton, OrganizerExtractButton, OrganizerGenerateButton, OrganizerBlankBeforeButton, OrganizerBlankAfterButton, OrganizerPadEvenButton];
        foreach (Button button in buttons) button.IsEnabled = enabled;
        OrganizerBlankWidthText.IsEnabled = OrganizerBlankHeightText.IsEnabled = enabled;
        // Two-source interleaving needs exactly two inputs, and duplicate removal needs exactly
        // one.
        OrganizerDuplexButton.IsEnabled = OrganizerReverseBackCheck.IsEnabled = OrganizerAppendTailCheck.IsEnabled = enabled && _inputs.Length == 2;
        OrganizerDuplicatesButton.IsEnabled = enabled && _inputs.Length == 1;
        // Cancel is enabled only while work runs, the opposite of every other control.
        OrganizerCancelButton.IsEnabled = !enabled;
        UpdateHistoryButtons();
    }

    private async Task LoadPagesAsync(CancellationToken token)
    {
        var inspections = new List<PdfInspectionResult>();
        foreach (string input in _inputs)
        {
            token.ThrowIfCancellationRequested();
            // Full inspection capped at 10000 pages; a partial result fails the whole load instead
            // of leaving pages without sizes.
            PdfInspectionResult inspection = await PdfInspectionWorker.InspectAsync(input, _password, new PdfInspectionOptions { Mode = PdfInspectionMode.Full, MaxPages = 10000 }, token);
            token.ThrowIfCancellationRequested();
            if (inspection.Partial) throw new InvalidDataException(UiText.T("页面尺寸探测未完成：") + inspection.StopReason + UiText.T("；请拆分PDF后重试。"));
            inspections.Add(inspection);
        }
        // Every input must be readable with the single shared password, or nothing is loaded.
        if (inspections.Any(item => !item.Readable || item.PageCount is null)) throw new InvalidDataException(UiText.T("无法读取某份PDF，请先提供正确密码；多份PDF使用同一个输入密码。"));
        // Hashes are computed on the thread pool, and these become the baseline for every
        // SourcesUnchanged check.
        _sourceHashes = await Task.Run(() => _inputs.Select(Hash).ToArray(), token);
        // Ids are consecutive across inputs: with 3 and 2 pages, input 1 gets ids 1–3 and input 2
        // gets ids 4–5, each with SourcePage starting at 1.
        int id = 0;
        for (int input = 0; input < _inputs.Length; input++)
        {
            for (int page = 1; page <= inspections[input].PageCount!.Value; page++)
            {
                token.ThrowIfCancellationRequested();
                OrganizerPage item = new(++id, input + 1, page, Path.GetFileName(_inputs[input]));
                _knownPages.Add(id, item);
                item.PropertyChanged += PageChanged;
                Pages.Add(item);
                _pageDimensions[id] = (inspections[input].Pages[page - 1].Width, inspections[input].Pages[page - 1].Height);
            }
        }
        OrganizerPagesList.SelectedIndex = 0;
        // The loaded layout becomes the baseline state, so the first undoable step is the first
        // user edit.
        _lastState = CaptureState();
        _history.Clear();
        // If PNG rendering is unavailable, the method returns early; pages can still be organized
        // by number without thumbnails.
        string? unavailable = (await Task.Run(() => new CapabilityDetector().Detect(AppDomain.CurrentDomain.BaseDirectory, _tools), token)).GetUnavailableReason(ConversionOperation.PdfToPng);
        if (unavailable != null) { OrganizerStatus.Text = UiText.T("缩略图不可用：") + unavailable + UiText.T("。仍可按编号整理。"); return; }
        // Only the first five thumbnails load up front; the rest load when a page is selected.
        foreach (OrganizerPage page in Pages.Take(5)) await LoadThumbnailAsync(page, token);
        OrganizerStatus.Text = UiText.F($"共{Pages.Count}页；选中其他页后按需加载缩略图。");
    }

    private async Task LoadThumbnailAsync(OrganizerPage page, CancellationToken token)
    {
        if (page.Thumbnail != null) return;
        // Blank pages are drawn in memory and are never rendered from a file.
        if (page.Blank is { } blank) { SetBlankThumbnail(page, blank); return; }
        var dimensions = _pageDimensions[page.Id];
        // The 72-dpi geometry is checked against the preview budget before any rendering starts.
        PreviewImageBudget.DemandGeometry(dimensions.Width, dimensions.Height, 72);
        // Renders only this one source page into its own scratch subfolder named after the page
        // id.
        ConversionRequest request = new()
        {
            Operation = ConversionOperation.PdfToPng,
            InputFiles = [_inputs[page.InputIndex - 1]],
            OutputDirectory = _scratch.GetPath("page-" + page.Id),
            ToolsDirectory = _tools,
            InputPassword = _password,
            PageRange = page.SourcePage.ToString(),
            PdfImageDpi = 72,
            ImageFileNamePattern = "thumbnail_{page}"
        };
        ProductPermissionService.DemandCurrent(request);
        // Single() requires the conversion to produce exactly one file.
        string source = (await Task.Run(() => new ConversionEngine().ConvertAsync(request, null, token), token)).OutputFiles.Single();
        BitmapSource thumbnail = PreviewImageBudget.Decode(source);
        // The PNG is deleted once decoded, so the scratch folder does not keep page images.
        File.Delete(source);
        token.ThrowIfCancellationRequested();
        // The eviction callback clears the thumbnail; the last argument marks whether this page is
        // the current selection.
        _previewBudget.Register(page.Id.ToString(), [thumbnail], () => page.Thumbnail = null, OrganizerPagesList.SelectedItem == page);
        page.Thumbnail = thumbnail;
    }

    private void PageSelected(object sender, RoutedEventArgs args)
    {
        if (OrganizerPagesList.SelectedItem is OrganizerPage selected) _previewBudget.Select(selected.Id.ToString());
        // Missing thumbnails load through RunWork, so the load locks the controls and is skipped
        // while other work runs or while Restore changes the selection.
        if (!_busy && !_suppressHistory && OrganizerPagesList.SelectedItem is OrganizerPage page && page.Thumbnail == null) RunWork(token => LoadThumbnailAsync(page, token));
    }
    private void MoveUpClick(object sender, RoutedEventArgs args) => Move(-1);
    private void MoveDownClick(object sender, RoutedEventArgs args) => Move(1);
    private void Move(int delta)
    {
        if (_busy) return;
        int index = OrganizerPagesList.SelectedIndex;
        // Moves past either end are ignored, e.g. index 0 with delta -1.
        if (index < 0 || index + delta < 0 || index + delta >= Pages.Count) return;
        Change(() =>
        {
            OrganizerPage page = Pages[index];
            Pages.Move(index, index + delta);
            // Reselects the moved page so repeated clicks keep moving the same page.
            OrganizerPagesList.SelectedItem = page;
        });
    }
    private void RotateClick(object sender, RoutedEventArgs args) => Change(() =>
    {
        // Snapshots the selection first, then steps each page by 90 degrees and wraps 270 to 0.
        foreach (OrganizerPage page in OrganizerPagesList.SelectedItems.Cast<OrganizerPage>().ToArray()) page.RotationDegrees = (page.RotationDegrees + 90) % 360;
    });
    private void DeleteClick(object sender, RoutedEventArgs args) => Change(() =>
    {
        // ToArray copies the selection so removing pages does not change the sequence being looped
        // over.
        foreach (OrganizerPage page in OrganizerPagesList.SelectedItems.Cast<OrganizerPage>().ToArray()) Pages.Remove(page);
    });
    private void ExtractClick(object sender, RoutedEventArgs args) => Change(() =>
    {
        // Keeps only the selected pages by removing every unselected one.
        foreach (OrganizerPage page in Pages.Except(OrganizerPagesList.SelectedItems.Cast<OrganizerPage>().ToArray()).ToArray()) Pages.Remove(page);
    });
    private void DuplexClick(object sender, RoutedEventArgs args)
    {
        try
        {
            if (_inputs.Length != 2 || !SourcesUnchanged()) throw new IOException(UiText.T("正反交错须有两份未变化的PDF，请重新选择/载入。"));
            // Two inputs with identical content hashes cannot act as separate front and back sets.
            if (_sourceHashes!.Distinct(StringComparer.Ordinal).Count() != 2) throw new ArgumentException(UiText.T("正反面输入内容相同，不能作为两组交错。"));
            // Kept blank pages must be dealt with first, because the rebuilt list holds only
            // source pages.
            if (Pages.Any(page => page.IsBlank && page.Keep)) throw new ArgumentException(UiText.T("请先调整明确空白页，再应用两源全页交错。"));
            // Each input's page count is the highest SourcePage among all known pages, removed
            // ones included, so the interleave always covers complete documents.
            IReadOnlyList<PdfComposedPage> ordered = PdfDuplexInterleave.Build(Enumerable.Range(1, 2).Select(input => _knownPages.Values.Where(page => page.InputIndex == input).Max(page => page.SourcePage)).ToArray(), OrganizerReverseBackCheck.IsChecked == true, OrganizerAppendTailCheck.IsChecked == true ? PdfDuplexTailPolicy.Append : PdfDuplexTailPolicy.Reject);
            // Maps each interleaved entry back to its unique existing page object.
            OrganizerPage[] map = ordered.Select(item => _knownPages.Values.Single(page => page.InputIndex == item.InputIndex && page.SourcePage == item.SourcePage)).ToArray();
            // One Change call, so the whole reordering is a single undo step; every page is
            // rechecked and blanks drop out.
            Change(() => { Pages.Clear(); foreach (OrganizerPage page in map) { page.Keep = true; Pages.Add(page); } OrganizerPagesList.SelectedIndex = 0; });
            OrganizerStatus.Text = UiText.F($"已预览{Pages.Count}页来源顺序，尚未生成PDF；请核对正/反组及尾页规则后生成。");
        }
        catch (Exception ex) { OrganizerStatus.Text = ex.Message; }
    }

    private PdfBlankPageSize ReadBlankSize()
    {
        // Invariant culture with only a decimal point allowed, so a minus sign, a comma or spaces
        // fail parsing.
        if (!double.TryParse(OrganizerBlankWidthText.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double widthMm) || !double.TryParse(OrganizerBlankHeightText.Text, System.Globalization.NumberStyles.AllowDecimalPoint, System.Globalization.CultureInfo.InvariantCulture, out double heightMm)) throw new ArgumentException(UiText.T("空白页宽高填写正数，单位mm，使用小数点。"));
        // Millimetres to points: 210 mm × 72 / 25.4 ≈ 595.28.
        PdfBlankPageSize size = new(widthMm * 72d / 25.4d, heightMm * 72d / 25.4d);
        PdfBlankPageNode.Validate(size);
        return size;
    }
    private void BlankBeforeClick(object sender, RoutedEventArgs args) => AddBlank(false);
    private void BlankAfterClick(object sender, RoutedEventArgs args) => AddBlank(true);
    private void AddBlank(bool after)
    {
        try
        {
            PdfBlankPageSize size = ReadBlankSize();
            int selected = OrganizerPagesList.SelectedIndex;
            // With no selection the blank is appended; otherwise it goes at the selected index, or
            // one after it.
            InsertBlankPage(selected < 0 ? Pages.Count : selected + (after ? 1 : 0), size);
        }
        catch (Exception ex) { OrganizerStatus.Text = ex.Message; }
    }
    private void PadEvenClick(object sender, RoutedEventArgs args)
    {
        try
        {
            // Counts kept pages only: 7 kept pages append one blank to make 8, and 8 kept pages
            // add nothing.
            if (Pages.Count(page => page.Keep) % 2 == 0) { OrganizerStatus.Text = UiText.T("当前勾选页数已为偶数，未增加空白页。"); return; }
            InsertBlankPage(Pages.Count, ReadBlankSize());
        }
        catch (Exception ex) { OrganizerStatus.Text = ex.Message; }
    }

    public void InsertBlankPage(int index, PdfBlankPageSize size)
    {
        // Public, so it throws instead of quietly ignoring calls made before loading or during
        // work.
        if (_busy || _closing || _lastState == null) throw new InvalidOperationException(UiText.T("请等待页面载入或当前操作完成。"));
        if (!SourcesUnchanged()) throw new IOException(UiText.T("源PDF在载入后已变化，请重新打开页面整理。"));
        PdfBlankPageNode.Validate(size);
        // An index equal to Count appends; inserting stops once the list holds 10000 pages.
        if (index < 0 || index > Pages.Count || Pages.Count >= 10000) throw new ArgumentException(UiText.T("插页位置无效或页面超过10000页。"));
        Change(() =>
        {
            // Blank pages use input 0 and source page 0, with a label as their file name.
            OrganizerPage blank = new(--_nextBlankId, 0, 0, UiText.T("明确空白页")) { Blank = size };
            SetBlankThumbnail(blank, size);
            _knownPages.Add(blank.Id, blank);
            blank.PropertyChanged += PageChanged;
            _pageDimensions[blank.Id] = (size.Width, size.Height);
            Pages.Insert(index, blank);
            OrganizerPagesList.SelectedItem = blank;
        });
        // Reports the position 1-based.
        OrganizerStatus.Text = UiText.F($"已在位置{index + 1}插入空白页；当前勾选{Pages.Count(page => page.Keep)}页，生成前可调整或撤销。");
    }

    private void SetBlankThumbnail(OrganizerPage page, PdfBlankPageSize size)
    {
        // The longest side is scaled to 120 px: 595.28×841.89 points gives a scale of about 0.1425
        // and an 85×120 image.
        double scale = 120 / Math.Max(size.Width, size.Height);
        int width = Math.Max(1, (int)Math.Round(size.Width * scale)), height = Math.Max(1, (int)Math.Round(size.Height * scale));
        // All bytes set to 0xFF give opaque white Bgra32 pixels.
        byte[] pixels = Enumerable.Repeat((byte)0xFF, width * height * 4).ToArray();
        BitmapSource thumbnail = BitmapSource.Create(width, height, 72, 72, System.Windows.Media.PixelFormats.Bgra32, null, pixels, width * 4); thumbnail.Freeze();
        // Registered with the last argument set to true, as for a selected page.
        _previewBudget.Register(page.Id.ToString(), [thumbnail], () => page.Thumbnail = null, true); page.Thumbnail = thumbnail;
    }
    /// <summary>
    /// Lists kept pages in list order as "source@rotation"; with several inputs the source gets an
    /// "input:" prefix, e.g. "2:3@90", and blanks use PdfBlankPageNode.Format.
    /// </summary>
    public string BuildPagePlan() => (_duplicateSourceSha is null ? "" : "sha256:" + _duplicateSourceSha + "|") + string.Join(",", Pages.Where(page => page.Keep).Select(page => (page.Blank is { } blank ? PdfBlankPageNode.Format(blank) : (_inputs.Length > 1 ? page.InputIndex + ":" : "") + page.SourcePage) + "@" + page.RotationDegrees));
    private void DuplicatesClick(object sender, RoutedEventArgs args) => RunWork(token =>
    {
        if (_inputs.Length != 1 || !SourcesUnchanged()) throw new IOException(UiText.T("请单独选择未变化的一份源PDF。"));
        // Passes the highest source page number among the listed non-blank pages, or 0 if there
        // are none.
        PdfPageDuplicateWindow page = new(new ConversionRequest { Operation = ConversionOperation.OrganizePdfPages, InputFiles = _inputs, OutputDirectory = _output, ToolsDirectory = _tools, InputPassword = _password }, Pages.Where(page => !page.IsBlank).Select(page => page.SourcePage).DefaultIfEmpty(0).Max()) { Owner = this };
        if (page.ShowDialog() != true) return Task.CompletedTask;
        token.ThrowIfCancellationRequested();
        // Rehashes again after the modal dialog, because the files could have changed while it was
        // open.
        if (!SourcesUnchanged()) throw new IOException(UiText.T("源已变化，请重新检查。"));
        // Refuses to proceed unless at least one kept page, blank or not deleted, would remain.
        HashSet<int> deleted = [.. page.SelectedDeletePages]; if (!Pages.Any(page => page.Keep && (page.IsBlank || !deleted.Contains(page.SourcePage)))) throw new ArgumentException(UiText.T("当前计划须至少保留一页。"));
        // Clears Keep with history suppressed, so PageChanged records nothing and the single
        // Record below makes it one undo step.
        EditorState before = CaptureState(); _suppressHistory = true; try { foreach (OrganizerPage item in Pages.Where(page => !page.IsBlank && deleted.Contains(page.SourcePage))) item.Keep = false; } finally { _suppressHistory = false; }
        Record(before, CaptureState());
        _duplicateSourceSha = page.SelectedSourceSha;
        OrganizerStatus.Text = UiText.F($"已明确将{deleted.Count}个源页取消勾选，可撤销；生成新PDF需另行点击。");
        return Task.CompletedTask;
    });

    private void GenerateClick(object sender, RoutedEventArgs args) => RunWork(async token =>
    {
        if (!SourcesUnchanged()) throw new IOException(UiText.T("源PDF在载入后已变化，请重新打开页面整理。"));
        string plan = BuildPagePlan();
        // Several inputs use ComposePdfPages; a single input uses OrganizePdfPages.
        ConversionRequest request = new() { Operation = _inputs.Length > 1 ? ConversionOperation.ComposePdfPages : ConversionOperation.OrganizePdfPages, InputFiles = _inputs, OutputDirectory = _output, ToolsDirectory = _tools, PageRange = plan, InputPassword = _password, OutputPolicy = _policy };
        new ProductPermissionService().Demand(request);
        // The worker path sends the request over the bridge and fails if no bridge is found;
        // otherwise the engine runs in-process on the thread pool.
        ConversionResult result = _worker ? await new LegacyBridgeClient().ConvertAsync(request, LegacyBridgeLocator.FindDefault() ?? throw new FileNotFoundException(UiText.T("Worker不可用，请先配置Worker或改用进程内路径。")), null, token) : await Task.Run(() => new ConversionEngine().ConvertAsync(request, null, token), token);
        // Exposes the written files to the code that opened the window.
        OutputPaths = result.OutputFiles;
        OrganizerStatus.Text = UiText.T("新PDF已生成：") + string.Join("；", OutputPaths);
    });
    private void CancelClick(object sender, RoutedEventArgs args) => _cancellation?.Cancel();

    /// <summary>
    /// A snapshot holds page order, Keep and rotation by id, plus the ids of the selected pages.
    /// </summary>
    private EditorState CaptureState() => new(Pages.Select(page => new PageState(page.Id, page.Keep, page.RotationDegrees)).ToArray(), OrganizerPagesList.SelectedItems.Cast<OrganizerPage>().Select(page => page.Id).ToArray());
    private void Change(Action action)
    {
        if (_busy || _closing || _lastState == null) return;
        EditorState before = CaptureState(); _suppressHistory = true;
        try { action(); } finally { _suppressHistory = false; }
        // The after-snapshot is taken only after suppression ends, once the action has finished.
        Record(before, CaptureState());
    }
    private void Record(EditorState before, EditorState after)
    {
        // Only page changes enter the history; a selection-only change still updates _lastState.
        if (!before.Pages.SequenceEqual(after.Pages)) _history.Record(before, after);
        _lastState = after; UpdateHistoryButtons();
    }
    private void PageChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Reacts only to Keep and rotation changes made through bindings, e.g. ticking a checkbox.
        if (_busy || _suppressHistory || _lastState == null || args.PropertyName is not nameof(OrganizerPage.Keep) and not nameof(OrganizerPage.RotationDegrees)) return;
        // The before-state takes the current selection, so undoing keeps the selection as it is
        // now.
        EditorState after = CaptureState(); Record(_lastState with { Selected = after.Selected }, after);
    }
    private void Restore(EditorState state)
    {
        _suppressHistory = true;
        try
        {
            // Rebuilds the list from _knownPages; the Keep and rotation changes it raises are
            // ignored while suppression is on.
            Pages.Clear();
            foreach (PageState saved in state.Pages)
            {
                OrganizerPage page = _knownPages[saved.Id];
                page.Keep = saved.Keep;
                page.RotationDegrees = saved.Rotation;
                Pages.Add(page);
            }
            OrganizerPagesList.SelectedItems.Clear();
            foreach (int id in state.Selected)
                if (Pages.FirstOrDefault(item => item.Id == id) is { } page) OrganizerPagesList.SelectedItems.Add(page);
            // Re-captures the state instead of reusing the argument, so _lastState matches the
            // selection that was actually applied.
            _lastState = CaptureState();
        }
        finally { _suppressHistory = false; UpdateHistoryButtons(); }
    }
    private void UndoClick(object sender, RoutedEventArgs args) => Replay(false);
    private void RedoClick(object sender, RoutedEventArgs args) => Replay(true);
    private void Replay(bool redo)
    {
        if (_busy || _closing) return;
        try
        {
            // A source change invalidates every saved state, so the history is cleared before the
            // error is shown.
            if (!SourcesUnchanged()) { _history.Clear(); throw new IOException(UiText.T("源PDF在载入后已变化，请重新打开页面整理。")); }
            if (redo ? _history.Redo(out EditorState state) : _history.Undo(out state)) Restore(state);
        }
        catch (Exception ex) { OrganizerStatus.Text = ex.Message; UpdateHistoryButtons(); }
    }
    private void UpdateHistoryButtons()
    {
        OrganizerUndoButton.IsEnabled = !_busy && !_closing && _history.CanUndo;
        OrganizerRedoButton.IsEnabled = !_busy && !_closing && _history.CanRedo;
    }
    /// <summary>
    /// Rehashes every input on each call, so each check reads the whole of every file.
    /// </summary>
    private bool SourcesUnchanged() => _sourceHashes != null && _inputs.Select(Hash).SequenceEqual(_sourceHashes);
    private static string Hash(string path) { using var sha256 = SHA256.Create(); using var stream = File.OpenRead(path); return Convert.ToBase64String(sha256.ComputeHash(stream)); }
    private sealed record PageState(int Id, bool Keep, int Rotation);
    /// <summary>
    /// Records compare by value, so SequenceEqual in Record detects real page changes.
    /// </summary>
    private sealed record EditorState(IReadOnlyList<PageState> Pages, IReadOnlyList<int> Selected);
}
