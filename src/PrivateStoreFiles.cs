/*
 * Creates and opens folders and files so that access is held only by the current user and any
 * security identifiers passed as extraFull, and rejects paths that pass through reparse points.
 * PrepareDirectory and OpenPrivate both check for links first, then create the item with a
 * protected access list on Windows or owner-only mode elsewhere. Afterwards they run the link
 * check and CheckPrivate on the result, so an existing item with looser rights fails instead of
 * being used. CheckPrivate is the shared verifier, and every failed check surfaces as
 * InvalidOperationException.
 */
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace FenvaRix;

/// <summary>
/// Legt Ordner und Dateien so an, dass nur der aktuelle Windows-Benutzer und
/// ausdrücklich übergebene Konten Vollzugriff haben; andere oder weichere Rechte
/// sind kein gültiger Zustand. Reparse-Points im Pfad werden abgelehnt.
/// Unter anderen Systemen dürfen Gruppe und andere keine Rechte haben.
/// </summary>
internal static class PrivateStoreFiles
{
    /// <summary>
    /// Walks from the full path up through each parent to the root and throws when any existing
    /// level is a reparse point; levels that do not exist yet are skipped, so a path that is still
    /// to be created passes.
    /// </summary>
    internal static void NoLinks(string path)
    {
        for (DirectoryInfo? item = new DirectoryInfo(Path.GetFullPath(path)); item is not null; item = item.Parent)
            if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidOperationException();
        // The walk treats the leaf as a directory, so a file at the path is checked here by its
        // own attributes.
        if (File.Exists(path) && (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
            throw new InvalidOperationException();
    }

    internal static void PrepareDirectory(
        string root, IReadOnlyCollection<SecurityIdentifier>? extraFull = null)
    {
        NoLinks(root);
        // An existing directory is neither recreated nor given new rights; it must already pass
        // CheckPrivate below.
        if (!Directory.Exists(root))
            if (OperatingSystem.IsWindows())
            {
                SecurityIdentifier owner = WindowsIdentity.GetCurrent().User!;
                DirectorySecurity security = new();
                security.SetOwner(owner);
                // Turning protection on without keeping inherited rules drops every inherited
                // entry, so only the rules added next apply; the inherit flags pass them on to
                // child files and folders.
                security.SetAccessRuleProtection(true, false);
                security.AddAccessRule(new FileSystemAccessRule(
                    owner, FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None, AccessControlType.Allow));
                foreach (SecurityIdentifier identity in extraFull ?? [])
                    security.AddAccessRule(new FileSystemAccessRule(
                        identity, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                        PropagationFlags.None, AccessControlType.Allow));
                // The access list is applied as part of creating the directory, not set on it
                // afterwards.
                new DirectoryInfo(root).Create(security);
            }
            else Directory.CreateDirectory(root, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Repeats the link check because the path may have been replaced between the first check
        // and the creation.
        NoLinks(root);
        CheckPrivate(root, true, extraFull);
    }

    internal static void CheckPrivate(string path, bool directory = false, IReadOnlyCollection<SecurityIdentifier>? extraFull = null)
    {
        NoLinks(path);
        if (OperatingSystem.IsWindows())
        {
            SecurityIdentifier current = WindowsIdentity.GetCurrent().User!;
            FileSystemSecurity security = directory
                ? new DirectoryInfo(path).GetAccessControl()
                : new FileInfo(path).GetAccessControl();
            // Inherited rules are included as well, so rights arriving from a parent folder are
            // judged like explicit ones.
            FileSystemAccessRule[] rules = [.. security
                .GetAccessRules(true, true, typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>()];
            // A foreign owner fails, and so does an empty rule list.
            if (!Equals(security.GetOwner(typeof(SecurityIdentifier)), current) || rules.Length == 0)
                throw new InvalidOperationException();
            foreach (FileSystemAccessRule rule in rules)
            {
                // A rule for anyone other than the current user passes only if its SID is in
                // extraFull; when extraFull is null, every foreign rule fails.
                if (!Equals(rule.IdentityReference, current) &&
                    (rule.IdentityReference is not SecurityIdentifier identity ||
                     extraFull is null || !extraFull.Contains(identity)))
                    throw new InvalidOperationException();
                // Deny rules fail even for the owner, and the rights must contain every
                // FullControl bit; for example, a rule granting only Modify fails.
                if (rule.AccessControlType != AccessControlType.Allow ||
                    (rule.FileSystemRights & FileSystemRights.FullControl) != FileSystemRights.FullControl)
                    throw new InvalidOperationException();
            }
        }
        else
        {
            // Only the group and other bits are tested; the owner bits and the file's owner are
            // not inspected.
            if ((File.GetUnixFileMode(path) & (UnixFileMode.GroupRead | UnixFileMode.GroupWrite | UnixFileMode.GroupExecute
                                               | UnixFileMode.OtherRead | UnixFileMode.OtherWrite | UnixFileMode.OtherExecute)) != 0)
                throw new InvalidOperationException();
        }
    }

    /// <summary>
    /// An existing file is verified before it is opened, so a file with looser rights is never
    /// opened; a new file gets its protected rights as it is created.
    /// </summary>
    internal static FileStream OpenPrivate(
        string path, FileMode mode, IReadOnlyCollection<SecurityIdentifier>? extraFull = null)
    {
        NoLinks(path);
        if (File.Exists(path))
            CheckPrivate(path, false, extraFull);
        FileStream stream;
        if (OperatingSystem.IsWindows())
        {
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User!;
            FileSecurity security = new();
            security.SetOwner(owner);
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new FileSystemAccessRule(
                owner, FileSystemRights.FullControl, AccessControlType.Allow));
            foreach (SecurityIdentifier identity in extraFull ?? [])
                security.AddAccessRule(new FileSystemAccessRule(
                    identity, FileSystemRights.FullControl, AccessControlType.Allow));
            // The access list takes effect only if this call creates the file; the stream is
            // exclusive, and writes go through to disk.
            stream = new FileInfo(path).Create(
                mode, FileSystemRights.FullControl, FileShare.None, 4096, FileOptions.WriteThrough, security);
        }
        else stream = new FileStream(path, new FileStreamOptions
        {
            Mode = mode, Access = FileAccess.ReadWrite, Share = FileShare.None,
            Options = FileOptions.WriteThrough,
            // Only a mode that may create the file takes a create mode; Open and Truncate throw on it.
            UnixCreateMode = mode is FileMode.Open or FileMode.Truncate ? null : UnixFileMode.UserRead | UnixFileMode.UserWrite
        });
        // The file is verified once more after opening, and on failure the stream is disposed
        // before the exception is rethrown, so no open handle is left behind.
        try { CheckPrivate(path, false, extraFull); return stream; }
        catch { stream.Dispose(); throw; }
    }

    /// <summary>
    /// Puts a flushed temp file in place of the target in one step, so readers see either the old
    /// file or the new one. Links on either side are rejected.
    /// </summary>
    internal static void ReplaceByMove(string source, string target)
    {
        NoLinks(source);
        NoLinks(target);
        // With overwrite enabled, an existing target is replaced.
        File.Move(source, target, true);
    }
}
