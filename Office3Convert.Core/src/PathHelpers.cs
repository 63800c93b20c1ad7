using System.Text.RegularExpressions;

namespace Office3Convert.Core;

/// <summary>
/// Output names and paths. Resolve predicts where an output goes under an output policy; Reserve
/// also claims it (an empty file or a new folder), so two writers never get the same path. While an
/// <see cref="OutputPathRedirection"/> is active, paths under the output directory are staged.
/// </summary>
public static class PathHelpers
{
    /// <summary>Numbered names run from "_001" to "_9999", e.g. "report.pdf" then "report_001.pdf".</summary>
    private const int MaximumNumber = 9999;
    private static readonly char[] InvalidNameCharacters =
        [.. Path.GetInvalidFileNameChars().Concat(['<', '>', ':', '"', '/', '\\', '|', '?', '*'])];

    /// <summary>
    /// The input's name without extension, safe as the start of an output name: characters Windows
    /// refuses become "_", trailing dots and spaces go, a device name gets a leading "_" and an
    /// empty stem becomes "output".
    /// </summary>
    public static string SafeFileStem(string path)
    {
        var stem = Path.GetFileNameWithoutExtension(path ?? string.Empty) ?? string.Empty;
        var chars = stem.Select(c => c < 32 || InvalidNameCharacters.Contains(c) ? '_' : c).ToArray();
        stem = new string(chars).Trim().TrimEnd('.', ' ');
        if (stem.Length == 0) return "output";
        if (Regex.IsMatch(stem.Split('.')[0], "^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            stem = "_" + stem;
        return stem;
    }

    /// <summary>
    /// Where a file named <paramref name="fileName"/> goes. With <paramref name="prepare"/> false the
    /// path is only predicted (a plan): nothing is created and Reject does not fail.
    /// <paramref name="occupied"/> holds paths already given out in the same plan.
    /// </summary>
    public static string ResolveOutputFilePath(string directory, string fileName, OutputPathPolicy policy,
        bool prepare = true, ISet<string>? occupied = null) =>
        Resolve(directory, fileName, policy, false, prepare, occupied);

    public static string ResolveOutputDirectoryPath(string directory, string folderName, OutputPathPolicy policy,
        bool prepare = true, ISet<string>? occupied = null) =>
        Resolve(directory, folderName, policy, true, prepare, occupied);

    /// <summary>
    /// Claims the file path by creating it empty (writers open it with Create or Update). An
    /// existing output fails with <see cref="OutputAlreadyExistsException"/> under SkipExisting, so
    /// the item counts as skipped, and with an IOException under Reject.
    /// </summary>
    public static string ReserveOutputFilePath(string directory, string fileName, OutputPathPolicy policy) =>
        Reserve(directory, fileName, policy, false);

    /// <summary>Claims the folder path by creating the folder.</summary>
    public static string ReserveOutputDirectoryPath(string directory, string folderName, OutputPathPolicy policy) =>
        Reserve(directory, folderName, policy, true);

    /// <summary>Claims a file name that does not exist yet, numbering it when needed.</summary>
    public static string ReserveUniqueFilePath(string directory, string fileName) =>
        Reserve(directory, fileName, OutputPathPolicy.UniqueName, false);

    private static string Reserve(string directory, string name, OutputPathPolicy policy, bool folder)
    {
        for (var attempt = 0; attempt <= MaximumNumber; attempt++)
        {
            var path = Resolve(directory, name, policy, folder, true, null);
            var exists = File.Exists(path) || Directory.Exists(path);
            if (exists && policy == OutputPathPolicy.SkipExisting) throw new OutputAlreadyExistsException(path);
            if (exists && policy == OutputPathPolicy.Overwrite)
            {
                // A file standing where a folder is wanted, or the reverse, cannot be reused.
                if (folder != Directory.Exists(path)) throw new IOException("Output path exists as another kind of entry: " + path);
                return path;
            }
            try
            {
                if (folder)
                {
                    if (Directory.Exists(path) || File.Exists(path)) continue;
                    Directory.CreateDirectory(path);
                }
                else using (new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { }
                return path;
            }
            // Another writer took the name between resolving and creating it; UniqueName tries
            // the next free name, the other policies report the clash.
            catch (IOException) when (policy == OutputPathPolicy.UniqueName) { }
        }
        throw new IOException("Could not reserve a unique output path for " + name + ".");
    }

    private static string Resolve(string directory, string name, OutputPathPolicy policy, bool folder, bool prepare,
        ISet<string>? occupied)
    {
        if (!Enum.IsDefined(typeof(OutputPathPolicy), policy)) throw new ArgumentOutOfRangeException(nameof(policy));
        OutputNameValidator.ValidateLeaf(name, folder ? "output folder name" : "output file name");
        name = OutputNamingContext.Map(directory, name, folder);
        var staged = OutputPathRedirection.MapDirectory(directory);
        // Inside a staging scope a preallocated name replaces the generated one.
        if (!string.Equals(staged, directory, StringComparison.Ordinal)) name = OutputPathRedirection.MapName(name);
        var target = Path.GetFullPath(staged);
        if (prepare) Directory.CreateDirectory(target);
        var path = Path.Combine(target, name);
        if (policy == OutputPathPolicy.UniqueName)
        {
            var stem = folder ? name : Path.GetFileNameWithoutExtension(name);
            var extension = folder ? string.Empty : Path.GetExtension(name);
            var number = 0;
            while (Taken(path, occupied))
            {
                if (++number > MaximumNumber) throw new IOException("No free output name is left for " + name + ".");
                path = Path.Combine(target, string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}_{1:000}{2}", stem, number, extension));
            }
        }
        else if (policy == OutputPathPolicy.Reject && prepare && (File.Exists(path) || Directory.Exists(path)))
            throw new IOException("Output already exists: " + path);
        occupied?.Add(path);
        return path;
    }

    /// <summary>A name is taken by an entry, by another transaction's reservation marker, or by the plan.</summary>
    private static bool Taken(string path, ISet<string>? occupied) =>
        File.Exists(path) || Directory.Exists(path) || File.Exists(path + ".office3convert.lock") ||
        occupied?.Contains(path) == true;
}
