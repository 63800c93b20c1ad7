using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

namespace Office3Convert.Core;

/// <summary>
/// One place for the library calls that the older .NET Framework build of Core lacked; on .NET 10
/// each hands on to the framework's own member.
/// </summary>
public static class PlatformCompatibility
{
    public static int Clamp(int value, int minimum, int maximum) => Math.Clamp(value, minimum, maximum);

    public static double Clamp(double value, double minimum, double maximum) => Math.Clamp(value, minimum, maximum);

    /// <summary>Upper-case hexadecimal, two digits per byte.</summary>
    public static string ToHexString(byte[] bytes) => Convert.ToHexString(bytes);

    public static byte[] ComputeSha256(Stream stream) => SHA256.HashData(stream);

    public static string GetRelativePath(string relativeTo, string path) => Path.GetRelativePath(relativeTo, path);

    public static string TrimEndingDirectorySeparator(string path) => Path.TrimEndingDirectorySeparator(path);

    public static Task<byte[]> ReadAllBytesAsync(string path, CancellationToken cancellationToken = default) =>
        File.ReadAllBytesAsync(path, cancellationToken);

    public static Task WriteAllTextAsync(string path, string contents, Encoding encoding, CancellationToken cancellationToken = default) =>
        File.WriteAllTextAsync(path, contents, encoding, cancellationToken);

    /// <summary>
    /// One command line from separate arguments, quoted as Windows programs parse them: an argument
    /// with a space, tab or quote is put in quotes, its quotes and the backslashes before them escaped.
    /// </summary>
    public static string JoinArguments(IEnumerable<string> arguments) => string.Join(" ", arguments.Select(Quote));

    private static string Quote(string argument)
    {
        if (argument.Length > 0 && argument.IndexOfAny([' ', '\t', '\n', '\v', '"']) < 0) return argument;
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var c in argument)
        {
            if (c == '\\') { backslashes++; continue; }
            // Backslashes count only before a quote: there each one is doubled and the quote escaped.
            builder.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes).Append(c);
            backslashes = 0;
        }
        return builder.Append('\\', backslashes * 2).Append('"').ToString();
    }

    /// <summary>Ends the process and every process it started; one that already ended is left alone.</summary>
    public static void Kill(Process process)
    {
        try { process.Kill(entireProcessTree: true); }
        catch (InvalidOperationException) { }
    }

    public static Task WaitForExitAsync(Process process, CancellationToken cancellationToken = default) =>
        process.WaitForExitAsync(cancellationToken);
}
