/*
 * Turns a failure category from FailureCategoryClassifier into a localised next-step hint passed
 * through UiText.T. It is one stateless lookup keyed by the classifier's constants, so a category
 * added there gets the generic fallback until a case is added here.
 */
namespace Office3Convert.Core;

/// <summary>What to try next for each failure category of <see cref="FailureCategoryClassifier"/>.</summary>
public static class FailureSuggestionProvider
{
    /// <summary>
    /// Matching is exact and case-sensitive against the classifier's constants. None yields an
    /// empty string, so no hint is shown. Password and PasswordRequired share one hint, while
    /// InvalidPassword has its own. Any value not listed lands on the last arm, which points to the
    /// log or a diagnostic package.
    /// </summary>
    public static string GetSuggestion(string? category) => category switch
    {
        FailureCategoryClassifier.None => string.Empty,
        FailureCategoryClassifier.Password or FailureCategoryClassifier.PasswordRequired => UiText.T("文件受密码保护，请提供正确的打开密码后重试。"),
        FailureCategoryClassifier.InvalidPassword => UiText.T("密码不正确，请核对后重试。"),
        FailureCategoryClassifier.MissingTool => UiText.T("缺少所需工具，请检查工具目录或Worker安装。"),
        FailureCategoryClassifier.MissingInput => UiText.T("输入文件不存在，请确认路径后重试。"),
        FailureCategoryClassifier.InvalidPageRange => UiText.T("页码范围超出文档页数，请修改页码范围。"),
        FailureCategoryClassifier.CorruptInput => UiText.T("输入文件已损坏或格式不符，请用原程序修复或另存后重试。"),
        FailureCategoryClassifier.OfficePolicyBlocked => UiText.T("Office安全策略阻止打开该文件，请在信任中心解除阻止或另存为新格式。"),
        FailureCategoryClassifier.OfficeCom => UiText.T("Office自动化失败，请关闭Office弹窗、修复Office安装后重试。"),
        FailureCategoryClassifier.OcrUnavailable => UiText.T("OCR引擎或语言模型不可用，请检查Tesseract与语言模型。"),
        FailureCategoryClassifier.Timeout => UiText.T("处理超时，请拆分文件或提高超时时间。"),
        FailureCategoryClassifier.Canceled => UiText.T("任务已取消，可重新运行未完成项。"),
        FailureCategoryClassifier.OutputValidation => UiText.T("输出未通过校验，请检查输入内容后重试。"),
        FailureCategoryClassifier.ExistingOutput => UiText.T("输出已存在，请选择自动改名或覆盖策略。"),
        FailureCategoryClassifier.FileAccess => UiText.T("文件无法访问，请检查文件是否存在及读写权限。"),
        FailureCategoryClassifier.DiskSpace => UiText.T("磁盘空间不足，请清理空间或更换输出目录。"),
        FailureCategoryClassifier.PathTooLong => UiText.T("路径过长，请使用更短的目录或文件名。"),
        FailureCategoryClassifier.PermissionDenied => UiText.T("没有访问权限，请检查目录权限或更换输出目录。"),
        FailureCategoryClassifier.OutputLocked => UiText.T("文件正被其他程序占用，请关闭后重试。"),
        FailureCategoryClassifier.UnsupportedPlatform => UiText.T("当前系统不支持该操作，请在受支持的Windows版本上运行。"),
        FailureCategoryClassifier.UnsupportedFormat => UiText.T("不支持该文件格式或操作，请确认输入类型。"),
        FailureCategoryClassifier.ExternalTool => UiText.T("外部工具运行失败，请查看日志中的工具输出。"),
        _ => UiText.T("未知错误，请查看日志或生成诊断包。")
    };
}
