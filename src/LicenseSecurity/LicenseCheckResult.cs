/*
 * Carries a license check outcome: a success flag, message, and key.
 */
namespace LicenseSecurity;

internal sealed class LicenseCheckResult
{
    public bool Ok { get; set; }
    public string? Message { get; set; }
    public string? LicenseKey { get; set; }
}
