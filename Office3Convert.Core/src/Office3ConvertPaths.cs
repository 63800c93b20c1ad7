namespace Office3Convert.Core;

/// <summary>
/// Where the program keeps its data. A portable data folder (--data-dir) replaces the data folder;
/// account data (registration, OCR review) always stays in the user's own profile.
/// </summary>
public static class Office3ConvertPaths
{
    /// <summary>
    /// The portable folder that PortableDataDirectory.ConfigureStartup checked and stored in
    /// OFFICE3_PORTABLE_DATA_DIRECTORY, else the user's local application data.
    /// </summary>
    public static string AppDataDirectory => Override("OFFICE3_PORTABLE_DATA_DIRECTORY") ??
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Office3Convert");

    public static string AccountDataDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "Office3Convert");

    public static string LogsDirectory => Path.Combine(AppDataDirectory, "logs");

    public static string HistoryPath => Path.Combine(AppDataDirectory, "history.jsonl");

    /// <summary>OFFICE3_SCHEDULES_PATH overrides the schedule store for this process.</summary>
    public static string SchedulesPath => Override("OFFICE3_SCHEDULES_PATH") ?? Path.Combine(AppDataDirectory, "schedules.json");

    public static string RegistrationPath => Path.Combine(AccountDataDirectory, "registration.json");

    internal static string? Override(string variable) =>
        Environment.GetEnvironmentVariable(variable) is { } value && !string.IsNullOrWhiteSpace(value) ? Path.GetFullPath(value) : null;
}

/// <summary>Moves a damaged store file aside so the program can start with defaults and the file stays for inspection.</summary>
public static class CorruptFileQuarantine
{
    /// <summary>Renames the file to "&lt;name&gt;.corrupt-&lt;UTC time&gt;"; returns the new path, or null when it could not be moved.</summary>
    public static string? TryMove(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var target = path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture);
            File.Move(path, target);
            return target;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }
}
