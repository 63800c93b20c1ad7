/*
 * Computes a per-file lock name and holds a session-wide Windows mutex under it, so that separate
 * processes updating the same history file take turns. Enter builds a canonical identity for the
 * file, hashes it into the mutex name, waits up to five seconds for ownership and returns a lease.
 * Disposing the lease releases and closes the mutex.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Office3Convert.Core;

// HistoryFile's instance AsyncLock already serializes writes within one GUI
// process. This named gate extends the same identity rule across top-level
// GUI processes sharing USERPROFILE without adding a global history queue.
internal static class HistoryStoreGate
{
    internal static IDisposable Enter(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        // When the directory exists, the key is OwnedIntermediateFile.Identity of the directory
        // plus the upper-cased file name. Otherwise it falls back to the upper-cased full path, so
        // paths differing only in case share one key.
        var canonicalFile = Directory.Exists(directory)
            ? OwnedIntermediateFile.Identity(directory) + ":" + Path.GetFileName(fullPath).ToUpperInvariant()
            : fullPath.ToUpperInvariant();
        using var hash = SHA256.Create();
        // Hashing gives a fixed-length name whatever the path length. The "Local\" prefix scopes
        // the mutex to the current Windows session.
        var name = "Local\\Office3.History." + PlatformCompatibility.ToHexString(hash.ComputeHash(Encoding.UTF8.GetBytes(canonicalFile)));
        var mutex = new Mutex(false, name);
        var acquired = false;
        try
        {
            // An abandoned mutex still passes ownership to this waiter, so it counts as acquired.
            try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
            catch (AbandonedMutexException) { acquired = true; }
            if (!acquired) throw new IOException(UiText.T("历史正在由其他窗口更新，请稍后重试。"));
            return new Lease(mutex);
        }
        catch
        {
            // Release only when owned, because ReleaseMutex on an unowned mutex throws.
            if (acquired) mutex.ReleaseMutex();
            mutex.Dispose();
            throw;
        }
    }

    private sealed class Lease : IDisposable
    {
        private Mutex mutex;
        public Lease(Mutex mutex) { this.mutex = mutex; }

        /// <summary>
        /// ReleaseMutex must run on the thread that called Enter, because mutex ownership belongs
        /// to a thread.
        /// </summary>
        public void Dispose()
        {
            mutex.ReleaseMutex();
            mutex.Dispose();
        }
    }
}
