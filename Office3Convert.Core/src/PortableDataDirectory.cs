/*
 * Selects and checks a portable data directory for the process, either from a leading --data-dir
 * argument or from the OFFICE3_PORTABLE_DATA_DIRECTORY environment variable. ConfigureStartup runs
 * at launch: it normalizes the directory, makes sure per-account registration and OCR review data
 * lie outside it, requires settings and schedule path overrides to lie inside it, probes that it
 * is writable, and then stores it in the process environment. IsEnabled, CurrentDirectory and
 * GetPaths read that same variable afterwards, and CreateDesktopLaunch prepares a child process
 * carrying the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Office3Convert.Core;

public sealed record ApplicationDataPaths(
    string Mode,
    string DataDirectory,
    string Settings,
    string Logs,
    string Presets,
    string History,
    string Queue,
    string Checkpoints,
    string Schedules,
    string CliDefaults,
    string Registration,
    string OcrReview);

public static class PortableDataDirectory
{
    public const string Variable = "OFFICE3_PORTABLE_DATA_DIRECTORY";
    public const string Option = "--data-dir";

    public static bool IsEnabled
        => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(Variable));

    public static string? CurrentDirectory
    {
        get
        {
            var value = Environment.GetEnvironmentVariable(Variable);
            return value is null || string.IsNullOrWhiteSpace(value) ? null : Normalize(value);
        }
    }

    public static string[] ConfigureStartup(IReadOnlyList<string> args)
    {
        string? directory;
        var offset = 0;
        // The option is recognised only as the first argument, case-insensitively; in any later
        // position it is left in the returned arguments.
        if (args.Count > 0 && args[0].Equals(Option, StringComparison.OrdinalIgnoreCase))
        {
            // A missing value, a blank value, or a value starting with "--" (another option) is
            // rejected rather than taken as a directory.
            if (args.Count < 2 || string.IsNullOrWhiteSpace(args[1])
                || args[1].StartsWith("--", StringComparison.Ordinal))
                throw new ArgumentException(UiText.T("启动参数 --data-dir 需要目录，且必须放在其他命令参数之前。"));
            directory = Normalize(args[1]);
            offset = 2;
            if (args.Count > 2 && args[2].Equals(Option, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException(UiText.T("不能重复指定 --data-dir。"));
        }
        else directory = CurrentDirectory;
        if (directory is not null)
        {
            DemandAccountDataOutside(directory);
            foreach (var name in new[] { "OFFICE3_SETTINGS_PATH", "OFFICE3_SCHEDULES_PATH" })
            {
                var overridden = Environment.GetEnvironmentVariable(name);
                // An override path is allowed only strictly inside the chosen directory, so
                // settings or schedules cannot escape portable mode.
                if (overridden is not null && !Inside(directory, Path.GetFullPath(overridden)))
                    throw new InvalidOperationException(UiText.F(
                        $"{name} 指向所选数据目录之外，请清除该进程覆盖或改为目录内路径后重新启动。"));
            }
            VerifyWritable(directory);
            // Only the current process's environment is set, which is what later IsEnabled and
            // CurrentDirectory reads see.
            Environment.SetEnvironmentVariable(Variable, directory,
                EnvironmentVariableTarget.Process);
        }
        // Example: ["--data-dir", "D:\\x", "convert"] returns ["convert"]; with no option the
        // arguments come back unchanged.
        return args.Skip(offset).ToArray();
    }
    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl))
            throw new ArgumentException(UiText.T("请选择本地数据目录。"));
        string full;
        try { full = Path.GetFullPath(path); }
        catch (NotSupportedException error)
        { throw new ArgumentException(UiText.T("便携数据目录格式无效。"), nameof(path), error); }
        // UNC paths and any colon after the root (an alternate stream or device form like
        // "C:\\a:b") are refused.
        if (full.StartsWith("\\\\", StringComparison.Ordinal)
            || full.Substring(Path.GetPathRoot(full)?.Length ?? 0).Contains(':'))
            throw new ArgumentException(UiText.T("便携数据目录必须是本地文件目录，不能是网络或设备路径。"));
        DeliveryManifestStore.RejectReparse(full);
        // A trailing backslash is dropped except at a drive root: "C:\\data\\" becomes "C:\\data",
        // while "C:\\" trims to "C:" and, being root-length, gets its backslash back.
        return full.TrimEnd('\\') + (full.Length == Path.GetPathRoot(full)!.Length ? "\\" : "");
    }

    public static void VerifyWritable(string path)
    {
        var full = Normalize(path);
        Directory.CreateDirectory(full);
        DeliveryManifestStore.RejectReparse(full);
        // The GUID name and CreateNew ensure the probe never opens an existing file; write-through
        // plus Flush(true) makes the write reach the disk, so a read-only or full volume fails
        // here.
        var probe = Path.Combine(full, ".office3-write-probe-" + Guid.NewGuid().ToString("N") + ".tmp");
        var created = false;
        try
        {
            using var stream = new FileStream(probe, FileMode.CreateNew, FileAccess.Write,
                FileShare.None, 4096, FileOptions.WriteThrough);
            created = true;
            stream.WriteByte(0);
            stream.Flush(true);
        }
        finally
        {
            // The probe is deleted only if this call created it; any open or write error still
            // propagates to the caller.
            if (created) File.Delete(probe);
        }
    }

    /// <summary>
    /// Mode depends only on the environment variable; every path is read from the respective store
    /// or paths class.
    /// </summary>
    public static ApplicationDataPaths GetPaths() => new(
        IsEnabled ? "Portable" : "Default",
        Office3ConvertPaths.AppDataDirectory,
        Office3ConvertSettingsStore.DefaultPath,
        Office3ConvertPaths.LogsDirectory,
        ConversionPresetStore.DefaultPath,
        ConversionHistoryStore.DefaultPath,
        QueueSnapshotStore.DefaultPath,
        BatchCheckpointStore.DefaultDirectory,
        Office3ConvertPaths.SchedulesPath,
        CliDefaultConfig.UserConfigPath,
        Office3ConvertPaths.RegistrationPath,
        OcrReviewStore.DefaultPath);

    public static System.Diagnostics.ProcessStartInfo CreateDesktopLaunch(string executable, string directory)
    {
        executable = Path.GetFullPath(executable);
        if (!File.Exists(executable))
            throw new FileNotFoundException(UiText.T("未找到桌面启动程序，请使用产品目录中的Office3Convert.Wpf.exe。"), executable);
        directory = Normalize(directory);
        DemandAccountDataOutside(directory);
        // The directory is passed both as the leading --data-dir argument and as the environment
        // variable; UseShellExecute must be false for EnvironmentVariables to take effect.
        var startInfo = new System.Diagnostics.ProcessStartInfo(
            executable, PlatformCompatibility.JoinArguments([Option, directory]))
        {
            UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)!,
            EnvironmentVariables = { [Variable] = directory }
        };
        // Inherited settings and schedule overrides are removed, since they would otherwise make
        // the child's ConfigureStartup reject them if they pointed outside the directory.
        startInfo.EnvironmentVariables.Remove("OFFICE3_SETTINGS_PATH");
        startInfo.EnvironmentVariables.Remove("OFFICE3_SCHEDULES_PATH");
        return startInfo;
    }
    private static void DemandAccountDataOutside(string directory)
    {
        // Registration and OCR review data belong to the current account, so a directory that
        // would contain either one is refused.
        if (new[] { Office3ConvertPaths.RegistrationPath,
                OcrReviewStore.DefaultPath }
            .Any(path => Inside(directory, Path.GetFullPath(path))))
            throw new InvalidOperationException(
                UiText.T("所选目录包含当前账户的注册资料或OCR复核存储，请选择独立的数据目录。"));
    }

    /// <summary>
    /// The separator appended to root stops "C:\\data2\\f" counting as inside "C:\\data"; a path
    /// equal to the root itself is not inside.
    /// </summary>
    private static bool Inside(string root, string path)
        => path.StartsWith(root.TrimEnd('\\') + "\\", StringComparison.OrdinalIgnoreCase);
}
