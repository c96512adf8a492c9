namespace VltkControlCenter.Licensing;

/// <summary>
/// Texts and API names that LicenseManager uses. API paths are relative, so they resolve under
/// CommercialOptions.ApiBaseUrl.
/// </summary>
internal static class SuiteCopy
{
    /// <summary>
    /// The stored licence state is looked up under this exact file name.
    /// </summary>
    public const string LicenseStateFileName = "license_state.dat";
    public const string AccountLoginApi = "api/account/login";
    /// <summary>
    /// Must match, character for character, the property name in the server's login response.
    /// </summary>
    public const string AccountSessionTokenProperty = "sessionToken";
    public const string AccountObtainLicenseApi = "api/account/license";
    public const string AccountDeviceHeartbeatApi = "api/license/heartbeat";
    public const string AccountLogoutApi = "api/account/logout";
    /// <summary>
    /// Authorization scheme name placed before the session token.
    /// </summary>
    public const string AuthBearer = "Bearer";
    public const string AccountErrorProperty = "error";
    public const string RequestFailedMessage = "Permintaan ke server gagal.";
    public const string LicenseVerificationFailedMessage = "Verifikasi lisensi gagal.";
    public const string LicenseValidatedMessage = "Lisensi berhasil divalidasi.";
    public const string ServerUnreachableFallbackMessage = "Server lisensi tidak dapat dihubungi. Periksa koneksi internet.";
    public const string PleaseLoginAgainMessage = "Silakan login kembali.";
    public const string LicenseMachineMismatchMessage = "Lisensi tersimpan bukan untuk perangkat ini. Silakan login kembali.";
    /// <summary>
    /// Shown when the system clock is found earlier than at the last validation.
    /// </summary>
    public const string LicenseRequiresNativeValidationMessage = "Jam sistem mundur sejak validasi terakhir. Silakan login kembali.";
    public const string LicenseValidationFailedMessage = "Validasi lisensi gagal.";
    public const string LicenseReverifiedMessage = "Lisensi berhasil diverifikasi ulang.";
    public const string LicenseOnlineReverificationRequiredMessage = "Lisensi harus diverifikasi ulang secara online. Periksa koneksi internet.";
    /// <summary>
    /// Built as prefix + lease date + LeaseValidUntilLabel. The trailing and leading spaces keep
    /// the words apart, e.g. "...offline sampai " + date + " (batas lease).".
    /// </summary>
    public const string LicenseAccountHeartbeatOfflineMessage = "Server lisensi tidak dapat dihubungi; mode offline sampai ";
    public const string LeaseValidUntilLabel = " (batas lease).";
    public const string FreeModeNotAvailableMessage = "Mode gratis tidak tersedia untuk lisensi ini.";
    public const string FreeModeMessage = "Lisensi sudah berakhir; aplikasi berjalan dalam mode gratis.";
    /// <summary>
    /// Licence keys starting with this text are treated as trial keys.
    /// </summary>
    public const string VltkTrialPrefix = "TRIAL-";
    public const string InnerExceptionSeparator = " | ";
    // Prefix of the DPAPI entropy for the stored licence state.
    public const string LicenseClientBinding = "VltkControlCenter.Licensing:";
    // App version sent to the server when the assembly carries none.
    public const string VltkAvaloniaVersion = "1.0.0";
}
