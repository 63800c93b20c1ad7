/*
 * Lets the user bind a source PDF hash, pick local files to add as attachments with editable
 * names, and confirm the result. Picked files are inspected on a background task, then validated
 * together with the existing rows before any of them is added. Every change to the rows or source
 * clears the confirmation box and raises Changed, except while Load is running. Read commits
 * pending grid edits and builds validated PdfAttachmentImportOptions. While an inspection runs,
 * Read and AddSelectedFiles throw and the inputs are disabled.
 */
using Microsoft.Win32;
using Office3Convert.Core;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Office3Convert.Wpf;

public sealed class PdfAttachmentImportOptionsEditor : UserControl
{
    /// <summary>
    /// _loading is true only inside Load, and suppresses Changed and the confirmation reset. _busy
    /// is true while a background inspection runs.
    /// </summary>
    private bool _loading, _busy;
    public event EventHandler? Changed;
    public ObservableCollection<PdfAttachmentImportRow> Rows { get; } = [];
    public TextBox SourceHashText { get; } = new() { IsReadOnly = true, Margin = new Thickness(0, 4, 0, 4) };
    public DataGrid Grid { get; } = new()
    {
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        MinHeight = 100,
        MaxHeight = 240
    };
    public Button AddButton { get; } = new() { Content = UiText.T("选择本地附件…"), Margin = new Thickness(0, 4, 8, 4) };
    public Button RemoveButton { get; } = new() { Content = UiText.T("移除所选项"), Margin = new Thickness(0, 4, 8, 4) };
    public CheckBox ConfirmedCheck { get; } = new()
    {
        Content = UiText.T("已复核所选文件与名称，确认生成默认不加密的新PDF；原PDF及文件保留"),
        Margin = new Thickness(0, 4, 0, 4)
    };
    public TextBlock Status { get; } = new() { TextWrapping = TextWrapping.Wrap };

