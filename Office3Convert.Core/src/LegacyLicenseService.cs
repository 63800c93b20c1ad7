using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

public sealed record LegacyLicenseProduct(string Id, string Name, IReadOnlyList<string> Aliases);

/// <summary>The old paid products a registration may name.</summary>
public sealed class LegacyLicenseCatalog
{
    private LegacyLicenseCatalog(IReadOnlyList<LegacyLicenseProduct> products) => Products = products;

    public IReadOnlyList<LegacyLicenseProduct> Products { get; }

    /// <summary>The catalog built into this assembly: the legacy product the program names.</summary>
    public static LegacyLicenseCatalog LoadEmbedded() => new(Array.AsReadOnly(new[]
    {
        new LegacyLicenseProduct("10000000", "Converter 3000", Array.Empty<string>())
    }));

    /// <summary>Looks a product up by id, name or alias, ignoring case.</summary>
    public LegacyLicenseProduct? Find(string idOrName)
    {
        string key = (idOrName ?? "").Trim();
        return Products.FirstOrDefault(product =>
            string.Equals(product.Id, key, StringComparison.OrdinalIgnoreCase)
            || string.Equals(product.Name, key, StringComparison.OrdinalIgnoreCase)
            || product.Aliases.Contains(key, StringComparer.OrdinalIgnoreCase));
    }
}

public sealed class LegacyLicenseStatus
{
    public bool Registered { get; init; }
    public string? ProductId { get; init; }
    public string? ProductName { get; init; }
    /// <summary>A default status carries the "no registration" text, which callers compare against.</summary>
    public string Message { get; init; } = "未找到旧注册资料；公共免费功能可直接使用，收费功能需要有效注册。";
}

/// <summary>
/// Legacy per-user registrations. The program holds no code-checking algorithm for them, so no
/// name/code or old ini can be verified: registering and importing are refused and the stored
/// registration file is never written, which keeps the previous data.
/// </summary>
public sealed class LegacyLicenseService
{
    private readonly LegacyLicenseCatalog _catalog;
    private readonly string? _registrationPath;

    public LegacyLicenseService(LegacyLicenseCatalog? catalog = null, string? registrationPath = null)
    {
        _catalog = catalog ?? LegacyLicenseCatalog.LoadEmbedded();
        _registrationPath = registrationPath;
    }

    private string RegistrationPath => _registrationPath ?? Office3ConvertPaths.RegistrationPath;

    public LegacyLicenseStatus GetStatus()
    {
        if (!File.Exists(RegistrationPath)) return new LegacyLicenseStatus();
        return new LegacyLicenseStatus { Message = "已保存的旧注册资料无法验证；收费功能保持锁定。" };
    }

    /// <summary>Throws InvalidOperationException unless a verified registration covers the request.</summary>
    public void Demand(ConversionRequest request)
    {
        if (request == null) throw new ArgumentNullException(nameof(request));
        // No registration can be verified, so no purchased scope covers a paid conversion.
        throw new InvalidOperationException(GetStatus().Message);
    }

    public LegacyLicenseStatus Register(string productId, string name, string code)
    {
        LegacyLicenseProduct product = RequireProduct(productId);
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(code))
            throw new InvalidOperationException("注册名和注册码不能为空；原有效资料保持。");
        throw new InvalidOperationException($"{product.Name} 的注册码无法验证；原有效资料保持。");
    }

    public LegacyLicenseStatus ImportIni(string path, string productIdOrName)
    {
        LegacyLicenseProduct product = RequireProduct(productIdOrName);
        string text = File.ReadAllText(path);
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("旧注册文件为空；原有效资料保持。");
        throw new InvalidOperationException($"旧注册文件中的 {product.Name} 注册资料无法验证；原有效资料保持。");
    }

    private LegacyLicenseProduct RequireProduct(string productIdOrName)
        => _catalog.Find(productIdOrName)
           ?? throw new InvalidOperationException("未找到原购买的产品：" + productIdOrName);
}
