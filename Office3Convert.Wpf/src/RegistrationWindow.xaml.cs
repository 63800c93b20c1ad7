/*
 * Code-behind for a registration dialog. It loads an embedded license catalog, preselects the
 * product matching the current edition, and saves a name and code or imports an .ini file for the
 * chosen product. Both save paths go through ApplyRegistration, which rereads the status and
 * clears the password box on success.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Office3Convert.Core;

namespace Office3Convert.Wpf;

public partial class RegistrationWindow
{
    private LegacyLicenseService? _service;

    public RegistrationWindow()
    {
        InitializeComponent();
        try
        {
            var catalog = LegacyLicenseCatalog.LoadEmbedded();
            _service = new LegacyLicenseService(catalog, null);
            ProductCombo.ItemsSource = catalog.Products.OrderBy(p => p.Name).ToArray();
            var info = new ProductPermissionService(_service).GetEditionInfo();
            // When no product matches the current edition, the entry the catalog finds for a fixed
            // id is used instead.
            ProductCombo.SelectedItem = catalog.Products.FirstOrDefault(p => p.Id == info.ProductId) ?? catalog.Find("10000000");
            RefreshProductStatus();
        }
        catch (InvalidOperationException)
        {
            // If loading failed before the service was created, _service stays null. The save
            // buttons then do nothing, and the status shows an unknown state with the free
            // operation count.
            RefreshProductStatus();
        }
    }

    private void SaveRegistrationClick(object sender, RoutedEventArgs e)
    {
        // The null-forgiving access runs only inside ApplyRegistration, after its null check.
        ApplyRegistration(() => _service!.Register(SelectedProduct(), RegistrationNameText.Text, RegistrationCodeBox.Password));
    }

    private void ImportRegistrationClick(object sender, RoutedEventArgs e)
    {
        if (_service is null) return;
        var picker = new OpenFileDialog { Filter = UiText.T("旧版注册文件 (*.ini)|*.ini"), CheckFileExists = true };
        if (picker.ShowDialog(this) == true)
            ApplyRegistration(() => _service.ImportIni(picker.FileName, SelectedProduct()));
    }

    private string SelectedProduct()
    {
        return ProductCombo.SelectedItem is LegacyLicenseProduct p
            ? p.Id
            : throw new InvalidOperationException(UiText.T("请选择原购买的产品。"));
    }

    private void ApplyRegistration(Func<LegacyLicenseStatus> save)
    {
        if (_service is null) return;
        try
        {
            save();
            RefreshProductStatus();
            RegistrationCodeBox.Clear();
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException)
        {
            // On failure the password box keeps its content, and other exception types propagate.
            RefreshProductStatus(UiText.T("保存失败，请核对注册资料与保存目录权限；原有效资料保持。\n"));
        }
    }

    private void RefreshProductStatus(string prefix = "")
    {
        var info = _service is null
            ? new ProductEditionInfo(false, ProductRegistrationState.Unknown, null, null, ProductPermissionService.FreeOperations.Count)
            : new ProductPermissionService(_service).GetEditionInfo();
        RegistrationStatusText.Text = prefix + info.Summary + "\n" + info.Explanation;
    }

    private void CloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
