/*
 * Derives a machine identity by querying WMI for property values, normalizing them and hashing
 * ordinally sorted sets of them with SHA-256. GetCurrent gathers values through AddWmiValues into
 * one list and copies it before the system-drive query, so the two hashes draw on different sets.
 * When the copy is empty, a registry value stands in for it.
 */
using System.Security.Cryptography;
using App.Resources;
using Microsoft.Win32;
using System.Linq;

namespace VltkControlCenter.Licensing;

/// <summary>
/// Id and LegacyId are 64-character uppercase hex strings; ShortId is the first 16 characters of
/// Id.
/// </summary>
public sealed record MachineIdentity(string Id, string ShortId, string DeviceName, string LegacyId);

public static partial class MachineFingerprint
{
    // The primary id hashes hardware serials only (machine GUID as fallback), so it
    // stays stable across user accounts on the same PC. The legacy id also covers
    // the system volume serial.
    public static MachineIdentity GetCurrent()
    {
        // Entries take the form "property:VALUE", so equal values under different properties stay
        // distinct.
        var allValues = new List<string>();
        AddWmiValues(allValues, StringTable.CachedString235(), StringTable.CachedString236());
        AddWmiValues(allValues, StringTable.CachedString237(), StringTable.CachedString238());
        AddWmiValues(allValues, StringTable.CachedString239(), StringTable.CachedString238());
        // The copy is taken before the drive query, so that query feeds the legacy hash but never
        // the primary one.
        var stableValues = allValues.ToList();

        // A root such as "C:\" trims to "C:".
        string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? StringTable.CachedString240();
        AddWmiValues(allValues, StringTable.CachedString241() + systemDrive + StringTable.CachedString242(), StringTable.CachedString243());

        // The registry is read only when none of the three queries returned a value.
        if (stableValues.Count == 0)
        {
            using var machineKey = Registry.LocalMachine.OpenSubKey(StringTable.CachedString244());
            var guid = machineKey?.GetValue(StringTable.CachedString245())?.ToString();
            if (!string.IsNullOrWhiteSpace(guid))
            {
                stableValues.Add(StringTable.CachedString246() + NormalizeId(guid));
                // If the drive query already succeeded, allValues is left as is, and the legacy
                // hash omits the GUID.
                if (allValues.Count == 0)
                    allValues.Add(StringTable.CachedString246() + NormalizeId(guid));
            }
        }

        // A machine whose only value came from the drive query passes this check but throws at the
        // next one.
        if (allValues.Count == 0)
            throw new InvalidOperationException(StringTable.CachedString247());

        // Ordinal sorting makes the hash independent of the order in which WMI returns results.
        var legacy = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join(StringTable.CachedString118(), allValues.Order(StringComparer.Ordinal)))));

        if (stableValues.Count == 0)
            throw new InvalidOperationException(StringTable.CachedString248());

        var primary = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            StringTable.CachedString249() + string.Join(StringTable.CachedString118(), stableValues.Order(StringComparer.Ordinal)))));
        return new MachineIdentity(primary, primary[..16], Environment.MachineName, legacy);
    }

    /// <summary>
    /// For example, "ab-12 cd" becomes "AB12CD"; null or punctuation-only input gives "", which
    /// callers skip.
    /// </summary>
    private static string NormalizeId(string? value)
        => new((value ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());

    private static void AddWmiValues(List<string> values, string source, string property)
    {
        try
        {
            using var searcher = new System.Management.ManagementObjectSearcher($"SELECT {property} FROM {source}");
            using var results = searcher.Get();
            foreach (var item in results)
            {
                // A missing or null property normalizes to "" and is not added.
                var value = NormalizeId(item[property]?.ToString());
                if (value.Length > 0)
                    values.Add(property + ":" + value);
            }
        }
        catch
        {
            // A failed query adds nothing; GetCurrent then falls back or reports that no id exists.
        }
    }

}
