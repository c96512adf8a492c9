/*
 * Records one command run: Id, Time, Profile and Command are init-only and fixed at creation,
 * while State and Detail stay settable so the outcome can be filled in later.
 */
using System;
using System.Text.Json;

namespace VltkControlCenter.Models
{
    /// <summary>
    /// Komutun çalışma zamanı özeti.
    /// </summary>
    public sealed class CommandLog
    {
        /// <summary>
        /// The first 8 hex characters of a new GUID, which is short and not guaranteed unique.
        /// </summary>
        public string Id { get; init; } = Guid.NewGuid().ToString("N")[..8];
        public DateTime Time { get; init; } = DateTime.Now;
        public string Profile { get; init; } = "";
        public string Command { get; init; } = "";
        public string State { get; set; } = "pending";
        /// <summary>Kısa neden/özet.</summary>
        public string Detail { get; set; } = "";
    }
}
