/*
 * Checks Core's output-path and settings-file rules inside a temporary folder that each test
 * creates and removes. Unique names are numbered past existing files, lock-file reservations and
 * names already handed out by a plan. Existing outputs are skipped, rejected or overwritten by
 * policy, and inside a transaction scope reservations are redirected to a staging folder. A failed
 * atomic write leaves the old file in place. Settings loading falls back to defaults for damaged
 * files and for files from a newer schema.
 */
using System.Text;
using Office3Convert.Core;

namespace Office3Convert.Tests;

public sealed class FoundationTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("o3c-found-").FullName;

    public void Dispose() => Directory.Delete(_root, recursive: true);

    [Fact]
    public void UniqueNameNumbersPastExistingOutputsReservationsAndThePlan()
    {
        File.WriteAllText(Path.Combine(_root, "report.pdf"), "old");
        // Another transaction holds report_001.pdf.
        File.WriteAllText(Path.Combine(_root, "report_001.pdf.office3convert.lock"), "");
        // report.pdf exists and report_001.pdf is held by a lock file, so the first free name is
        // report_002.pdf.
        Assert.Equal("report_002.pdf", Path.GetFileName(PathHelpers.ReserveOutputFilePath(_root, "report.pdf", OutputPathPolicy.UniqueName)));
        // The reservation above claimed report_002.pdf, so the next one moves on to
        // report_003.pdf.
        Assert.Equal("report_003.pdf", Path.GetFileName(PathHelpers.ReserveUniqueFilePath(_root, "report.pdf")));
        // A plan creates nothing; a name it already gave out counts as taken.
        var occupied = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new[] { "x.pdf", "x.pdf" }
            .Select(name => Path.GetFileName(PathHelpers.ResolveOutputFilePath(_root, name, OutputPathPolicy.UniqueName, false, occupied)));
        // The first plan entry adds x.pdf to the occupied set, so the second becomes x_001.pdf
        // even though neither file exists.
        Assert.Equal(["x.pdf", "x_001.pdf"], planned);
        Assert.False(File.Exists(Path.Combine(_root, "x.pdf")));
    }

    [Fact]
    public void ExistingOutputIsSkippedRejectedOrOverwrittenByPolicy()
    {
        var existing = Path.Combine(_root, "a.txt");
        File.WriteAllText(existing, "old");
        // Skipping is its own exception, which the batch counts as Skipped; Reject fails the item.
        Assert.Throws<OutputAlreadyExistsException>(() => PathHelpers.ReserveOutputFilePath(_root, "a.txt", OutputPathPolicy.SkipExisting));
        // Reject reports an existing file as a plain IOException.
        Assert.Throws<IOException>(() => PathHelpers.ReserveOutputFilePath(_root, "a.txt", OutputPathPolicy.Reject));
        Assert.Equal(existing, PathHelpers.ReserveOutputFilePath(_root, "a.txt", OutputPathPolicy.Overwrite));
        // Resolving with reserve set to false returns the existing path even under Reject.
        Assert.Equal(existing, PathHelpers.ResolveOutputFilePath(_root, "a.txt", OutputPathPolicy.Reject, false));
        // Neither the overwrite reservation nor the resolve touched the file's content.
        Assert.Equal("old", File.ReadAllText(existing));
    }

    [Fact]
    public void InsideATransactionScopeOutputsAreStaged()
    {
        var staging = Path.Combine(_root, ".o3tx", "s");
        File.WriteAllText(Path.Combine(_root, "a.txt"), "old");
        using (OutputPathRedirection.Begin(_root, staging))
            Assert.Equal(Path.Combine(staging, "a.txt"), PathHelpers.ReserveOutputFilePath(_root, "a.txt", OutputPathPolicy.SkipExisting));
        // Once the scope is disposed, paths resolve into the root again.
        Assert.Equal(Path.Combine(_root, "a.txt"), PathHelpers.ResolveOutputFilePath(_root, "a.txt", OutputPathPolicy.Overwrite));
    }

    [Fact]
    public void AtomicWriteThatFailsLeavesTheOldFile()
    {
        var path = Path.Combine(_root, "settings.json");
        AtomicFile.WriteAllText(path, "old");
        // The exception fallback makes encoding any non-ASCII character throw instead of writing a
        // replacement.
        var ascii = Encoding.GetEncoding("us-ascii", EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        Assert.Throws<EncoderFallbackException>(() => AtomicFile.WriteAllText(path, "新", ascii));
        Assert.Equal("old", File.ReadAllText(path));
        // The failed write leaves no temporary file behind; the folder holds only the original.
        Assert.Equal([path], Directory.GetFiles(_root));
    }

    [Fact]
    public void SettingsLoadFallsBackForDamagedAndNewerFiles()
    {
        var path = Path.Combine(_root, "settings.json");
        Office3ConvertSettingsStore.Save(new Office3ConvertSettings { JpegQuality = 50 }, path);
        // A saved file loads back with its value and no warning.
        Assert.Equal((50, (string?)null), Read(path));

        File.WriteAllText(path, "{ not json");
        var damaged = Office3ConvertSettingsStore.LoadWithStatus(path);
        Assert.Equal(new Office3ConvertSettings(), damaged.Settings);
        Assert.NotNull(damaged.Warning);
        // The damaged file is moved aside under a settings.json.corrupt-* name, so nothing remains
        // at the original path.
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(_root, "settings.json.corrupt-*"));

        // A newer program's file is neither used nor replaced.
        const string newer = """{"SchemaVersion": 2, "JpegQuality": 40}""";
        File.WriteAllText(path, newer);
        // The newer file's JpegQuality of 40 is ignored in favour of the default.
        Assert.Equal(new Office3ConvertSettings().JpegQuality, Read(path).Quality);
        Assert.NotNull(Read(path).Warning);
        // Saving over a newer-schema file throws, and the file's text stays byte for byte the
        // same.
        Assert.Throws<UnsupportedSettingsVersionException>(() => Office3ConvertSettingsStore.Save(new Office3ConvertSettings(), path));
        Assert.Equal(newer, File.ReadAllText(path));
    }

    private static (int Quality, string? Warning) Read(string path)
    {
        var loaded = Office3ConvertSettingsStore.LoadWithStatus(path);
        return (loaded.Settings.JpegQuality, loaded.Warning);
    }
}
