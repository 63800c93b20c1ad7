/*
 * Shows the signature fields from an earlier inspection in a read-only grid and can save them as a
 * JSON report. The constructor rejects any result that is not a signature inspection. It then
 * flattens each field and its page locations into display rows and binds the grid columns by
 * property name. Export asks for a path and passes it, with the stored result, to the form
 * inspector; the window itself only displays and saves.
 */
namespace Office3Convert.Wpf;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Office3Convert.Core;

public sealed class PdfSignatureInspectionWindow : Window
{
    readonly PdfInspectionResult _result;
    public DataGrid FieldsGrid { get; } = new() { IsReadOnly=true, AutoGenerateColumns=false, CanUserAddRows=false, EnableRowVirtualization=true };
    public TextBlock Status { get; } = new() { TextWrapping=TextWrapping.Wrap, Margin=new Thickness(6) };

    public PdfSignatureInspectionWindow(PdfInspectionResult result)
    {
        // Precondition: the result must come from signature mode and carry signature data, or the
        // grid would have nothing to show.
        if (result.Mode!=PdfInspectionMode.Signatures || result.Signatures is null)
            throw new ArgumentException(UiText.T("请先探测签名字段基本信息。"));
        _result=result;
        WindowUsability.Attach(this);
        Title=UiText.T("PDF签名字段基本信息（证书信任未验证）"); Width=1050; Height=600;
        var root=new DockPanel { Margin=new Thickness(12) }; Content=root;
        var export=new Button { Content=UiText.T("明确导出签名字段JSON报告…"),Margin=new Thickness(6),HorizontalAlignment=HorizontalAlignment.Left };
        DockPanel.SetDock(export,Dock.Top); root.Children.Add(export);
        // The status combines the field count, the partial stop reason or completion, and the
        // inspection warnings joined after a line break.
        Status.Text=UiText.F($"{result.Signatures.Fields.Count}个签名字段；{(result.Partial ? UiText.T("部分结果：")+result.StopReason : UiText.T("所选范围完成"))}。证书信任和签名有效性均未验证。仅查看字段与页位置，不签署PDF，不访问证书库/私钥，不解析签名载荷，不验证证书链、摘要、时间或法律效力。\n")
            + string.Join("、",result.Signatures.Warnings);
        DockPanel.SetDock(Status,Dock.Top); root.Children.Add(Status);
        // Each location is flattened to "page [left,bottom,right,top] reason", or to a
        // no-rectangle text when the bounds are null; a field's locations are joined with "; ".
        FieldsGrid.ItemsSource=result.Signatures.Fields.Select(field => new {
            field.Index,field.Name,field.HasValue,field.ValueStructure,field.ReadOnly,
            Locations=string.Join("; ",field.Locations.Select(location => {
                var r=location.VisibleBounds is null ? UiText.T("无可见矩形 ") :
                    $"[{location.VisibleBounds.Left:0.##},{location.VisibleBounds.Bottom:0.##},{location.VisibleBounds.Right:0.##},{location.VisibleBounds.Top:0.##}] ";
                return UiText.F($"物理页{location.Page} ")+r+location.Reason; }))
            ,field.LocationState,Verification=UiText.T("证书信任/签名有效性未验证") }).ToArray();
        // Binding paths must match the anonymous property names exactly; a renamed property would
        // leave its column empty.
        foreach (var column in new[] { (UiText.T("序号"),"Index"),(UiText.T("字段名称"),"Name"),(UiText.T("值存在"),"HasValue"),(UiText.T("值结构"),"ValueStructure"),(UiText.T("只读"),"ReadOnly"),(UiText.T("页位置"),"Locations"),(UiText.T("位置状态"),"LocationState"),(UiText.T("验证状态"),"Verification") })
            FieldsGrid.Columns.Add(new DataGridTextColumn { Header=column.Item1, Binding=new System.Windows.Data.Binding(column.Item2), MaxWidth=360 });
        root.Children.Add(FieldsGrid);
        // A cancelled dialog does nothing. Any export exception produces a fixed status text
        // without the exception's message.
        export.Click += (_,_) => {
            var dialog=new SaveFileDialog { Filter=UiText.T("JSON报告|*.json"),
                FileName=Path.GetFileNameWithoutExtension(result.Path)+"-signature-fields.json",
                AddExtension=true,DefaultExt=".json",OverwritePrompt=true };
            if (dialog.ShowDialog(this)!=true) return;
            try { ExportReport(dialog.FileName); Status.Text=UiText.T("已明确导出基本信息；证书信任/签名有效性仍未验证，源PDF保持。"); }
            catch { Status.Text=UiText.T("报告导出失败；请检查源是否变化及所选路径。未验证证书信任。"); }
        };
    }
    /// <summary>
    /// Writes the report for the stored result to the given path; the export button calls it after
    /// the save dialog.
    /// </summary>
    public void ExportReport(string path)=>PdfFormInspector.SaveSignatureReport(path,_result);
}
