/*
 * Computes a SHA-256 fingerprint of a conversion output, which may be a single file or a whole
 * directory tree, along with its total byte size and file count. Matches recomputes the
 * fingerprint from disk and compares it with a recorded one. All four parts must agree: algorithm
 * label, hash, size and count.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Office3Convert.Core;

internal static class ConversionOutputFingerprintFactory
{
    public static ConversionOutputFingerprint Create(string path)
    {
        if (File.Exists(path))
        {
            var info = new FileInfo(path);
            using var stream = File.OpenRead(path);
            return new ConversionOutputFingerprint("SHA256", PlatformCompatibility.ToHexString(ComputeSha256(stream)), info.Length, 1);
        }

        if (!Directory.Exists(path))
        {
            throw new FileNotFoundException("Output path was not found while fingerprinting.", path);
        }

        using var aggregate = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long totalBytes = 0;
        var files = 0;
        // Sorting by relative path, ignoring case, makes the aggregate hash independent of the
        // order in which files are enumerated. Names that differ only in case keep their
        // enumeration order.
        foreach (var file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).OrderBy(file => PlatformCompatibility.GetRelativePath(path, file), StringComparer.OrdinalIgnoreCase))
        {
            var relative = PlatformCompatibility.GetRelativePath(path, file).Replace('\\', '/');
            var info = new FileInfo(file);
            using var stream = File.OpenRead(file);
            var digest = ComputeSha256(stream);
            // Each file adds its forward-slash relative path and its length, separated by NUL
            // bytes, before its digest. Renaming or moving a file therefore changes the result
            // even when its contents stay the same.
            var header = Encoding.UTF8.GetBytes($"{relative}\0{info.Length}\0");
            aggregate.AppendData(header);
            aggregate.AppendData(digest);
            totalBytes += info.Length;
            files++;
        }

        // A separate algorithm label means a directory fingerprint can never match a single-file
        // one. An empty directory yields zero bytes, zero files and the hash of empty input.
        return new ConversionOutputFingerprint("SHA256-DIRECTORY-V1", PlatformCompatibility.ToHexString(aggregate.GetHashAndReset()), totalBytes, files);
    }

    public static bool Matches(string path, ConversionOutputFingerprint expected)
    {
        var actual = Create(path);
        // The hash comparison ignores case, so hex strings recorded in upper or lower case still
        // match.
        return string.Equals(actual.Algorithm, expected.Algorithm, StringComparison.OrdinalIgnoreCase)
            && string.Equals(actual.Hash, expected.Hash, StringComparison.OrdinalIgnoreCase)
            && actual.Bytes == expected.Bytes
            && actual.FileCount == expected.FileCount;
    }

    private static byte[] ComputeSha256(Stream stream)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(stream);
    }
}
