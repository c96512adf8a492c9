/*
 * Holds the fields of one license reply, from key and expiry to lease token and free-mode flag;
 * AccessKind starts empty, not null.
 */
namespace LicenseSecurity;

internal sealed class LicenseResponse
{
    public string? LicenseKey { get; set; }
    public string AccessKind { get; set; } = "";
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? DeviceToken { get; set; }
    public string? CustomerName { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public string? LeaseToken { get; set; }
    public bool FreeMode { get; set; }
}
