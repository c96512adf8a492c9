/*
 * Stores one machine's license data: key, tokens, machine id, customer, expiry and check times.
 * Strings start empty rather than null, and ExpiresAtUtc is the only nullable date.
 */
using System.Text.Json.Serialization;

namespace VltkControlCenter.Licensing;

public sealed class LicenseState
{
    public string LicenseKey { get; set; } = "";
    public string DeviceToken { get; set; } = "";
    public string MachineId { get; set; } = "";
    public string CustomerName { get; set; } = "";
    public DateTime? ExpiresAtUtc { get; set; }
    public DateTime LastValidatedUtc { get; set; }
    public DateTime LastObservedUtc { get; set; }
    public string LeaseToken { get; set; } = "";
    public bool FreeMode { get; set; }
    public string AccessKind { get; set; } = "";
}
