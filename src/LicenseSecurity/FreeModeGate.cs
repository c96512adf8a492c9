/*
 * Decides whether a command may run under the app's free-mode flag: when free mode is off every
 * command passes, and when it is on only commands whose name is in a fixed set pass. The set is
 * built once, on first use of the class, from string table lookups. It compares with the ordinal
 * comparer, so matching is case-sensitive and ignores culture.
 */
using System;
using System.Collections.Generic;
using App.Resources;

namespace LicenseSecurity
{
    internal static class FreeModeGate
    {
        /// <summary>
        /// A public const, so other assemblies that read it copy the value 2 into their own build.
        /// </summary>
        public const int FreeTierLimit = 2;

        /// <summary>
        /// Short-circuits: when IsFreeMode is false the set is never consulted and any command is
        /// allowed.
        /// </summary>
        public static bool IsAllowedInFreeMode(string command)
        {
            return !VltkControlCenter.App.IsFreeMode || FreeModeCommands.Contains(command);
        }

        /// <summary>
        /// Lists 36 string table entries; equal values collapse into one entry, so the set holds at
        /// most 36 distinct names.
        /// </summary>
        private static readonly HashSet<string> FreeModeCommands = new HashSet<string>(StringComparer.Ordinal)
        {
            StringTable.CachedString97(),
            StringTable.CachedString142(),
            StringTable.CachedString143(),
            StringTable.CachedString144(),
            StringTable.CachedString145(),
            StringTable.CachedString146(),
            StringTable.CachedString147(),
            StringTable.CachedString148(),
            StringTable.CachedString149(),
            StringTable.CachedString150(),
            StringTable.CachedString151(),
            StringTable.CachedString152(),
            StringTable.CachedString153(),
            StringTable.CachedString154(),
            StringTable.CachedString155(),
            StringTable.CachedString156(),
            StringTable.CachedString157(),
            StringTable.CachedString158(),
            StringTable.CachedString159(),
            StringTable.CachedString160(),
            StringTable.CachedString161(),
            StringTable.CachedString162(),
            StringTable.CachedString163(),
            StringTable.CachedString164(),
            StringTable.CachedString165(),
            StringTable.CachedString166(),
            StringTable.CachedString167(),
            StringTable.CachedString168(),
            StringTable.CachedString169(),
            StringTable.CachedString170(),
            StringTable.CachedString171(),
            StringTable.CachedString172(),
            StringTable.CachedString173(),
            StringTable.CachedString174(),
            StringTable.CachedString175(),
            StringTable.CachedString176()
        };
    }
}
