/*
 * A read-only window that previews the frame list for building a multi-image TIFF. It computes the
 * layout once from the conversion request and shows it in two tabs: one for the output frames in
 * order, numbered from 1, and one for all expanded source frames. Nothing here changes the layout.
 * It is exposed through Layout.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public sealed class ImageTiffAssemblyWindow : Window
{
    public ImageTiffAssemblyLayout Layout { get; }
    public DataGrid SourceGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = false };
    public DataGrid OutputGrid { get; } = new() { IsReadOnly = true, AutoGenerateColumns = false };
    public ImageTiffAssemblyWindow(ConversionRequest request)
    {
        // Built once here, so later changes to the queue show only in a newly created window.
        Layout = ImageTiffAssemblyBuilder.Layout(request, default);
        Title = UiText.T("多图TIFF帧清单"); Width = 1000; Height = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(12) };
        var header = new TextBlock { Text = UiText.F($"来源按主队列顺序展开为 {Layout.Sources.Count} 帧；本次将输出 {Layout.Frames.Count} 帧。表内尺寸和DPI为校正EXIF后的来源值，输出沿图片处理参数。关闭后可调整队列或全局帧顺序，再点击主窗口开始转换。"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
        DockPanel.SetDock(header, Dock.Top); root.Children.Add(header);
        var tabs = new TabControl();
        AddColumns(SourceGrid, false); AddColumns(OutputGrid, true);
        SourceGrid.ItemsSource = Layout.Sources;
        // Each frame becomes an anonymous object with a 1-based OutputNumber, so the third frame
        // shows 3. ToArray fixes the rows so the grid does not re-run the Select. Property names
        // must match the binding paths in AddColumns.
        OutputGrid.ItemsSource = Layout.Frames.Select((frame, index) => new { OutputNumber = index + 1, frame.GlobalFrame, frame.SourcePath, frame.FrameNumber, frame.SourceFrameCount, frame.Width, frame.Height, frame.DpiX, frame.DpiY }).ToArray();
        tabs.Items.Add(new TabItem { Header = UiText.T("输出帧顺序"), Content = OutputGrid });
        tabs.Items.Add(new TabItem { Header = UiText.T("全部来源帧编号"), Content = SourceGrid });
        root.Children.Add(tabs); Content = root;
    }
    private static void AddColumns(DataGrid grid, bool output)
    {
        // Only the output grid gets this leading column; all other columns are shared by both
        // grids.
        if (output) Column(UiText.T("输出帧"), "OutputNumber");
        Column(UiText.T("全局编号"), "GlobalFrame"); Column(UiText.T("来源"), "SourcePath"); Column(UiText.T("源帧"), "FrameNumber"); Column(UiText.T("源总帧"), "SourceFrameCount"); Column(UiText.T("宽"), "Width"); Column(UiText.T("高"), "Height"); Column("DPI X", "DpiX"); Column("DPI Y", "DpiY");
        // Columns bind by property name, so a row type lacking one of these properties shows that
        // cell empty.
        void Column(string header, string path) => grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new System.Windows.Data.Binding(path) });
    }
}
