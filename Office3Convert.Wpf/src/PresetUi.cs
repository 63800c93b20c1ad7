/*
 * Builds two WPF dialogs in code that show preset previews computed elsewhere.
 * PresetApplicationWindow shows a read-only grid of each parameter with its current and applied
 * value, and reports the user's choice only through DialogResult. PresetImportWindow wraps each
 * incoming preset in an Item. An Item is marked as conflicting when an existing preset has the
 * same name, ignoring case. The user picks an action and an optional new name for each conflicting
 * row, and the save button stays disabled until those choices are complete. After a true result
 * the caller reads Decisions, which covers only the conflicting rows.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

/// <summary>
///     Modal list-level review of the parameter changes an applied preset would make.
///     Confirming only applies the parameters; it does not start a conversion.
/// </summary>
public sealed class PresetApplicationWindow : Window
{
    /// <summary>
    /// Exposes the preview passed in, unchanged, so code holding the window can act on the same
    /// changes after the dialog closes.
    /// </summary>
    public PresetApplicationPreview Preview { get; }

    public PresetApplicationWindow(PresetApplicationPreview preview)
    {
        Preview = preview;
        Title = UiText.T("应用预设前的参数差异");
        Width = 940;
        Height = 540;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // A window built in code has no name scope of its own, and the RegisterName calls at the
        // end of the constructor need one to store the named buttons and grid.
        NameScope.SetNameScope(this, new NameScope());
        var root = new DockPanel { Margin = new Thickness(18) };
        var note = new TextBlock
        {
            Text = UiText.T("预设：") + preview.EffectivePreset.Name + UiText.T("\n只显示将改变的参数；预设未填写的可选值保留当前设置，空字符串可明确清空。模型的数值/布尔默认值属于预设值；有序数组整体应用。密码不进入此预览。确认只应用参数，不开始转换。"),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12)
        };
        // The note docks top and the buttons dock bottom. The grid is added last with no dock, so
        // DockPanel's last-child fill gives it the space between them.
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button
        {
            Name = "PresetApplyCancelButton", Content = UiText.T("取消"),
            Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(4)
        };
        var confirm = new Button
        {
            Name = "PresetApplyConfirmButton", Content = UiText.T("确认应用"),
            Padding = new Thickness(16, 7, 16, 7), Margin = new Thickness(4)
        };
        // On a window shown with ShowDialog, setting DialogResult closes it and becomes
        // ShowDialog's return value. Confirm reports true and cancel false; nothing is applied
        // here.
        cancel.Click += (_, _) => DialogResult = false;
        confirm.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(confirm);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var grid = new DataGrid
        {
            Name = "PresetChangesGrid", IsReadOnly = true, AutoGenerateColumns = false,
            ItemsSource = preview.Changes, CanUserAddRows = false
        };
        grid.Columns.Add(new DataGridTextColumn { Header = UiText.T("参数"), Binding = new Binding("Field"), Width = 260 });
        // The two value columns split the width left after the fixed 260-unit parameter column
        // equally, at 1* each.
        grid.Columns.Add(new DataGridTextColumn
            { Header = UiText.T("当前值"), Binding = new Binding("CurrentValue"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        grid.Columns.Add(new DataGridTextColumn
            { Header = UiText.T("应用后"), Binding = new Binding("AppliedValue"), Width = new DataGridLength(1, DataGridLengthUnitType.Star) });
        root.Children.Add(grid);
        Content = root;
        RegisterName(cancel.Name, cancel);
        RegisterName(confirm.Name, confirm);
        RegisterName(grid.Name, grid);
    }
}

/// <summary>
///     Item-level preview/resolution for importing a preset file. Committing returns explicit
///     save-only decisions; never touches job queue, input files, passwords or transport.
/// </summary>
public sealed class PresetImportWindow : Window
{
    /// <summary>
    /// Row model for one incoming preset. Only Action and NewName change after construction, and
    /// each setter raises PropertyChanged, which feeds both the grid binding and the window's
    /// save-button check.
    /// </summary>
    public sealed class Item : System.ComponentModel.INotifyPropertyChanged
    {
        private readonly ConversionPreset _preset;
        private readonly bool _conflict;
        private PresetConflictAction? _action;
        private string? _newName;

        public Item(ConversionPreset preset, bool conflict)
        {
            _preset = preset;
            _conflict = conflict;
            // Fixed at construction. It enables the action combo and decides whether the row
            // produces a decision.
            HasConflict = _conflict;
        }

        public string Name => _preset.Name;
        public string Operation => UiLabels.Operation(_preset.Operation);
        public string Conflict => _conflict ? UiText.T("同名：必须明确处理") : UiText.T("新增");
        public bool HasConflict { get; }
        public PresetConflictAction? Action
        {
            get => _action;
            set
            {
                _action = value;
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(Action)));
            }
        }

        public string? NewName
        {
            get => _newName;
            set
            {
                _newName = value;
                PropertyChanged?.Invoke(this,
                    new System.ComponentModel.PropertyChangedEventArgs(nameof(NewName)));
            }
        }

        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }

    public System.Collections.Generic.IReadOnlyList<Item> Items { get; }

    public PresetImportWindow(PresetImportPreview preview)
    {
        Title = UiText.T("预设导入预览");
        Width = 920;
        Height = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        NameScope.SetNameScope(this, new NameScope());
        // An incoming preset conflicts when any existing preset has the same name under
        // case-insensitive ordinal comparison, so "Report" and "REPORT" clash. ToArray fixes the
        // list, so Items, the grid and Decisions share the same Item objects.
        Items = preview.Incoming.Select(preset => new Item(
            preset,
            preview.Existing.Any(old =>
                string.Equals(old.Name, preset.Name, StringComparison.OrdinalIgnoreCase)))).ToArray();

        var root = new DockPanel { Margin = new Thickness(18) };
        var note = new TextBlock
        {
            Text = UiText.T("预览不会写入。新增项将添加；同名项必须明确保留、替换或改名，新名称不得冲突。确认后只保存预设，不自动加载到转换队列或开始执行。"),
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        };
        DockPanel.SetDock(note, Dock.Top);
        root.Children.Add(note);

        var buttons = new StackPanel
            { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        var cancel = new Button
        {
            Name = "PresetImportCancelButton", Content = UiText.T("取消"), Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(4)
        };
        var apply = new Button
        {
            Name = "PresetImportApplyButton", Content = UiText.T("确认保存"), Padding = new Thickness(14, 7, 14, 7),
            Margin = new Thickness(4)
        };
        cancel.Click += (_, _) => DialogResult = false;
        apply.Click += (_, _) => DialogResult = true;
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);

        var grid = new DataGrid
        {
            Name = "PresetImportGrid", AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false,
            ItemsSource = Items
        };
        grid.Columns.Add(new DataGridTextColumn
            { Header = UiText.T("名称"), Binding = new Binding("Name"), IsReadOnly = true, Width = 180 });
        grid.Columns.Add(new DataGridTextColumn
            { Header = UiText.T("操作"), Binding = new Binding("Operation"), IsReadOnly = true, Width = 185 });
        grid.Columns.Add(new DataGridTextColumn
            { Header = UiText.T("状态"), Binding = new Binding("Conflict"), IsReadOnly = true, Width = 150 });
        // The combo writes Value into Item.Action through SelectedValuePath and shows Label
        // through DisplayMemberPath.
        var actions = new[]
        {
            new { Value = PresetConflictAction.KeepExisting, Label = UiText.T("保留已有") },
            new { Value = PresetConflictAction.ReplaceExisting, Label = UiText.T("替换已有") },
            new { Value = PresetConflictAction.Rename, Label = UiText.T("改名新增") }
        };
        // Binding IsEnabled to HasConflict in both the display and editing styles disables the
        // combo on new rows, so their Action cannot be chosen and stays null.
        var comboStyle = new Style(typeof(ComboBox));
        comboStyle.Setters.Add(new Setter(IsEnabledProperty, new Binding("HasConflict")));
        grid.Columns.Add(new DataGridComboBoxColumn
        {
            Header = UiText.T("明确处理"),
            SelectedValueBinding = new Binding("Action") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            SelectedValuePath = "Value", DisplayMemberPath = "Label", ItemsSource = actions,
            ElementStyle = comboStyle, EditingElementStyle = comboStyle, Width = 155
        });
        // UpdateSourceTrigger.PropertyChanged, here and on the Action binding, pushes each
        // keystroke and combo pick into the Item at once rather than on cell commit. That lets
        // RefreshApply react immediately.
        grid.Columns.Add(new DataGridTextColumn
        {
            Header = UiText.T("改名后的名称"),
            Binding = new Binding("NewName") { UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged },
            Width = new DataGridLength(1, DataGridLengthUnitType.Star)
        });

        // Enables save only when every conflicting row has an action and every Rename row has a
        // non-blank NewName. Example: a conflict set to Rename with NewName "  " keeps it
        // disabled, and typing "B" enables it. Rows with no conflict pass both checks while their
        // Action is null.
        void RefreshApply()
        {
            apply.IsEnabled = Items.All(item => !item.HasConflict || item.Action is not null) &&
                              Items.All(item => item.Action != PresetConflictAction.Rename ||
                                                !string.IsNullOrWhiteSpace(item.NewName));
        }

        foreach (var item in Items)
        {
            item.PropertyChanged += (_, _) => RefreshApply();
        }

        // The first run disables save whenever any conflict exists, since every Action starts
        // null. With no conflicts, save is enabled at once.
        RefreshApply();
        root.Children.Add(grid);
        Content = root;
        RegisterName(cancel.Name, cancel);
        RegisterName(apply.Name, apply);
        RegisterName(grid.Name, grid);
    }

    /// <summary>
    /// New rows yield no decision, and NewName is passed as typed even when the action is not
    /// Rename. Action!.Value needs a non-null Action on every conflicting row, which the enabled
    /// save button ensures, so read this after ShowDialog returns true.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PresetImportDecision> Decisions =>
        Items.Where(item => item.HasConflict)
            .Select(item => new PresetImportDecision(item.Name, item.Action!.Value, item.NewName)).ToArray();
}
