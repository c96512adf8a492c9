/*
 * Keeps user data under one data root and copies older data over from a legacy root without
 * overwriting anything already there. EnsureMigrated is the entry point: it creates the root,
 * copies three config files, then the profiles and APX folders, and finally writes a marker file.
 * CreateConfigBackup copies the same three config files into a timestamped folder under backups
 * and trims that folder to the newest twenty entries. Both roots are resolved once, when the class
 * first initializes, so later changes to the environment variables do not affect the running
 * process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VltkControlCenter.Services;

/// <summary>
/// Central location for user data that must survive an install/upgrade.
/// Every profile and configuration file stays under LocalAppData by default.
/// </summary>
public static class AppDataPaths
{
    private static readonly string LocalAppData =
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    public static string DataRoot { get; } = ResolveHomePath(
        "VLTK_DATA_HOME",
        Path.Combine(LocalAppData, "SYDENOR -  SYNETEC - VLTK Control Center"));

    public static string LegacyRoot { get; } = ResolveHomePath(
        "VLTK_LEGACY_HOME",
        Path.Combine(LocalAppData, "vLTK_Manager"));

    /// <summary>
    /// Recomputed from DataRoot on each access.
    /// </summary>
    public static string BackupsRoot => Path.Combine(DataRoot, "backups");

    public static void EnsureMigrated()
    {
        // Created first so every copy step below has a destination root.
        Directory.CreateDirectory(DataRoot);
        MigrateCriticalFiles();
        CopyDirectoryIfMissing(Path.Combine(LegacyRoot, "profiles"), Path.Combine(DataRoot, "profiles"));
        CopyDirectoryIfMissing(Path.Combine(LegacyRoot, "APX"), Path.Combine(DataRoot, "APX"));
        CreateMarkerIfMissing();
    }

    /// <summary>
    /// Copies critical configuration from the legacy home. Running this migration
    /// is idempotent and non-destructive.
    /// </summary>
    public static void MigrateCriticalFiles()
    {
        Directory.CreateDirectory(DataRoot);
        // A file already present in DataRoot is never replaced, so when both roots hold a file the
        // DataRoot copy wins.
        foreach (var name in new[] { "profile_groups.json", "launcher_config.json", "app_settings.json" })
        {
            var source = Path.Combine(LegacyRoot, name);
            var destination = Path.Combine(DataRoot, name);
            if (File.Exists(source) && !File.Exists(destination))
                File.Copy(source, destination, overwrite: false);
        }
    }

    /// <summary>
    /// Copies the small user-state files, not the executable/runtime.
    /// </summary>
    public static string? CreateConfigBackup(string reason)
    {
        Directory.CreateDirectory(BackupsRoot);
        // Every character except letters, digits, '-' and '_' becomes '-', so "pre update/1"
        // becomes "pre-update-1" and stays one path segment.
        var safeReason = new string(reason.Select(ch => char.IsLetterOrDigit(ch) || ch is '-' or '_' ? ch : '-').ToArray());
        // The timestamp has one-second resolution, so two backups with the same reason in the same
        // second share a folder and the later one overwrites the files.
        var destination = Path.Combine(BackupsRoot, $"{DateTime.Now:yyyyMMdd-HHmmss}-{safeReason}");
        var copied = false;

        foreach (var name in new[] { "profile_groups.json", "launcher_config.json", "app_settings.json" })
        {
            var source = Path.Combine(DataRoot, name);
            if (!File.Exists(source)) continue;
            // The folder is created only after a source file is found, so when none of the three
            // files exists no folder is made and null is returned.
            Directory.CreateDirectory(destination);
            File.Copy(source, Path.Combine(destination, name), overwrite: true);
            copied = true;
        }

        // Pruning runs even when nothing was copied.
        PruneOldBackups();
        return copied ? destination : null;
    }

    /// <summary>
    /// Copies user state iteratively. That avoids both recursive stack exhaustion and
    /// following a junction/symlink that points back to one of its own parents.
    /// </summary>
    private static void CopyDirectoryIfMissing(string source, string destination)
    {
        // Returns without copying when the source is missing or both paths resolve to the same
        // folder, for example when both home variables point to one directory.
        if (!Directory.Exists(source) || SamePath(source, destination)) return;

        Directory.CreateDirectory(destination);
        // An explicit stack replaces recursion, so folders are visited depth-first.
        var pending = new Stack<(string Source, string Destination)>();
        pending.Push((source, destination));

        while (pending.Count > 0)
        {
            var item = pending.Pop();
            Directory.CreateDirectory(item.Destination);

            System.IO.FileSystemInfo[] entries;
            try
            {
                entries = new DirectoryInfo(item.Source).EnumerateFileSystemInfos().ToArray();
            }
            catch
            {
                // A corrupt/permission-denied subtree must not block migration of the rest.
                continue;
            }

            foreach (var entry in entries)
            {
                // Junctions and symlinks are skipped for files and folders alike, so the walk
                // cannot loop back into a parent.
                if ((entry.Attributes & FileAttributes.ReparsePoint) != 0) continue;

                var destinationPath = Path.Combine(item.Destination, entry.Name);
                if (entry is DirectoryInfo directory)
                {
                    pending.Push((directory.FullName, destinationPath));
                }
                else if (!File.Exists(destinationPath))
                {
                    // Copies only files absent from the destination; a failing file is skipped and
                    // the walk continues.
                    try { File.Copy(entry.FullName, destinationPath, overwrite: false); }
                    catch { /* best-effort migration must never crash startup */ }
                }
            }
        }
    }

    private static void PruneOldBackups(int keep = 20)
    {
        if (!Directory.Exists(BackupsRoot)) return;
        // Newest first by creation time; the first keep (20) are kept and the rest deleted, so
        // with 23 folders the 3 oldest go.
        foreach (var old in new DirectoryInfo(BackupsRoot).EnumerateDirectories().OrderByDescending(d => d.CreationTimeUtc).Skip(keep))
        {
            try { old.Delete(recursive: true); }
            catch { /* retention is opportunistic */ }
        }
    }

    private static void CreateMarkerIfMissing()
    {
        var marker = Path.Combine(DataRoot, "vltk-home.json");
        // Written once with the UTC time in round-trip "O" format; later calls leave it untouched.
        if (!File.Exists(marker))
            File.WriteAllText(marker, DateTime.UtcNow.ToString("O"));
    }

    private static bool SamePath(string left, string right)
    {
        // Full paths with one trailing separator trimmed are compared ignoring case, so "C:\Data\"
        // and "c:\data" match.
        return string.Equals(Path.GetFullPath(left).TrimEnd(Path.DirectorySeparatorChar),
            Path.GetFullPath(right).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveHomePath(string environmentVariable, string fallback)
    {
        var overridePath = Environment.GetEnvironmentVariable(environmentVariable);
        // A blank or whitespace-only variable falls back to the default; otherwise the value is
        // made absolute against the current directory.
        return string.IsNullOrWhiteSpace(overridePath) ? fallback : Path.GetFullPath(overridePath);
    }
}
