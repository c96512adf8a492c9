using System.Buffers.Text;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;

namespace LicenseSecurity;

/// <summary>
/// Positional record: JSON deserialisation binds through the constructor, and the case-insensitive
/// options let payload names such as "licenseKey" match.
/// </summary>
internal sealed record LicenseLease(string LicenseKey, string MachineId, DateTimeOffset LeaseUntil, bool FreeMode);

/// <summary>
/// Checks a lease token from the licence server: base64url(JSON payload) "." base64url(signature),
/// the signature being ECDSA P-256 / SHA-256 over the payload bytes (r||s). Only the server's public
/// key is held here, so no lease can be made on this side.
/// </summary>
internal static class LicenseVerifier
{
    private const string ServerPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExuCDvbmJWvh7HXRw7fy7q3SvqwXUezk+z/SFkVhSH+wnu2ZzNbaamLh8Atv8HjQfwwDB+fOfsXe/nP8otSKIPQ==";
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A lease passes only if its token verifies and LeaseUntil is strictly later than now; one
    /// ending exactly now is refused.
    /// </summary>
    public static bool VerifyLicense(string? leaseToken, string licenseKey, string machineId, [NotNullWhen(true)] out LicenseLease? lease, out string reason)
    {
        if (!TryReadLease(leaseToken, licenseKey, machineId, out lease, out reason))
        {
            return false;
        }

        // DateTimeOffset compares instants, so the offset written in the payload does not change
        // the result.
        if (lease.LeaseUntil <= DateTimeOffset.UtcNow)
        {
            // Cleared so that a false return never hands back a lease, as NotNullWhen(true)
            // promises.
            lease = null;
            reason = "Lease lisensi sudah habis. Hubungkan ke internet untuk memperbarui.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// The lease date is not checked: the caller only asks once the licence has expired.
    /// </summary>
    public static bool VerifyFreeLicense(string? leaseToken, string licenseKey, string machineId, [NotNullWhen(true)] out LicenseLease? lease, out string reason)
    {
        if (!TryReadLease(leaseToken, licenseKey, machineId, out lease, out reason))
        {
            return false;
        }

        if (!lease.FreeMode)
        {
            lease = null;
            reason = "Lease tidak mengizinkan mode gratis.";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Order matters: the signature is checked over the raw payload bytes before any JSON is
    /// parsed, so unsigned content is never deserialised.
    /// </summary>
    private static bool TryReadLease(string? token, string licenseKey, string machineId, [NotNullWhen(true)] out LicenseLease? lease, out string reason)
    {
        lease = null;
        reason = "Token lease tidak valid.";
        // A null token is split like a token with no dot: one part, refused. "a.b.c" gives three
        // parts and is refused too.
        var parts = (token ?? "").Split('.');
        if (parts.Length != 2)
        {
            return false;
        }

        byte[] payload;
        byte[] signature;
        try
        {
            // Malformed base64url throws FormatException and is reported with the generic
            // invalid-token reason.
            payload = Base64Url.DecodeFromChars(parts[0]);
            signature = Base64Url.DecodeFromChars(parts[1]);
        }
        catch (FormatException)
        {
            return false;
        }

        using var key = ECDsa.Create();
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(ServerPublicKey), out _);
        // ECDsa.VerifyData takes the r||s fixed-field signature format by default, matching the
        // token format.
        if (!key.VerifyData(payload, signature, HashAlgorithmName.SHA256))
        {
            reason = "Tanda tangan lease tidak valid.";
            return false;
        }

        LicenseLease? read = null;
        try
        {
            // Both a JsonException and a JSON null leave read as null; either is reported as "not
            // for this licence".
            read = JsonSerializer.Deserialize<LicenseLease>(payload, JsonOptions);
        }
        catch (JsonException)
        {
        }

        // Ordinal comparison: any difference in case or characters rejects the lease.
        if (read is null || !string.Equals(read.LicenseKey, licenseKey, StringComparison.Ordinal))
        {
            reason = "Lease bukan untuk lisensi ini.";
            return false;
        }

        if (!string.Equals(read.MachineId, machineId, StringComparison.Ordinal))
        {
            reason = "Lease bukan untuk perangkat ini.";
            return false;
        }

        lease = read;
        // An empty reason marks success.
        reason = "";
        return true;
    }
}
