/*
 * Keeps one JSON file of string IDs for each downloader under the app data root. The file name
 * comes from hashing the downloader, and loading falls back to an empty set.
 */
using App.Resources;

namespace LicenseSecurity;

internal static class SetFileStore
{
    private static string Path(string downloader)
    {
        // The name is the first 16 uppercase hex characters (8 bytes) of the downloader's UTF-8
        // SHA-256, placed between two table strings.
        return System.IO.Path.Combine(VltkControlCenter.Services.AppDataPaths.DataRoot, StringTable.CachedString13() + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(downloader)))[..16] + StringTable.CachedString14());
    }

    public static bool FileExists(string downloader)
    {
        return File.Exists(Path(downloader));
    }

    public static HashSet<string> LoadSet(string downloader)
    {
        try
        {
            // A missing file, unreadable JSON or a null result all yield an empty set.
            return System.Text.Json.JsonSerializer.Deserialize<HashSet<string>>(File.ReadAllText(Path(downloader))) ?? [];
        }
        catch
        {
            return [];
        }
    }

    public static void SaveSet(string downloader, HashSet<string> ids)
    {
        File.WriteAllText(Path(downloader), System.Text.Json.JsonSerializer.Serialize(ids));
    }
}
