/*
 * A WPF dialog that collects the paths for a delivery root, a manifest, a signature file, keys and
 * a fingerprint, then creates a key pair, signs the manifest or verifies it through
 * DeliveryManifestSignature on a thread-pool task. All three actions go through RunAsync, which
 * allows one operation at a time, locks the inputs through Busy, clears the previous Last* results
 * and stores the new one only on success. Input text is read on the UI thread before the
 * background work starts. Completion callbacks run back on the UI thread after the await. Closing
 * the window cancels any running task and holds the close until that task ends.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Office3Convert.Core;
using Microsoft.Win32;
using System.Threading;
using WinFormsControls = System.Windows.Forms;
namespace Office3Convert.Wpf;
public sealed class DeliverySignatureWindow : Window {
    /// <summary>
    /// _cancellation is set only while RunAsync runs, so the Cancel button and closing have
    /// something to signal. _active keeps the last started task so IsBusy and Closing can check or
    /// await it.
    /// </summary>
    private CancellationTokenSource? _cancellation; private Task? _active;
    /// <summary>
    /// _closing blocks new work once a close has begun. _allowClose lets the second Close call
    /// through after the pending task has finished.
    /// </summary>
    private bool _closing, _allowClose;
    public DeliveryKeyPair? LastKeyPair { get; private set; }
    public DeliverySignatureExport? LastSignature { get; private set; }
    public SignedDeliveryVerification? LastVerification { get; private set; }
    /// <summary>
    /// True only while the most recently started task is unfinished; a null _active, before
    /// anything has run, counts as idle.
    /// </summary>
    public bool IsBusy => _active is { IsCompleted: false };
    public TextBox RootText { get; } = new() { Margin = new Thickness(4) };
    public TextBox ManifestText { get; } = new() { Margin = new Thickness(4) };
    public TextBox SignatureText { get; } = new() { Margin = new Thickness(4) };
    public TextBox PrivateKeyText { get; } = new() { Margin = new Thickness(4) };
    public TextBox PublicKeyText { get; } = new() { Margin = new Thickness(4) };
    public TextBox FingerprintText { get; } = new() { Margin = new Thickness(4) };
    public TextBox KeyDirectoryText { get; } = new() { Margin = new Thickness(4) };
    /// <summary>
    /// Starts at Reject, and the selected value is passed only to Sign.
    /// </summary>
    public ComboBox PolicyCombo { get; } = new() { ItemsSource = Enum.GetValues(typeof(OutputPathPolicy)), SelectedItem = OutputPathPolicy.Reject, Margin = new Thickness(4) };
    public Button CreateKeyButton { get; } = new() { Content = UiText.T("在指定目录创建新密钥"), Margin = new Thickness(4) };
    public Button SignButton { get; } = new() { Content = UiText.T("签署清单"), Margin = new Thickness(4) };
    public Button VerifyButton { get; } = new() { Content = UiText.T("验签并校验交付文件"), Margin = new Thickness(4) };
    public Button CancelButton { get; } = new() { Content = UiText.T("取消"), Margin = new Thickness(4), IsEnabled = false };
    public TextBlock Status { get; } = new() { Margin = new Thickness(4), TextWrapping = TextWrapping.Wrap };
    public DeliverySignatureWindow(string root, string manifest) {
        Title = UiText.T("交付清单签名与验签"); Width = 850; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowUsability.Attach(this);
        RootText.Text = root; ManifestText.Text = manifest; SignatureText.Text = string.IsNullOrWhiteSpace(manifest) ? "" : manifest + ".signature.json";
        var panel = new DockPanel { Margin = new Thickness(12) }; Content = panel;
        var bottom = new StackPanel(); DockPanel.SetDock(bottom, Dock.Bottom); panel.Children.Add(bottom);
        var buttons = new WrapPanel(); foreach (Button b in new[] { CreateKeyButton, SignButton, VerifyButton, CancelButton }) buttons.Children.Add(b);
        bottom.Children.Add(buttons); bottom.Children.Add(Status);
        var fields = new StackPanel(); panel.Children.Add(new ScrollViewer { Content = fields, VerticalScrollBarVisibility=ScrollBarVisibility.Auto });
        fields.Children.Add(new TextBlock { Text = UiText.T("可选签名用于核对清单来源。收件人必须通过独立可信渠道核对公钥指纹，不能直接信任随包附带的指纹。验签成功后继续核对清单中的文件。私钥只供当前Windows账户签名，应保存在交付目录之外；收件人只需公钥、指纹和签名文件。"), TextWrapping = TextWrapping.Wrap });
        Field(UiText.T("交付根目录（可选移交后的目录）"), RootText, () => Folder(RootText), fields);
        Field(UiText.T("原始清单JSON"), ManifestText, () => Choose(ManifestText, UiText.T("清单JSON|*.json")), fields);
        // The dialog never asks about overwriting; what happens to an existing file is decided by
        // the policy passed to Sign.
        Field(UiText.T("独立签名JSON（签名输出／验签输入）"), SignatureText, () => { var dialog=new SaveFileDialog { Filter=UiText.T("签名JSON|*.json"), DefaultExt=".json", AddExtension=true, OverwritePrompt=false }; if(dialog.ShowDialog(this) ==true) SignatureText.Text=dialog.FileName; }, fields);
        Field(UiText.T("签名使用的私钥（.o3key，仅当前Windows账户可用）"), PrivateKeyText, () => Choose(PrivateKeyText, UiText.T("账户保护私钥|*.o3key")), fields);
        Field(UiText.T("验签使用的公钥JSON"), PublicKeyText, () => Choose(PublicKeyText, UiText.T("公钥JSON|*.json")), fields);
        fields.Children.Add(new TextBlock { Text = UiText.T("已独立核对的公钥SHA-256指纹（64位）") }); fields.Children.Add(FingerprintText);
        Field(UiText.T("创建新密钥的目录（必须在交付根目录之外）"), KeyDirectoryText, () => Folder(KeyDirectoryText), fields);
        fields.Children.Add(new TextBlock { Text = UiText.T("签名文件同名策略（创建密钥始终拒绝覆盖）") }); fields.Children.Add(PolicyCombo);
        // Exceptions are swallowed because RunAsync has already written the message to Status.
        // Without the catch, these async void handlers would rethrow on the dispatcher.
        CreateKeyButton.Click += async (_, _) => { try { await CreateKeyAsync(); } catch { } }; SignButton.Click += async (_, _) => { try { await SignAsync(); } catch { } }; VerifyButton.Click += async (_, _) => { try { await VerifyAsync(); } catch { } }; CancelButton.Click += (_, _) => _cancellation?.Cancel();
        // If a task is still running, this first close is cancelled and the handler awaits the
        // task. It then sets _allowClose and calls Close again, which passes straight through the
        // first check. When nothing is running, the window closes at once.
        Closing += async (_, args) => { if (_allowClose) return; _closing=true; _cancellation?.Cancel(); var active=_active; if (active is { IsCompleted: false }) { args.Cancel=true; try { await active; } catch { } _allowClose=true; Close(); } };
    }
    private void Choose(TextBox target, string filter) { var d=new OpenFileDialog{Filter=filter,CheckFileExists=true}; if(d.ShowDialog(this)==true) target.Text=d.FileName; }
    /// <summary>
    /// The folder dialog is shown without this window as owner, unlike the file dialogs.
    /// </summary>
    private static void Folder(TextBox target) { using var d=new WinFormsControls.FolderBrowserDialog(); if(d.ShowDialog()==WinFormsControls.DialogResult.OK) target.Text=d.SelectedPath; }
    /// <summary>
    /// Once _closing is set, the action buttons stay disabled even when RunAsync's finally calls
    /// Busy(false).
    /// </summary>
    private void Busy(bool value) { CreateKeyButton.IsEnabled=SignButton.IsEnabled=VerifyButton.IsEnabled=!value && !_closing; CancelButton.IsEnabled=value; foreach(var box in new[]{RootText,ManifestText,SignatureText,PrivateKeyText,PublicKeyText,FingerprintText,KeyDirectoryText}) box.IsEnabled=!value; PolicyCombo.IsEnabled=!value; }
    /// <summary>
    /// Runs action on the thread pool with a fresh token, then calls completed on the captured
    /// context. Any failure sets Status and is rethrown to the caller.
    /// </summary>
    private async Task<T> RunAsync<T>(Func<CancellationToken,T> action, Action<T> completed) {
        if (IsBusy || _closing) throw new InvalidOperationException(UiText.T("已有签名操作正在执行。"));
        // Previous results are cleared before starting, so after a failure or cancellation every
        // Last* property is null.
        using var source=new CancellationTokenSource(); _cancellation=source; LastKeyPair=null; LastSignature=null; LastVerification=null; Busy(true); Status.Text=UiText.T("正在处理…");
        // _active is assigned before the await so that a Closing event raised during the work sees
        // the running task.
        try { var task=Task.Run(() => action(source.Token)); _active=task; var result=await task; completed(result); return result; }
        catch(Exception ex) { Status.Text=ex is OperationCanceledException ? UiText.T("操作已取消。") : ex.Message; throw; } finally { _cancellation=null; Busy(false); }
    }
    /// <summary>
    /// Text values are captured here on the UI thread because the lambda runs off it. On success
    /// the new paths and fingerprint fill their fields, ready for a following Sign or Verify.
    /// </summary>
    public Task<DeliveryKeyPair> CreateKeyAsync() { var directory=KeyDirectoryText.Text; var root=RootText.Text; return RunAsync(token => DeliveryManifestSignature.CreateKeyPair(directory, root, token), result => { LastKeyPair=result; PrivateKeyText.Text=result.PrivateKeyPath; PublicKeyText.Text=result.PublicKeyPath; FingerprintText.Text=result.KeyFingerprint; Status.Text=UiText.T("已创建新密钥。请通过可信渠道将公钥指纹告知收件人；私钥不要放入交付包。");}); }
    /// <summary>
    /// The status separates Skipped, where an existing signature file was kept under the policy,
    /// from a newly written signature. SignatureText takes the path that Sign reports.
    /// </summary>
    public Task<DeliverySignatureExport> SignAsync() { var manifest=ManifestText.Text; var root=RootText.Text; var key=PrivateKeyText.Text; var signature=SignatureText.Text; var policy=(OutputPathPolicy)PolicyCombo.SelectedItem; return RunAsync(token => DeliveryManifestSignature.Sign(manifest, root, key, signature, policy, token), result => { LastSignature=result; SignatureText.Text=result.SignaturePath; Status.Text=result.Skipped ? UiText.T("已跳过现有签名文件，尚未验签。") : UiText.T("已签署原始清单。交付文件仍需验签及文件校验。"); }); }
    /// <summary>
    /// The fingerprint is trimmed before it is passed on. The status has three cases: full success,
    /// a Valid signature with mismatched files, or else the named signature status.
    /// </summary>
    public Task<SignedDeliveryVerification> VerifyAsync() { var manifest=ManifestText.Text; var root=RootText.Text; var signature=SignatureText.Text; var key=PublicKeyText.Text; var fingerprint=FingerprintText.Text.Trim(); return RunAsync(token => DeliveryManifestSignature.Verify(manifest, root, signature, key, fingerprint, token), result => { LastVerification=result; Status.Text=result.Succeeded ? UiText.F($"签名有效，{result.Delivery.Files.Count}个交付文件全部匹配。") : result.SignatureStatus==DeliverySignatureStatus.Valid ? UiText.T("签名有效，但交付文件未全部匹配。") : UiText.F($"验签未通过：{result.SignatureStatus}。"); }); }
    /// <summary>
    /// Busy never disables browse buttons, so their click handler checks IsBusy and _closing
    /// itself.
    /// </summary>
    private void Field(string label, TextBox input, Action browse, StackPanel fields) { fields.Children.Add(new TextBlock { Text=label }); var row=new DockPanel(); var button=new Button { Content=UiText.T("选择…"), Margin=new Thickness(4) }; button.Click += (_,_) => { if(!IsBusy && !_closing) browse(); }; DockPanel.SetDock(button,Dock.Right); row.Children.Add(button); row.Children.Add(input); fields.Children.Add(row); }
}
