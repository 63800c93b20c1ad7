/*
 * Publishes converter output as one unit. The converter writes into StagingDirectory, under
 * .o3tx/<transaction id>/s inside the output directory. Commit maps each top-level staged entry to
 * a final path and reserves every final path with a lock marker. It journals the Prepared,
 * Committing and Committed phases, backs up existing targets, moves staged entries into place,
 * rewrites HTML companion references and returns the mapped output paths. A failure before
 * Committed undoes the moves in reverse order. Dispose rolls back an uncommitted transaction and
 * deletes scratch data unless a rollback or cleanup failure was recorded, in which case everything
 * stays on disk for recovery.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Office3Convert.Core;

/// <summary>
/// Stages converter output and publishes all resulting outputs together. The staging tree has the
/// same shape as the final output tree, so cross-root references can be remapped when committed.
/// </summary>
internal sealed class ConversionOutputTransaction : IDisposable
{
    /// <summary>
    /// True only after Dispose ran to completion with nothing published and nothing left to
    /// restore. RollbackCommit empties both lists, so a clean rollback satisfies the two count
    /// checks.
    /// </summary>
    internal bool SafeToRetryAfterFailure => _disposedSafely && !_committed && !_rollbackFailed && !_cleanupFailed &&
        _committedPaths.Count == 0 && _backups.Count == 0;
    private readonly string _outputDirectory;
    private readonly OutputPathPolicy _outputPolicy;
    private readonly string _backupDirectory;
    private readonly string _transactionDirectory;
    private readonly Guid _transactionId;
    private readonly ConversionTransactionManifest _manifest;
    /// <summary>
    /// Each existing final path and where it was moved aside. RollbackCommit walks this list
    /// backwards to put the originals back.
    /// </summary>
    private readonly List<(string FinalPath, string BackupPath)> _backups = [];
    /// <summary>
    /// Final paths that already hold moved output. Entries are added only after a move succeeds, so
    /// rollback deletes only what this transaction placed.
    /// </summary>
    private readonly List<string> _committedPaths = [];
    /// <summary>
    /// Lock marker files written by this instance. ReleaseReservations deletes them and clears the
    /// list.
    /// </summary>
    private readonly List<string> _reservationMarkers = [];
    /// <summary>
    /// Full input paths, compared case-insensitively. BackupExisting refuses any final path found
    /// in this set.
    /// </summary>
    private readonly HashSet<string> _inputPaths;
    /// <summary>
    /// Maps the expected "&lt;stem&gt;.html" name to the name actually reserved, which may carry a
    /// numeric suffix.
    /// </summary>
    private readonly Dictionary<string, string> _preallocatedNames = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Leaf names reserved by the constructor. ResolveFinalPath returns these unchanged instead of
    /// applying the output policy again.
    /// </summary>
    private readonly HashSet<string> _preallocatedFinalNames = new(StringComparer.OrdinalIgnoreCase);
    private bool _committed;
    private bool _rollbackFailed;
    private bool _cleanupFailed;
    private bool _disposedSafely;

    public ConversionOutputTransaction(string outputDirectory, OutputPathPolicy outputPolicy, IEnumerable<string> inputPaths)
    {
        // Normalised to a full path because IsWithin and PathsEqual compare absolute strings.
        _outputDirectory = Path.GetFullPath(outputDirectory);
        _ = Directory.CreateDirectory(_outputDirectory);
        _transactionId = Guid.NewGuid();
        // Placing staging and backup folders under the output directory keeps every Move within
        // that directory tree.
        _transactionDirectory = Path.Combine(_outputDirectory, ".o3tx", _transactionId.ToString("N"));
        StagingDirectory = Path.Combine(_transactionDirectory, "s");
        _backupDirectory = Path.Combine(_transactionDirectory, "b");
        _outputPolicy = outputPolicy;
        _inputPaths = inputPaths.Select(Path.GetFullPath).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The journal is created before the converter stages anything.
        _manifest = ConversionTransactionRecovery.Initialize(_transactionId, _outputDirectory, _transactionDirectory, StagingDirectory);
    }

    /// <summary>
    /// Collects the request's input files together with the paths returned by the four Inputs
    /// helpers, so that no output may replace any of them.
    /// </summary>
    public ConversionOutputTransaction(ConversionRequest request)
        : this(request.OutputDirectory, request.OutputPolicy, request.InputFiles
            .Concat(ImageWatermark.Inputs(request))
            .Concat(OcrUserWordsPolicy.Inputs(request))
            .Concat(ManualTableReviewStore.Inputs(request))
            .Concat(PdfAttachmentImporter.Inputs(request))
            .ToArray())
    {
        // Pre-allocate the "<stem>.html" entry shown by conversion results. Reserve both
        // "<name>.html" and "<name>_files" so the page and its companion folder stay one group.
        if (request.Operation is ConversionOperation.WordToHtml or ConversionOperation.ExcelToHtml &&
            request.InputFiles.Count == 1)
        {
            // Runs only for a Word or Excel to HTML conversion of exactly one input file.
            PreallocateOfficeHtmlGroup(request.InputFiles[0], request);
        }
    }
    public string StagingDirectory { get; }
    public IReadOnlyDictionary<string, string> PreallocatedNames => _preallocatedNames;

    public IReadOnlyList<string> Commit(IReadOnlyList<string> stagedOutputs, Action? validateBeforeCommit = null)
    {
        if (_committed)
            throw new InvalidOperationException("The output transaction has already been committed.");
        // Each top-level entry in staging is one root, and each root becomes one mapping.
        var roots = Directory.EnumerateFileSystemEntries(StagingDirectory).Select(Path.GetFullPath).ToList();
        if (roots.Count == 0)
            throw new InvalidOperationException("Conversion produced no staged output.");
        List<PathMapping>? mappings = null;
        try
        {
            // A reservation can be released in the small window between resolving a final path
            // and moving bytes into it, or by a stale-owner race. In UniqueName mode, retry with a
            // fresh response-level name rather than failing a non-interactive conversion.
            for (var attempt = 0; attempt < 10000; attempt++)
            {
                // Mappings are rebuilt on every attempt so that, after reservations are released,
                // policy resolution can pick a different free name.
                mappings = BuildMappings(roots, stagedOutputs);
                try
                {
                    // Markers are taken in case-insensitive sorted order of final path, so the
                    // acquisition order does not depend on the converter's output order.
                    foreach (var mapping in mappings.OrderBy(static item => item.FinalPath, StringComparer.OrdinalIgnoreCase))
                        ReserveFinalPath(mapping.FinalPath);
                    break;
                }
                catch (IOException) when (_outputPolicy == OutputPathPolicy.UniqueName && attempt < 9999)
                {
                    // Releases every marker this instance holds, including any taken in the
                    // constructor, before the next attempt.
                    ReleaseReservations();
                    mappings = null;
                }
            }
            if (mappings is null)
                throw new IOException("Could not reserve unique output paths after 10000 attempts.");
            // Validation runs once paths are reserved but before the journal or any file changes.
            // If it throws, the catch finds nothing to roll back and only releases reservations.
            validateBeforeCommit?.Invoke();
            // Backup names are prefixed with the zero-padded index, so index 3 for "report.html"
            // becomes "b/0003-report.html". This keeps backups of same-named finals distinct.
            _manifest.Items = mappings.Select((mapping, index) => new ConversionTransactionManifestItem
            {
                StagedPath = mapping.StagedPath,
                FinalPath = mapping.FinalPath,
                BackupPath = Path.Combine(_backupDirectory, string.Format("{0:D4}-{1}", index, Path.GetFileName(mapping.FinalPath))),
                HadOriginal = File.Exists(mapping.FinalPath) || Directory.Exists(mapping.FinalPath)
            }).ToList();
            _manifest.ReservationMarkers = [.. _reservationMarkers];
            // The Prepared journal is saved before any backup or move, and Committing is saved
            // before the first move. Recovery can therefore tell how far publishing got.
            _manifest.Phase = ConversionTransactionPhase.Prepared;
            // Test hook: when a probe is set it receives the name of each commit stage; otherwise
            // the call does nothing.
            ConversionStoragePolicy.CommitProbe.Value?.Invoke("BeforePreparedManifest");
            ConversionTransactionRecovery.Save(_manifest);
            _ = Directory.CreateDirectory(_backupDirectory);
            _manifest.Phase = ConversionTransactionPhase.Committing;
            ConversionTransactionRecovery.Save(_manifest);
            for (var index = 0; index < mappings.Count; index++)
            {
                var mapping = mappings[index];
                // Back up first, then move, then record. Reversing the first two steps would make
                // the move collide with the existing target.
                BackupExisting(mapping.FinalPath, _manifest.Items[index].BackupPath);
                ConversionStoragePolicy.CommitProbe.Value?.Invoke("AfterBackup:" + index);
                Move(mapping.StagedPath, mapping.FinalPath);
                _committedPaths.Add(mapping.FinalPath);
                ConversionStoragePolicy.CommitProbe.Value?.Invoke("AfterMove:" + index);
            }
            // Runs only after every root is in place, because it reads and writes the published
            // HTML files.
            RewriteHtmlCompanionReferences(mappings);
            // Maps outputs nested inside a root as well. For example, staged
            // "s/report_files/a.png" with the mapping report_files→report_001_files becomes
            // "<out>/report_001_files/a.png".
            var committedOutputs = stagedOutputs.Select(path => MapOutputPath(path, mappings)).ToArray();
            if (committedOutputs.Any(path => IsWithin(StagingDirectory, path)))
                throw new InvalidOperationException("A committed output still points into the staging directory.");
            _manifest.Phase = ConversionTransactionPhase.Committed;
            ConversionStoragePolicy.CommitProbe.Value?.Invoke("BeforeCommittedManifest");
            ConversionTransactionRecovery.Save(_manifest);
            // Set only after the Committed journal is saved. From this point the catch block no
            // longer restores originals.
            _committed = true;
            // Cleanup after the journal reports Committed cannot roll user data back.
            DeletePath(_backupDirectory);
            ConversionStoragePolicy.CommitProbe.Value?.Invoke("AfterDeletedBackups");
            DeletePath(StagingDirectory);
            DeletePath(_transactionDirectory);
            ReleaseReservations();
            return committedOutputs;
        }
        catch (Exception primary)
        {
            // Reached when deleting scratch folders fails after the publish. The committed output
            // is left as it is.
            if (_committed)
            {
                // The visible publish is complete. Do not restore pre-existing paths or delete the
                // committed output. Keep the transaction journal for explicit recovery.
                _cleanupFailed = true;
                ReleaseReservations();
                throw new IOException(primary.Message + " Output was published; cleanup failed and its journal was retained for recovery.", primary);
            }
            // If rollback throws, the flag makes Dispose leave the transaction directory and
            // journal untouched.
            try { RollbackCommit(); }
            catch (Exception rollbackFailure)
            {
                _rollbackFailed = true;
                throw new IOException(primary.Message + " Output rollback could not complete; transaction retained for recovery.",
                    new AggregateException(primary, rollbackFailure));
            }
            ReleaseReservations();
            // Rethrows the original exception with its stack intact once rollback has succeeded.
            throw;
        }
    }

    /// <summary>
    /// Files are not deleted while a failure flag is set, and _disposedSafely then stays false.
    /// After a successful Commit the deletes find nothing and do nothing.
    /// </summary>
    public void Dispose()
    {
        if (_rollbackFailed || _cleanupFailed)
            return;
        if (!_committed)
            RollbackCommit();
        DeletePath(StagingDirectory);
        DeletePath(_backupDirectory);
        DeletePath(_transactionDirectory);
        ReleaseReservations();
        _disposedSafely = true;
    }

    private sealed record PathMapping(string StagedPath, string FinalPath);

    /// <summary>
    /// The first staged output that lies in an existing root is mapped first, and its final stem
    /// decides the companion names. For example, "report.html" resolved to "report_001.html" gives
    /// primaryFrom "report" and primaryTo "report_001", so the root "report_files" maps to
    /// "report_001_files".
    /// </summary>
    private List<PathMapping> BuildMappings(IReadOnlyList<string> stagedRoots, IReadOnlyList<string> stagedOutputs)
    {
        var primaryStaging = stagedOutputs
            .Select(FindStagedRoot)
            .FirstOrDefault(path => path is not null);
        var mappings = new List<PathMapping>(stagedRoots.Count);
        string? primaryFrom = null;
        string? primaryTo = null;
        if (primaryStaging is not null)
        {
            var primaryFinal = ResolveFinalPath(primaryStaging);
            mappings.Add(new PathMapping(primaryStaging, primaryFinal));
            primaryFrom = Path.GetFileNameWithoutExtension(primaryStaging);
            primaryTo = Path.GetFileNameWithoutExtension(primaryFinal);
        }
        foreach (var stagedRoot in stagedRoots)
        {
            // Skips the primary root, which is already mapped.
            if (mappings.Any(mapping => PathsEqual(mapping.StagedPath, stagedRoot)))
                continue;
            string finalPath;
            var stagedName = Path.GetFileName(stagedRoot);
            // Only true companions belong to the semantic-conflict group. Unrelated roots in a
            // mixed-input batch keep ordinary independent output-policy resolution.
            if (primaryFrom is not null && primaryTo is not null && string.Equals(stagedName, primaryFrom + "_files", StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the staged suffix as written, including its casing.
                var companionName = primaryTo + stagedName.Substring(primaryFrom.Length);
                OutputNameValidator.ValidateLeaf(companionName, "generated companion name");
                finalPath = Path.Combine(_outputDirectory, companionName);
                // Companion names bypass policy resolution. Under SkipExisting or UniqueName an
                // existing companion is an error; under other policies it is later moved to
                // backup.
                EnsurePolicyAllows(finalPath);
            }
            else finalPath = ResolveFinalPath(stagedRoot);
            mappings.Add(new PathMapping(stagedRoot, finalPath));
        }
        // Rejects two roots that resolve to the same full path, compared case-insensitively.
        var duplicate = mappings.GroupBy(mapping => Path.GetFullPath(mapping.FinalPath), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null) throw new IOException("Multiple outputs resolve to '" + duplicate.Key + "'.");
        return mappings;
    }

    private string ResolveFinalPath(string stagedPath)
    {
        var leaf = Path.GetFileName(stagedPath);
        OutputNameValidator.ValidateLeaf(leaf, "generated output name");
        // Names reserved by the constructor are already held, so they are used as they are.
        if (_preallocatedFinalNames.Contains(leaf))
            return Path.Combine(_outputDirectory, leaf);
        // An empty file or directory is still authoritative output. Do not infer leaf kind from
        // child entries; a generator may intentionally create an empty file.
        return Directory.Exists(stagedPath)
            ? PathHelpers.ResolveOutputDirectoryPath(_outputDirectory, leaf, _outputPolicy)
            : PathHelpers.ResolveOutputFilePath(_outputDirectory, leaf, _outputPolicy);
    }

    private void EnsurePolicyAllows(string finalPath)
    {
        // Applies to both files and directories.
        var exists = File.Exists(finalPath) || Directory.Exists(finalPath);
        if (_outputPolicy == OutputPathPolicy.SkipExisting && exists) throw new OutputAlreadyExistsException(finalPath);
        if (_outputPolicy == OutputPathPolicy.UniqueName && exists) throw new IOException("A companion output already exists: " + finalPath);
    }

    private string? FindStagedRoot(string outputPath)
    {
        var fullOutput = Path.GetFullPath(outputPath);
        // Any converter output outside staging aborts the commit.
        if (!IsWithin(StagingDirectory, fullOutput))
            throw new InvalidOperationException("Converter returned an output outside the staging directory: " + outputPath);
        // Takes the first segment of the relative path. For example, "s/report_files/img/a.png"
        // yields the root "s/report_files".
        var firstComponent = PlatformCompatibility.GetRelativePath(StagingDirectory, fullOutput).Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0];
        var candidate = Path.Combine(StagingDirectory, firstComponent);
        // Returns null when that top-level entry does not exist.
        return File.Exists(candidate) || Directory.Exists(candidate) ? Path.GetFullPath(candidate) : null;
    }

    private static string MapOutputPath(string stagedOutput, IReadOnlyList<PathMapping> mappings)
    {
        var fullOutput = Path.GetFullPath(stagedOutput);
        foreach (var mapping in mappings)
        {
            // An exact match returns the final path. A nested path keeps its relative tail under
            // the final root.
            if (PathsEqual(fullOutput, mapping.StagedPath)) return mapping.FinalPath;
            if (IsWithin(mapping.StagedPath, fullOutput))
                return Path.Combine(mapping.FinalPath, PlatformCompatibility.GetRelativePath(mapping.StagedPath, fullOutput));
        }
        throw new InvalidOperationException("Unable to map staged output '" + stagedOutput + "'.");
    }

    private void BackupExisting(string finalPath, string backupPath)
    {
        // The input check comes before the existence check, so an input path is refused whatever
        // the policy.
        if (_inputPaths.Contains(Path.GetFullPath(finalPath)))
            throw new IOException("Output path would overwrite an input file: " + finalPath);
        if (!File.Exists(finalPath) && !Directory.Exists(finalPath)) return;
        // The final path was free when it was resolved; if it exists now, SkipExisting and UniqueName fail
        // rather than replace it.
        if (_outputPolicy is OutputPathPolicy.SkipExisting or OutputPathPolicy.UniqueName)
            throw new OutputAlreadyExistsException(finalPath);
        // Under the remaining policies the existing entry is moved aside and restored if a later
        // step fails.
        Move(finalPath, backupPath);
        _backups.Add((finalPath, backupPath));
    }

    private static void RewriteHtmlCompanionReferences(IReadOnlyList<PathMapping> mappings)
    {
        // The HTML body always uses the staged companion names, while companion folders may receive
        // a different final leaf name. Update the committed HTML documents so cross-file
        // navigation, styles and images point at the renamed companions.
        foreach (var html in mappings.Where(mapping => File.Exists(mapping.FinalPath) && string.Equals(Path.GetExtension(mapping.FinalPath), ".html", StringComparison.OrdinalIgnoreCase)))
        {
            // Each committed .html file is rewritten, replacing every other mapping's staged leaf
            // name with its final leaf name as plain case-insensitive text. For example,
            // "report_files" becomes "report_001_files".
            var content = File.ReadAllText(html.FinalPath); var updated = content;
            foreach (var mapping in mappings.Where(mapping => !PathsEqual(mapping.StagedPath, html.StagedPath)))
            {
                var from = Path.GetFileName(mapping.StagedPath);
                var to = Path.GetFileName(mapping.FinalPath);
                if (!string.Equals(from, to, StringComparison.Ordinal))
                    updated = updated.Replace(from, to, StringComparison.OrdinalIgnoreCase);
            }
            // The file is rewritten atomically, and only when a replacement actually changed its
            // text.
            if (!string.Equals(content, updated, StringComparison.Ordinal))
                AtomicFile.WriteAllText(html.FinalPath, updated);
        }
    }

    private void ReserveFinalPath(string finalPath)
    {
        // The marker sits next to the final path, e.g. "report.html.office3convert.lock".
        var marker = finalPath + ".office3convert.lock";
        // A marker this transaction already holds needs no second reservation.
        if (_reservationMarkers.Contains(marker, StringComparer.OrdinalIgnoreCase)) return;
        // The marker is recorded only after it has been written, so a failed write leaves nothing
        // for ReleaseReservations to delete.
        try { ConversionTransactionRecovery.WriteReservation(marker, _transactionId, finalPath); _reservationMarkers.Add(marker); }
        catch (IOException ex)
        {
            // Rewrapped as an IOException, which is the type the UniqueName retry filters catch.
            throw new IOException("Output path is already reserved by another conversion: " + finalPath, ex);
        }
    }

    private void PreallocateOfficeHtmlGroup(string inputPath, ConversionRequest request)
    {
        // Builds the name the naming policy would give the HTML page for this input.
        var sourceName = PathHelpers.SafeFileStem(inputPath) + ".html";
        var expectedHtml = OutputNamingPolicy.Format(request, sourceName, false, 1);
        var expectedStem = Path.GetFileNameWithoutExtension(expectedHtml);
        for (var attempt = 0; attempt < 10000; attempt++)
        {
            // Candidates are the expected stem, then "<stem>_001", "<stem>_002" and so on up to
            // "<stem>_9999".
            var candidateStem = attempt == 0 ? expectedStem : string.Format("{0}_{1:000}", expectedStem, attempt);
            var html = candidateStem + ".html";
            var assets = candidateStem + "_files";
            var htmlPath = Path.Combine(_outputDirectory, html);
            var assetsPath = Path.Combine(_outputDirectory, assets);
            // True when either the page, its folder or either lock marker already exists. Under
            // UniqueName such a candidate is skipped.
            var allExisting = File.Exists(htmlPath) || Directory.Exists(htmlPath) || File.Exists(assetsPath) || Directory.Exists(assetsPath) ||
                File.Exists(htmlPath + ".office3convert.lock") || File.Exists(assetsPath + ".office3convert.lock");
            if (_outputPolicy == OutputPathPolicy.SkipExisting && allExisting)
                throw new OutputAlreadyExistsException(htmlPath);
            if (_outputPolicy == OutputPathPolicy.UniqueName && allExisting)
                continue;
            try
            {
                // The page and its folder are reserved together, so they always share one stem.
                ReserveFinalPath(htmlPath); ReserveFinalPath(assetsPath);
                _preallocatedNames[expectedStem + ".html"] = html;
                _ = _preallocatedFinalNames.Add(html); _ = _preallocatedFinalNames.Add(assets);
            }
            catch (IOException) when (_outputPolicy == OutputPathPolicy.UniqueName)
            {
                // All markers are dropped before the next candidate, including a page marker taken
                // just before the folder reservation failed.
                ReleaseReservations();
                continue;
            }
            return;
        }
        throw new IOException("Could not reserve an Office HTML output group for " + expectedStem + ".");
    }

    private void ReleaseReservations()
    {
        // Deletion errors are ignored, and the list is cleared regardless.
        foreach (var markerPath in _reservationMarkers)
            try { if (File.Exists(markerPath)) File.Delete(markerPath); } catch { /* ignored */ }
        _reservationMarkers.Clear();
    }

    private void RollbackCommit()
    {
        // Committed outputs are deleted before backups are restored; restoring first would let the
        // deletes remove the originals. Both passes run newest to oldest.
        for (var index = _committedPaths.Count - 1; index >= 0; index--)
        { DeletePath(_committedPaths[index]); _committedPaths.RemoveAt(index); }
        for (var index = _backups.Count - 1; index >= 0; index--)
        {
            var (finalPath, backupPath) = _backups[index];
            // A backup that is already missing is dropped without being restored.
            if (File.Exists(backupPath) || Directory.Exists(backupPath))
            { ConversionStoragePolicy.CommitProbe.Value?.Invoke("BeforeRestoreBackup:" + index); Move(backupPath, finalPath); }
            _backups.RemoveAt(index);
        }
        _committedPaths.Clear();
        _backups.Clear();
    }

    private static void Move(string source, string destination)
    {
        // Creates the destination's parent directory first.
        _ = Directory.CreateDirectory(Path.GetDirectoryName(destination) ?? throw new InvalidOperationException($"Cannot determine destination directory for '{destination}'."));
        if (Directory.Exists(source)) Directory.Move(source, destination);
        else File.Move(source, destination);
    }

    private static void DeletePath(string path)
    {
        // Does nothing when the path does not exist. Directories are deleted recursively.
        if (File.Exists(path)) File.Delete(path);
        else if (Directory.Exists(path)) Directory.Delete(path, recursive: true);
    }
    /// <summary>
    /// Both sides are normalised and compared case-insensitively.
    /// </summary>
    private static bool PathsEqual(string left, string right) => string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    private static bool IsWithin(string parent, string candidate)
    {
        var fullParent = PlatformCompatibility.TrimEndingDirectorySeparator(Path.GetFullPath(parent));
        var fullCandidate = Path.GetFullPath(candidate);
        // The appended separator stops "/out/s2" from counting as inside "/out/s". A path is never
        // within itself.
        return fullCandidate.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
