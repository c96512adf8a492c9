/*
 * Keeps a license state bound to this machine's fingerprint. It signs in to an account service,
 * obtains a license lease, checks the lease locally, and stores the state encrypted on disk. The
 * constructor loads any saved state, so CurrentState is set before any network call.
 * ValidateStoredLicenseAsync later re-checks that state with a heartbeat request; when the server
 * cannot be reached and online checking is not required, it falls back to the stored lease token.
 * A server refusal is raised as LicenseCheckException so the offline fallback never replaces it,
 * and each successful login or validation writes the state back through SaveState.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using LicenseSecurity;
using VltkControlCenter.Services;

namespace VltkControlCenter.Licensing;

public sealed partial class LicenseManager
{
    private readonly CommercialOptions _options;
    private readonly HttpClient _httpClient;
    private readonly string _stateFile;
    private readonly MachineIdentity _machine;
    /// <summary>
    /// Case-insensitive matching lets server replies bind regardless of property casing; the same
    /// options serialize the saved state and request bodies.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new() { PropertyNameCaseInsensitive = true, WriteIndented = true };
    /// <summary>
    /// Null means no usable license; it is set by login or LoadState and cleared by
    /// ClearLocalLicense.
    /// </summary>
    private LicenseState? _state;

    public MachineIdentity Machine => _machine;
    public LicenseState? CurrentState
    {
        get => _state;
        private set => _state = value;
    }

    public LicenseManager(CommercialOptions options)
    {
        _options = options;
        // The fingerprint is read once; its Id binds the lease checks and is part of the file
        // encryption entropy, so a state file written under another Id cannot be decrypted here.
        _machine = MachineFingerprint.GetCurrent();
        _httpClient = CreateLicenseHttpClient();
        _stateFile = Path.Combine(AppDataPaths.DataRoot, SuiteCopy.LicenseStateFileName);
        // Must run last: LoadState needs _stateFile and, through ProtectionEntropy, _machine.
        _state = LoadState();
    }

    public async Task<LicenseValidation> LoginAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        try
        {
            // Sent unauthenticated because no device token exists yet; a server error arrives as
            // InvalidOperationException carrying the server's message, returned by the first catch
            // below.
            using var login = await AccountApiAsync(SuiteCopy.AccountLoginApi, new Dictionary<string, object?>
            {
                ["username"] = username,
                ["password"] = password
            }, authenticated: false);
            // GetProperty throws KeyNotFoundException if the token is absent, which the general
            // catch maps to the unreachable message.
            var sessionToken = login.RootElement.GetProperty(SuiteCopy.AccountSessionTokenProperty).GetString();
            // Built by hand rather than through AccountApiAsync, because this call needs the
            // session token, not the stored device token, and it honours the cancellation token.
            using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(new Uri(_options.ApiBaseUrl), SuiteCopy.AccountObtainLicenseApi));
            request.Headers.Authorization = new AuthenticationHeaderValue(SuiteCopy.AuthBearer, sessionToken);
            request.Content = JsonContent.Create(BuildDeviceRequest(), options: _jsonOptions);
            using var response = await _httpClient.SendAsync(request, cancellationToken);
            var payload = await response.Content.ReadFromJsonAsync<LicenseResponse>(_jsonOptions, cancellationToken);
            if (!response.IsSuccessStatusCode || payload?.Ok != true)
            {
                return new LicenseValidation(false, false, payload?.Message ?? SuiteCopy.LicenseVerificationFailedMessage);
            }

            // The lease is checked against this machine's Id before anything is stored, so a lease
            // that fails verification never reaches disk.
            if (!LicenseVerifier.VerifyLicense(payload.LeaseToken!, payload.LicenseKey!, Machine.Id, out _, out var leaseReason))
            {
                return new LicenseValidation(false, false, leaseReason);
            }

            // CustomerName falls back to the login name when the server sends none.
            CurrentState = new LicenseState
            {
                LicenseKey = payload.LicenseKey!,
                DeviceToken = payload.DeviceToken,
                MachineId = Machine.Id,
                CustomerName = payload.CustomerName ?? username,
                ExpiresAtUtc = payload.ExpiresAt,
                LeaseToken = payload.LeaseToken,
                FreeMode = payload.FreeMode,
                AccessKind = payload.AccessKind,
                LastValidatedUtc = DateTime.UtcNow,
                LastObservedUtc = DateTime.UtcNow
            };
            SaveState(CurrentState);
            return new LicenseValidation(true, false, SuiteCopy.LicenseValidatedMessage, CurrentState);
        }
        catch (InvalidOperationException ex)
        {
            return new LicenseValidation(false, false, ex.Message);
        }
        catch
        {
            // Network errors, timeouts, a missing token property or a body that is not JSON all
            // end here with one generic message.
            return new LicenseValidation(false, false, SuiteCopy.ServerUnreachableFallbackMessage);
        }
    }

    /// <summary>
    /// Uses GET when payload is null and POST otherwise. The caller owns the returned JsonDocument
    /// and must dispose it; a failure status disposes it and throws InvalidOperationException with
    /// the body's error property, or a generic message. A body that is not JSON makes Parse throw
    /// before the status is checked.
    /// </summary>
    public async Task<JsonDocument> AccountApiAsync(string path, object? payload = null, bool authenticated = true)
    {
        var method = payload is null ? HttpMethod.Get : HttpMethod.Post;
        using var request = new HttpRequestMessage(method, new Uri(new Uri(_options.ApiBaseUrl), path));
        if (authenticated)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(SuiteCopy.AuthBearer, CurrentState?.DeviceToken);
        }

        if (payload is not null)
        {
            request.Content = JsonContent.Create(payload, options: _jsonOptions);
        }

        using var response = await _httpClient.SendAsync(request);
        var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
        {
            var message = document.RootElement.TryGetProperty(SuiteCopy.AccountErrorProperty, out var error) ? error.GetString() : SuiteCopy.RequestFailedMessage;
            document.Dispose();
            throw new InvalidOperationException(message);
        }

        return document;
    }

    public async Task LogoutAsync()
    {
        try
        {
            // Errors are swallowed so the local license is cleared even when the server cannot be
            // reached.
            using var response = await AccountApiAsync(SuiteCopy.AccountLogoutApi, new Dictionary<string, object?>(), true);
        }
        catch
        {
        }

        ClearLocalLicense();
    }

    public async Task<LicenseValidation> ValidateStoredLicenseAsync(CancellationToken cancellationToken = default, bool requireOnline = false)
    {
        var state = CurrentState;
        // Without a device token no heartbeat can be sent, so the user must sign in again.
        if (state is null || string.IsNullOrWhiteSpace(state.DeviceToken))
        {
            return new LicenseValidation(false, false, SuiteCopy.PleaseLoginAgainMessage);
        }

        if (!string.Equals(state.MachineId, Machine.Id, StringComparison.Ordinal))
        {
            return new LicenseValidation(false, false, SuiteCopy.LicenseMachineMismatchMessage);
        }

        // Allows five minutes of skew: if the state last recorded 10:10 and the clock now reads
        // 10:00, 10:10 is later than 10:05 and validation is refused.
        if (state.LastObservedUtc > DateTime.UtcNow.AddMinutes(5))
        {
            return new LicenseValidation(false, false, SuiteCopy.LicenseRequiresNativeValidationMessage);
        }

        try
        {
            // SendLicenseRequestAsync throws LicenseCheckException on a refusal, handled by the
            // first catch; any other exception means the server was not reached.
            var response = await SendLicenseRequestAsync(SuiteCopy.AccountDeviceHeartbeatApi, new Dictionary<string, object?>
            {
                ["licenseKey"] = state.LicenseKey,
                ["deviceToken"] = state.DeviceToken,
                ["deviceId"] = Machine.Id,
                ["deviceShortId"] = Machine.ShortId,
                ["deviceName"] = Machine.DeviceName,
                ["appVersion"] = GetAppVersion()
            }, cancellationToken);

            if (!response.Ok)
            {
                return new LicenseValidation(false, false, response.Message ?? SuiteCopy.LicenseValidationFailedMessage);
            }

            // The fresh lease is verified against the stored license key and this machine's Id
            // before any field is updated.
            if (!LicenseVerifier.VerifyLicense(response.LeaseToken!, state.LicenseKey, Machine.Id, out _, out var leaseStatus))
            {
                return new LicenseValidation(false, false, leaseStatus);
            }

            state.LastValidatedUtc = DateTime.UtcNow;
            state.LastObservedUtc = DateTime.UtcNow;
            state.CustomerName = response.CustomerName ?? state.CustomerName;
            // Overwritten even when the server sends null.
            state.ExpiresAtUtc = response.ExpiresAt;
            state.LeaseToken = response.LeaseToken;
            state.FreeMode = response.FreeMode;
            state.AccessKind = response.AccessKind;
            SaveState(state);
            return new LicenseValidation(true, false, response.Message ?? SuiteCopy.LicenseReverifiedMessage, state);
        }
        catch (LicenseCheckException ex)
        {
            return new LicenseValidation(false, false, ex.Message);
        }
        catch (Exception)
        {
            // Callers that demand an online check get no offline grace period.
            if (requireOnline)
            {
                return new LicenseValidation(false, false, SuiteCopy.LicenseOnlineReverificationRequiredMessage);
            }

            // Offline, the stored lease alone decides; its LeaseUntil is shown to the user in
            // local time.
            if (!LicenseVerifier.VerifyLicense(state.LeaseToken, state.LicenseKey, Machine.Id, out var lease, out var reason))
            {
                return new LicenseValidation(false, false, reason);
            }

            // Only LastObservedUtc advances, so LastValidatedUtc still records the last online
            // check; the second flag true marks the result as offline.
            state.LastObservedUtc = DateTime.UtcNow;
            SaveState(state);
            return new LicenseValidation(true, true, $"{SuiteCopy.LicenseAccountHeartbeatOfflineMessage}{lease.LeaseUntil.LocalDateTime:yyyy-MM-dd HH:mmtt}{SuiteCopy.LeaseValidUntilLabel}", state);
        }
    }

    /// <summary>
    /// Allows a free mode only for a non-trial license that has expired on this machine. message
    /// stays at the not-available text unless VerifyFreeLicense replaces it; for example, a null or
    /// future ExpiresAtUtc returns false with that text.
    /// </summary>
    public bool CanUseExpiredFreeMode(out string message)
    {
        message = SuiteCopy.FreeModeNotAvailableMessage;
        if (CurrentState?.LicenseKey.StartsWith(SuiteCopy.VltkTrialPrefix) == true)
        {
            return false;
        }

        var state = CurrentState;
        if (state?.ExpiresAtUtc is null || state.ExpiresAtUtc > DateTime.UtcNow)
        {
            return false;
        }

        if (!string.Equals(state.MachineId, Machine.Id, StringComparison.Ordinal))
        {
            return false;
        }

        // state.MachineId was just confirmed equal to Machine.Id, so the free lease is checked for
        // this machine.
        if (!LicenseVerifier.VerifyFreeLicense(state.LeaseToken, state.LicenseKey, state.MachineId, out _, out message))
        {
            return false;
        }

        message = SuiteCopy.FreeModeMessage;
        return true;
    }

    public void ClearLocalLicense()
    {
        // Memory is cleared first, so the license is gone for this session even if deleting the
        // file fails.
        CurrentState = null;
        try
        {
            if (File.Exists(_stateFile))
            {
                File.Delete(_stateFile);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Marks a server refusal so ValidateStoredLicenseAsync can tell it apart from transport
    /// failures, which allow the offline lease.
    /// </summary>
    private sealed class LicenseCheckException : Exception
    {
        public LicenseCheckException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// Forces exactly HTTP/1.1 and attaches the device token whenever a state exists.
    /// ResponseHeadersRead returns once headers arrive, leaving the body for the caller to read;
    /// the caller must dispose the response.
    /// </summary>
    private async Task<HttpResponseMessage> SendHttpAsync(HttpClient httpClient, Uri uri, object? payload, CancellationToken cancellationToken, bool connectionClose = false)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, uri);
        request.Version = HttpVersion.Version11;
        request.VersionPolicy = HttpVersionPolicy.RequestVersionExact;
        request.Content = JsonContent.Create(payload, options: _jsonOptions);
        request.Headers.ConnectionClose = connectionClose;
        if (CurrentState is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue(SuiteCopy.AuthBearer, CurrentState.DeviceToken);
        }

        return await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
    }

    private async Task<LicenseResponse> SendLicenseRequestAsync(string path, object? payload, CancellationToken cancellationToken)
    {
        using var response = await SendHttpAsync(_httpClient, new Uri(new Uri(_options.ApiBaseUrl), path), payload, cancellationToken);
        LicenseResponse? reply = null;
        try
        {
            // A success status with a body that is not JSON lets JsonException escape, which
            // ValidateStoredLicenseAsync treats as unreachable and answers from the offline lease.
            reply = await response.Content.ReadFromJsonAsync<LicenseResponse>(_jsonOptions, cancellationToken);
        }
        catch (JsonException) when (!response.IsSuccessStatusCode)
        {
            // A refusal whose body is not JSON still gives the generic message below.
        }

        // A refusal is thrown as LicenseCheckException, so the caller never replaces it with the
        // offline lease.
        if (!response.IsSuccessStatusCode || reply is null)
        {
            // Uses the server's message when the body parsed, otherwise a generic one.
            throw new LicenseCheckException(reply?.Message ?? SuiteCopy.LicenseValidationFailedMessage);
        }

        return reply;
    }

    /// <summary>
    /// Connects within 8 seconds and gives each request 15 seconds in total; pooled connections
    /// close after 30 idle seconds and are replaced after two minutes. Only TLS 1.2 is offered.
    /// </summary>
    private static HttpClient CreateLicenseHttpClient()
    {
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(8),
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            PooledConnectionLifetime = TimeSpan.FromMinutes(2)
        };
        handler.SslOptions = new SslClientAuthenticationOptions
        {
            EnabledSslProtocols = SslProtocols.Tls12
        };
        return new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
    }

    private static string DescribeException(Exception ex)
    {
        var messages = new List<string>();
        for (var current = ex; current is not null && messages.Count < 4; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message) && !messages.Contains(current.Message))
            {
                messages.Add(current.Message.Trim());
            }
        }

        return string.Join(SuiteCopy.InnerExceptionSeparator, messages);
    }

    /// <summary>
    /// Reads the file first as DPAPI-protected base64 for the current user, then as plain JSON; a
    /// missing file or any failure in both yields null.
    /// </summary>
    private LicenseState? LoadState()
    {
        try
        {
            if (!File.Exists(_stateFile))
            {
                return null;
            }

            var raw = File.ReadAllText(_stateFile);
            try
            {
                // Decryption needs the same entropy used when saving, so it depends on Machine.Id.
                var unprotected = System.Security.Cryptography.ProtectedData.Unprotect(Convert.FromBase64String(raw), ProtectionEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
                return JsonSerializer.Deserialize<LicenseState>(unprotected, _jsonOptions);
            }
            catch
            {
                return JsonSerializer.Deserialize<LicenseState>(raw, _jsonOptions);
            }
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder, encrypts the JSON for the current user with the machine-bound entropy
    /// and writes it as base64; exceptions propagate to the caller.
    /// </summary>
    private void SaveState(LicenseState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_stateFile)!);
        // LastObservedUtc only moves forward: a stored 10:03 read when the clock shows 10:00 stays
        // 10:03, keeping the rollback check in ValidateStoredLicenseAsync meaningful.
        if (state.LastObservedUtc < DateTime.UtcNow)
        {
            state.LastObservedUtc = DateTime.UtcNow;
        }
        var json = JsonSerializer.SerializeToUtf8Bytes(state, _jsonOptions);
        var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(json, ProtectionEntropy, System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllText(_stateFile, Convert.ToBase64String(protectedBytes));
    }

    /// <summary>
    /// Recomputed on each access; save and load must see the same Machine.Id or Unprotect fails.
    /// </summary>
    private byte[] ProtectionEntropy => Encoding.UTF8.GetBytes(SuiteCopy.LicenseClientBinding + Machine.Id);

    /// <summary>
    /// Sends both the current and the legacy machine Id in the body of the license request.
    /// </summary>
    private Dictionary<string, object?> BuildDeviceRequest()
    {
        return new Dictionary<string, object?>
        {
            ["deviceId"] = Machine.Id,
            ["deviceId2"] = Machine.LegacyId,
            ["deviceName"] = Machine.DeviceName,
            ["appVersion"] = GetAppVersion()
        };
    }

    private static string GetAppVersion()
    {
        return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? SuiteCopy.VltkAvaloniaVersion;
    }
}
