using System.Text;

namespace Office3Convert.Core;

/// <summary>
/// Writes a whole file so that readers see either the old contents or the new, never a part: the
/// text goes to a temporary file beside the target, is flushed to disk, then replaces the target.
/// On any failure the temporary file is removed and the old file is left as it was.
/// </summary>
public static class AtomicFile
{
    public static void WriteAllText(string path, string contents, Encoding? encoding = null)
    {
        var full = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(full) ?? throw new ArgumentException("The path has no folder.", nameof(path));
        Directory.CreateDirectory(directory);
        var temporary = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                encoding ??= new UTF8Encoding(false);
                stream.Write(encoding.GetPreamble());
                stream.Write(encoding.GetBytes(contents));
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(temporary); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }
}
