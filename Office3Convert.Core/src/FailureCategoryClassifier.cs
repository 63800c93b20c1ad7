/*
 * Maps a conversion's status and error text, or an exception, to one of the category strings
 * declared here. Classify checks the status first, then tests the first line of the message
 * against keyword groups in a fixed order; the first group that matches wins. ContainsAny also
 * tries each keyword's UiText translation for every supported language. ClassifyException looks at
 * exception types and HResults before falling back to the message, and ClassifyItem keeps a stored
 * category when it names a real failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Office3Convert.Core
{
    public static class FailureCategoryClassifier
    {
        public const string None = "None";
        public const string Password = "Password";
        public const string PasswordRequired = "PasswordRequired";
        public const string InvalidPassword = "InvalidPassword";
        public const string MissingTool = "MissingTool";
        public const string MissingInput = "MissingInput";
        public const string InvalidPageRange = "InvalidPageRange";
        public const string CorruptInput = "CorruptInput";
        public const string OfficePolicyBlocked = "OfficePolicyBlocked";
        public const string OfficeCom = "OfficeCom";
        public const string OcrUnavailable = "OcrUnavailable";
        public const string Timeout = "Timeout";
        public const string Canceled = "Canceled";
        public const string OutputValidation = "OutputValidation";
        public const string ExistingOutput = "ExistingOutput";
        public const string FileAccess = "FileAccess";
        public const string DiskSpace = "DiskSpace";
        public const string PathTooLong = "PathTooLong";
        public const string PermissionDenied = "PermissionDenied";
        public const string OutputLocked = "OutputLocked";
        public const string UnsupportedPlatform = "UnsupportedPlatform";
        public const string UnsupportedFormat = "UnsupportedFormat";
        public const string ExternalTool = "ExternalTool";
        public const string Unknown = "Unknown";

        /// <summary>
        /// Built by reflection from the public string constants above, None and Unknown included,
        /// so a newly added constant becomes known without other changes. Lookup is ordinal and
        /// case-sensitive, so "timeout" is not a known category.
        /// </summary>
        private static readonly HashSet<string> KnownCategories = new(
            typeof(FailureCategoryClassifier)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(field => field.IsLiteral && field.FieldType == typeof(string))
                .Select(field => (string)field.GetRawConstantValue()!),
            StringComparer.Ordinal);

        public static string Classify(string status, string message)
        {
            // The status is compared ignoring case, so "SUCCEEDED" yields None whatever the
            // message says.
            if (string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                return None;
            }

            // The Canceled constant also serves as the status text being matched.
            if (string.Equals(status, Canceled, StringComparison.OrdinalIgnoreCase))
            {
                return Canceled;
            }

            // A blank message yields Unknown only for status "Failed"; any other status yields
            // None.
            if (string.IsNullOrWhiteSpace(message))
            {
                return string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
                    ? Unknown
                    : None;
            }

            // When UiText.GetInvariantTemplate returns non-null, that string is classified instead
            // of the raw message.
            var invariant = UiText.GetInvariantTemplate(message) ?? message;
            // Only the text before the first '\n' is tested, with a trailing '\r' from CRLF
            // removed. For example, "Timeout\r\nat Foo()" is tested as "Timeout", so keywords that
            // appear only on later lines never count.
            var firstLine = invariant.Split(new[] { '\n' }, 2, StringSplitOptions.None)[0].TrimEnd('\r').Trim();

            // The specific password phrases come before the generic "password" group below.
            // Otherwise "password is required" would land in Password instead of PasswordRequired.
            if (ContainsAny(firstLine, "input password is required", "password is required", "password required", "requires a password", "需要密码", "请输入密码"))
            {
                return PasswordRequired;
            }

            if (ContainsAny(firstLine, "input password is invalid", "incorrect password", "password is incorrect", "wrong password", "bad password", "密码不正确", "密码错误", "口令错误"))
            {
                return InvalidPassword;
            }

            if (ContainsAny(firstLine, "password", "encrypted", "decrypt", "owner password", "user password", "密码", "口令"))
            {
                return Password;
            }

            if (ContainsAny(firstLine, "ocr engine is unavailable", "no ocr engine is available", "windows ocr", "ocr language", "no ocr languages", "ocr is not available", "tesseract.exe", "tesseract language model", "tessdata"))
            {
                return OcrUnavailable;
            }

            if (ContainsAny(firstLine, "tool was not found", "executable was not found", "requires the legacy", "worker executable was not found"))
            {
                return MissingTool;
            }

            // "does not exist" is broad: any message with that phrase that reaches this point,
            // such as "Output folder does not exist", becomes MissingInput.
            if (ContainsAny(firstLine, "file was not found", "could not find file", "missing input", "input file does not exist", "does not exist"))
            {
                return MissingInput;
            }

            if (ContainsAny(firstLine, "outside the valid range", "page range", "page is outside"))
            {
                return InvalidPageRange;
            }

            if (ContainsAny(firstLine, "office security policy blocked", "trust center", "file block", "protected view", "blocked this file type", "信任中心", "文件阻止", "受保护的视图", "安全策略"))
            {
                return OfficePolicyBlocked;
            }

            // Needles with capitals still match, because the comparison ignores case.
            if (ContainsAny(firstLine, "invalid or corrupt office", "corrupt office open xml", "could not open or repair damaged input", "not a valid PDF document", "StartXRef table could not be found", "invalid PDF document structure", "document is corrupt", "file is damaged", "problem with the content", "文件已损坏", "文档已损坏", "内容有问题"))
            {
                return CorruptInput;
            }

            if (ContainsAny(firstLine, "word.application", "excel.application", "powerpoint.application", "office com", "comexception", "rpc server", "0x80010114", "0x800706be", "remote procedure call", "远程过程调用", "所要求的对象不存在"))
            {
                return OfficeCom;
            }

            if (ContainsAny(firstLine, "disk full", "not enough space on the disk", "disk quota exceeded", "磁盘空间不足", "磁盘已满", "磁盘配额"))
            {
                return DiskSpace;
            }

            // This runs after the COM and disk groups, so a message naming both "rpc server" and
            // "timeout" stays OfficeCom.
            if (ContainsAny(firstLine, "timed out", "timeout"))
            {
                return Timeout;
            }

            if (ContainsAny(firstLine, "validated output", "validation failed", "no output", "missing output", "empty output"))
            {
                return OutputValidation;
            }

            if (ContainsAny(firstLine, "output already exists"))
            {
                return ExistingOutput;
            }

            if (ContainsAny(firstLine, "path is too long", "path too long", "exceeding the safe", "maximum path length"))
            {
                return PathTooLong;
            }

            if (ContainsAny(firstLine, "access denied", "access to the path is denied", "permission denied", "unauthorized"))
            {
                return PermissionDenied;
            }

            if (ContainsAny(firstLine, "being used by another process", "file is locked", "sharing violation", "cannot access the file because it is being used", "正由另一进程使用"))
            {
                return OutputLocked;
            }

            // This generic check comes after PermissionDenied and OutputLocked, so those more
            // specific phrases win.
            if (ContainsAny(firstLine, "file access"))
            {
                return FileAccess;
            }

            // This runs before the general "not supported" group, which would otherwise turn "not
            // supported on this version of windows" into UnsupportedFormat.
            if (ContainsAny(firstLine, "disabled on windows", "not certified for windows 7", "not supported on this version of windows", "unsupported platform"))
            {
                return UnsupportedPlatform;
            }

            if (ContainsAny(firstLine, "unsupported", "not supported", "unknown operation", "invalid file format"))
            {
                return UnsupportedFormat;
            }

            // An EnsureToolSucceeded message such as "p2s failed with exit code 3." ends here
            // through "exit code", unless an earlier group matched its first line.
            if (ContainsAny(firstLine, "tool failed", "tool error", "exit code", "process failed", "p2s.exe"))
            {
                return ExternalTool;
            }

            return Unknown;
        }

        /// <summary>
        /// Treats the message as a failure, so a blank message gives Unknown.
        /// </summary>
        public static string Classify(string message)
        {
            return Classify("Failed", message);
        }

        public static bool IsKnownCategory(string category)
        {
            return category is not null && KnownCategories.Contains(category);
        }

        public static string ClassifyException(Exception error)
        {
            if (error is null)
            {
                throw new ArgumentNullException(nameof(error));
            }

            // The worker's own category is returned as is, without a check against
            // KnownCategories.
            if (error is WorkerConversionException workerError)
            {
                return workerError.ErrorCategory;
            }

            // TaskCanceledException derives from OperationCanceledException, so it is caught here
            // as well.
            if (error is OperationCanceledException)
            {
                return Canceled;
            }

            if (error is TimeoutException)
            {
                return Timeout;
            }

            if (error is PathTooLongException)
            {
                return PathTooLong;
            }

            if (error is UnauthorizedAccessException)
            {
                return PermissionDenied;
            }

            // ERROR_SHARING_VIOLATION / ERROR_LOCK_VIOLATION surface through
            // IOException without a dedicated managed type.
            if (error.HResult is unchecked((int)0x80070020) or unchecked((int)0x80070021))
            {
                return OutputLocked;
            }

            // Any other exception is classified by the first line of its Message.
            return Classify("Failed", error.Message);
        }

        public static string ClassifyItem(BatchConversionItemResult item)
        {
            if (item is null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // A stored category is reused only for a failed item whose category is known and not
            // None. Otherwise, such as a failed item stored with "None" or an unrecognised string,
            // the category is recomputed from Status and ErrorMessage.
            if (string.Equals(item.Status, "Failed", StringComparison.OrdinalIgnoreCase)
                && IsKnownCategory(item.ErrorCategory)
                && item.ErrorCategory != None)
            {
                return item.ErrorCategory;
            }

            return Classify(item.Status, item.ErrorMessage);
        }

        private static bool ContainsAny(string text, params string[] needles)
        {
            // Each needle is tested as written and then as UiText.T renders it for each supported
            // language Code. The work grows with needles × languages, and it is repeated for every
            // group Classify tests until one matches.
            return needles.Any(needle =>
                text.Contains(needle, StringComparison.OrdinalIgnoreCase)
                || UiText.SupportedLanguages.Any(language =>
                    text.Contains(UiText.T(needle, language.Code), StringComparison.OrdinalIgnoreCase)));
        }
    }
}
