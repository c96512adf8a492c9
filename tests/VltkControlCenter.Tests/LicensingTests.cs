using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using LicenseSecurity;
using VltkControlCenter.Licensing;

namespace VltkControlCenter.Tests;

public class LicensingTests
{
    [Fact]
    public void Load_reads_commercial_json_beside_the_program_and_Enabled_stays_on()
    {
        // Overwrites the shipped commercial.json in the output folder. The finally block puts it
        // back, but anything reading the file meanwhile sees the test values.
        var path = Path.Combine(AppContext.BaseDirectory, "commercial.json");
        var shipped = File.ReadAllText(path);
        try
        {
            File.WriteAllText(path, """{ "Enabled": false, "ApiBaseUrl": "http://localhost:1/", "UpdateUrl": "http://localhost:2/", "Channel": "beta", "PurchaseUrl": "http://localhost:3/" }""");

            var options = CommercialOptions.Load();

            // Enabled stays true although the file sets it false, so Load must not take Enabled
            // from the file.
            Assert.True(options.Enabled);
            Assert.Equal("http://localhost:1/", options.ApiBaseUrl);
            Assert.Equal("http://localhost:2/", options.UpdateUrl);
            Assert.Equal("beta", options.Channel);
            Assert.Equal("http://localhost:3/", options.PurchaseUrl);
        }
        finally
        {
            File.WriteAllText(path, shipped);
        }
    }

    [Fact]
    public void Verifiers_refuse_malformed_tokens_and_tokens_signed_by_another_key()
    {
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Property names are camelCase; the verifier reads them case-insensitively.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { licenseKey = "KEY", machineId = "PC", leaseUntil = DateTimeOffset.UtcNow.AddDays(1), freeMode = true });
        var foreign = Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(otherKey.SignData(payload, HashAlgorithmName.SHA256));

        // Each token fails at a different step: null and "no-dot" give one part, "a.b.c" three,
        // "@@.@@" fails base64url decoding, and foreign fails the signature check.
        foreach (var token in new[] { null, "no-dot", "a.b.c", "@@.@@", foreign })
        {
            Assert.False(LicenseVerifier.VerifyLicense(token, "KEY", "PC", out var lease, out var reason));
            Assert.Null(lease);
            Assert.NotEmpty(reason);
            Assert.False(LicenseVerifier.VerifyFreeLicense(token, "KEY", "PC", out _, out reason));
            Assert.NotEmpty(reason);
        }
    }
}
