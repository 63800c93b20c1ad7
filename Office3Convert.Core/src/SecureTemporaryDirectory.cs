using System.Security.AccessControl;
using System.Security.Principal;

namespace Office3Convert.Core;

/// <summary>
/// A new private folder under the temporary folder, readable only by the current user (Windows ACL
/// without inheritance, or mode 700 elsewhere), deleted with everything in it on Dispose. Decrypted
/// copies, page renders and tool scratch files live here.
/// </summary>
public sealed class SecureTemporaryDirectory : IDisposable
{
    private static readonly string Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "Office3Convert");
    private int _disposed;

    public SecureTemporaryDirectory()
    {
        Path = System.IO.Path.Combine(Root, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        if (OperatingSystem.IsWindows())
        {
            var security = new DirectorySecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
            security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            new DirectoryInfo(Path).Create(security);
        }
        else Directory.CreateDirectory(Path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>The purpose names what the folder is for at the call site; every folder is made the same way.</summary>
    public static SecureTemporaryDirectory Create(string purpose)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);
        return new SecureTemporaryDirectory();
    }

    /// <summary>
    /// The path a file named <paramref name="name"/> would get inside a secure temporary folder,
    /// without creating anything (for free-space and path-length checks).
    /// </summary>
    public static string ProjectPath(string name) => System.IO.Path.Combine(Root, new string('0', 32), name);

    public string Path { get; }

    /// <summary>A name inside the folder; nothing is created, and a name leading outside is refused.</summary>
    public string GetPath(string relativeName)
    {
        var full = System.IO.Path.GetFullPath(System.IO.Path.Combine(Path, relativeName));
        if (!full.StartsWith(Path + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("The name leads outside the temporary folder.", nameof(relativeName));
        return full;
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        try { if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
