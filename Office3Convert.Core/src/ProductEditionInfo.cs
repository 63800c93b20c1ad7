using System.Collections.Generic;

namespace Office3Convert.Core;

/// <summary>Paid features gated by <see cref="ProductPermissionService.DemandFeature"/>. The names are printed.</summary>
public enum ProductFeature
{
    Pipeline,
    WatchedFolders,
    DesktopSchedules
}

public enum ProductRegistrationState
{
    Valid,
    Missing,
    Invalid,
    Unavailable,
    Unknown
}

/// <summary>One operation's permission: its folder-pattern extensions and those the current edition may run.</summary>
public sealed record ProductOperationPermission(
    string Name,
    bool IsFree,
    bool PermissionAllowed,
    IReadOnlyList<string> SupportedInputExtensions,
    IReadOnlyList<string> AllowedInputExtensions);

/// <summary>The current edition as reported to the CLI and the desktop status line.</summary>
public sealed record ProductEditionInfo(
    bool Registered,
    ProductRegistrationState RegistrationState,
    string? ProductId,
    string? ProductName,
    int FreeOperationCount)
{
    public string LicenseScheme { get; init; } = "Legacy";

    public int? LicensedSeats { get; init; }

    public string Summary => Registered
        ? $"已注册：{ProductName ?? ProductId}"
        : $"免费版：{FreeOperationCount} 项公共免费功能可用";

    public string Explanation => RegistrationState switch
    {
        ProductRegistrationState.Valid => "收费功能按注册覆盖的范围逐项检查。",
        ProductRegistrationState.Missing => "未找到注册资料；公共免费功能可直接使用，收费功能需要有效注册。",
        ProductRegistrationState.Invalid => "已保存的注册资料无法验证；收费功能保持锁定，公共免费功能可直接使用。",
        ProductRegistrationState.Unavailable => "暂时无法读取注册状态；收费功能保持锁定，公共免费功能可直接使用。",
        _ => "注册状态未知；收费功能保持锁定，公共免费功能可直接使用。"
    };
}