    public PdfAttachmentImportOptionsEditor()
    {
        StackPanel root = new()
        {
        };
        Content = root;
        root.Children.Add(new TextBlock
        {
            Text = UiText.T("先绑定源PDF，再明确选择本地文件。可编辑附件名称；不扫描目录或执行附件。允许PDF、文本、Word/Excel、RTF、HTML及PNG/JPEG/BMP/TIFF。新旧合计最多100项、每个32MiB/合计128MiB安全上限。"),
            TextWrapping = TextWrapping.Wrap
        });
        root.Children.Add(SourceHashText);
        StackPanel buttons = new() { Orientation = Orientation.Horizontal };
        buttons.Children.Add(AddButton); buttons.Children.Add(RemoveButton);
        root.Children.Add(buttons);
        Grid.ItemsSource = Rows;
        Grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("本地文件"), Binding = new Binding("Path"), IsReadOnly = true });
        Grid.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("附件名称"),
            Binding = new Binding("Name") { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged }
        });
        root.Children.Add(Grid); root.Children.Add(ConfirmedCheck); root.Children.Add(Status);
        // Toggling the box only raises Changed. It does not invalidate, or checking it would clear
        // itself.
        ConfirmedCheck.Checked += (_, _) => Notify(); ConfirmedCheck.Unchecked += (_, _) => Notify();
        RemoveButton.Click += (_, _) =>
        {
            if (Grid.SelectedItem is PdfAttachmentImportRow row)
            {
                Rows.Remove(row);
                // Removing a row changes what was confirmed, so confirmation is cleared.
                Invalidate();
            }
        };
        AddButton.Click += async (_, _) =>
        {
            // Ignores clicks while an earlier inspection is still running.
            if (_busy) return;
            OpenFileDialog dialog = new()
            {
                Multiselect = true,
                CheckFileExists = true,
                Filter = UiText.T("受支持附件|*.pdf;*.txt;*.doc;*.docx;*.xls;*.xlsx;*.rtf;*.htm;*.html;*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff")
            };
            // A cancelled dialog returns before any state changes.
            if (dialog.ShowDialog(Window.GetWindow(this)) != true) return;
            _busy = true;
            // Confirmation is cleared as soon as files are chosen, even if inspection later fails.
            Invalidate();
            SetControls();
            try
            {
                string[] paths = dialog.FileNames;
                // Inspection runs on the thread pool so file reads do not block the UI. The await
                // resumes on the UI thread, where Rows can be changed.
                PdfAttachmentImportFile[] selected = await Task.Run(() => Inspect(paths));
                AddInspected(selected);
                Status.Text = UiText.F($"已明确选择{Rows.Count}个本地附件；请复核并确认。");
            }
            catch (Exception error) { Status.Text = error.Message; }
            finally
            {
                _busy = false;
                SetControls();
            }
        };
    }

    private static PdfAttachmentImportFile[] Inspect(IEnumerable<string> paths)
    {
        // Takes at most 101 paths, so an oversized selection is rejected without enumerating all
        // of it. For example, 150 paths gives 101 taken, and the check below throws.
        string[] bounded = paths.Take(101).ToArray();
        if (bounded.Length > 100) throw new ArgumentException(UiText.T("附件选择超过100项安全上限。"));
        return bounded.Select(path => PdfAttachmentImporter.InspectSelectedFile(path, null)).ToArray();
    }

    public void AddSelectedFiles(IEnumerable<string> paths)
    {
        if (_busy) throw new InvalidOperationException(UiText.T("正在读取附件，请稍候。"));
        // Runs synchronously on the caller's thread, unlike the Add button.
        AddInspected(Inspect(paths));
    }

    private void AddInspected(PdfAttachmentImportFile[] selected)
    {
        // Validates the existing rows plus the new files as one set, so combined limits apply.
        // Rows are added only if ValidateOptions does not throw, so a rejected batch adds nothing.
        PdfAttachmentImportFile[] candidate = [.. Rows.Select(row => row.ToFile()), .. selected];
        PdfAttachmentImporter.ValidateOptions(new PdfAttachmentImportOptions
        {
            SourceSha256 = SourceHashText.Text.Length == 64 ? SourceHashText.Text : new string('0', 64),
            Files = candidate
        }, requireConfirmation: false);
        // Each row receives Invalidate as its callback.
        foreach (PdfAttachmentImportFile file in selected) Rows.Add(new PdfAttachmentImportRow(file, Invalidate));
        Invalidate();
    }

    public void BindSource(string sha256) { SourceHashText.Text = sha256; Invalidate(); }

    public void Load(PdfAttachmentImportOptions? options)
    {
        _loading = true;
        try
        {
            SourceHashText.Text = options?.SourceSha256 ?? "";
            Rows.Clear();
            if (options is not null) foreach (PdfAttachmentImportFile file in options.Files) Rows.Add(new PdfAttachmentImportRow(file, Invalidate));
            // Set while _loading is true, so the Checked and Unchecked handlers raise no Changed
            // event and the loaded confirmation is kept.
            ConfirmedCheck.IsChecked = options?.Confirmed == true;
        }
        finally { _loading = false; }
    }

    public PdfAttachmentImportOptions? Read(bool requireConfirmation = true)
    {
        if (_busy) throw new InvalidOperationException(UiText.T("正在读取附件，请稍候。"));
        // Commits the cell and then the row, so a name still being edited reaches Rows before it
        // is read.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true); Grid.CommitEdit(DataGridEditingUnit.Row, true);
        // An empty list yields null rather than options with no files.
        if (Rows.Count == 0) return null;
        PdfAttachmentImportOptions options = new()
        {
            SourceSha256 = SourceHashText.Text,
            Files = Rows.Select(row => row.ToFile()).ToArray(),
            Confirmed = ConfirmedCheck.IsChecked == true
        };
        PdfAttachmentImporter.ValidateOptions(options, requireConfirmation);
        return options;
    }

    private void Notify() { if (!_loading) Changed?.Invoke(this, EventArgs.Empty); }
    /// <summary>
    /// Any edit clears the confirmation, so the user must re-confirm the current rows.
    /// </summary>
    private void Invalidate() { if (_loading) return; ConfirmedCheck.IsChecked = false; Notify(); }
    private void SetControls() { bool enabled = !_busy; ConfirmedCheck.IsEnabled = enabled; RemoveButton.IsEnabled = enabled; AddButton.IsEnabled = enabled; Grid.IsEnabled = enabled; }
}
