/*
 * Creates state directories and writes state files so that access rights are applied when each one
 * is created, not afterwards. Write uses Create to make a uniquely named temporary file next to
 * the target and lets the caller fill it. It then flushes the file to disk and moves it over the
 * target, so the target is replaced only once the new content is complete. On Windows the rights
 * come from access lists that drop inherited entries and use the shared Admins and Users
 * identifiers; elsewhere a Unix mode is chosen from the protection value.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;

namespace ObmeZa.Service.Security;

/// <summary>
/// Zugriffsschutz einer Zustandsdatei.
/// </summary>
internal enum FileProtection
{
    /// <summary>
    /// Each value selects one access rule set for a state file.
    /// </summary>
    Private,
    /// <summary>
    /// Private leaves access to SYSTEM and Administrators only on Windows, and mode 0600 elsewhere.
    /// ReadOnlyForUsers also lets the built-in Users group read and execute.
    /// </summary>
    ReadOnlyForUsers
}

/// <summary>
/// Zugriffsschutz eines Zustandsverzeichnisses.
/// </summary>
internal enum DirectoryProtection
{
    /// <summary>
    /// DataRoot is a separate rule set for the data root directory.
    /// </summary>
    Private,
    /// <summary>
    /// On Unix, DataRoot gets the same 0755 mode as ReadOnlyForUsers.
    /// </summary>
    DataRoot,
    ReadOnlyForUsers
}

/// <summary>
/// Legt Zustandsverzeichnisse und -dateien mit festem Zugriffsschutz an: unter Windows als
/// Zugriffsliste (SYSTEM und Administratoren, je nach Stufe dazu Benutzer lesend und ausführend bzw.
/// durchquerend), sonst als Unix-Modus 0600/0755 bzw. 0700/0755. Dateien werden erst neben dem
/// Ziel geschrieben und dann darüber verschoben.
/// </summary>
internal static class ProtectedStateFiles
{
    public static void EnsureDirectory(string path, DirectoryProtection protection)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = CreateDirectorySecurity(protection);
            var directory = new DirectoryInfo(path);
            if (directory.Exists)
                directory.SetAccessControl(security);
            else
                directory.Create(security);
            return;
        }

        // Only Private yields 0700; DataRoot and ReadOnlyForUsers both yield 0755.
        var mode = protection == DirectoryProtection.Private
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
            : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
              | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
        Directory.CreateDirectory(path);
        // The mode is set after CreateDirectory as well, so a directory that already existed is
        // reset to it too.
        File.SetUnixFileMode(path, mode);
    }

    public static void WriteAllText(string path, string text, FileProtection protection) =>
        Write(path, protection, stream =>
        {
            // UTF8Encoding(false) writes no byte order mark.
            var bytes = new UTF8Encoding(false).GetBytes(text);
            stream.Write(bytes);
        });

    /// <summary>Schreibt über <paramref name="write"/> in eine geschützte Datei neben dem Ziel und verschiebt sie dann.</summary>
    public static void Write(string path, FileProtection protection, Action<FileStream> write)
    {
        // A random GUID suffix keeps concurrent writers of the same target apart, and the final
        // move stays within one directory.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = Create(temporary, protection))
            {
                write(stream);
                // Flush(true) pushes the data to disk before the move.
                stream.Flush(true);
            }

            File.Move(temporary, path, true);
        }
        finally
        {
            // After a successful move the temporary name no longer exists, so this only removes
            // leftovers when writing or moving failed.
            if (File.Exists(temporary))
                File.Delete(temporary);
        }
    }

    private static FileStream Create(string path, FileProtection protection)
    {
        if (OperatingSystem.IsWindows())
        {
            var security = CreateFileSecurity(protection);
            // CreateNew fails if the name already exists, and the access list is applied as the
            // file is created.
            return new FileInfo(path).Create(FileMode.CreateNew, FileSystemRights.FullControl, FileShare.None, 4096,
                FileOptions.None, security);
        }

        var mode = protection == FileProtection.Private
            ? UnixFileMode.UserRead | UnixFileMode.UserWrite
            : UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
              | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute;
        var stream = new FileStream(path, new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            UnixCreateMode = mode
        });
        // UnixCreateMode is reduced by the process umask; setting the mode on the open handle
        // afterwards makes it exact.
        File.SetUnixFileMode(stream.SafeFileHandle, mode);
        return stream;
    }

    /// <summary>SYSTEM und Administratoren voll, je nach Stufe Benutzer lesend (vererbt) oder nur durchquerend.</summary>
    [SupportedOSPlatform("windows")]
    private static DirectorySecurity CreateDirectorySecurity(DirectoryProtection protection)
    {
        const InheritanceFlags inherit = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
        var security = new DirectorySecurity();
        // Protecting the rule list with false discards all entries inherited from the parent, so
        // only the rules added below apply.
        security.SetAccessRuleProtection(true, false);
        foreach (var admin in Admins)
            security.AddAccessRule(new FileSystemAccessRule(admin, FileSystemRights.FullControl, inherit, PropagationFlags.None, AccessControlType.Allow));
        // The Users rule for ReadOnlyForUsers inherits into everything below. The DataRoot rule
        // carries no inheritance flags, so it grants Traverse on this directory only.
        if (protection == DirectoryProtection.ReadOnlyForUsers)
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, inherit, PropagationFlags.None, AccessControlType.Allow));
        else if (protection == DirectoryProtection.DataRoot)
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.Traverse, AccessControlType.Allow));
        return security;
    }

    [SupportedOSPlatform("windows")]
    private static FileSecurity CreateFileSecurity(FileProtection protection)
    {
        var security = new FileSecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var admin in Admins)
            security.AddAccessRule(new FileSystemAccessRule(admin, FileSystemRights.FullControl, AccessControlType.Allow));
        if (protection == FileProtection.ReadOnlyForUsers)
            security.AddAccessRule(new FileSystemAccessRule(Users, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
        return security;
    }

    /// <summary>
    /// Each access builds new identifier objects.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier[] Admins =>
        [new(WellKnownSidType.LocalSystemSid, null), new(WellKnownSidType.BuiltinAdministratorsSid, null)];

    [SupportedOSPlatform("windows")]
    private static SecurityIdentifier Users => new(WellKnownSidType.BuiltinUsersSid, null);
}
