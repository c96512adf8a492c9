/*
 * Wraps Velopack's UpdateManager to check for, download and apply updates from the configured URL
 * and channel. The manager exists only when UpdateUrl parses as an absolute URI; without it
 * CheckAsync reports no update and DownloadAndRestartAsync throws. DownloadAndRestartAsync takes
 * the UpdateInfo that CheckAsync returned when Available was true.
 */
using System;
using System.Threading.Tasks;
using Velopack;
using VltkControlCenter.Licensing;

namespace VltkControlCenter.Services
{
    /// <summary>
    /// Installed is false both when no manager exists and when the app runs outside an installed
    /// copy; Update is set only when Available is true.
    /// </summary>
    public sealed record UpdateCheckResult(bool Available, bool Installed, string Message, UpdateInfo? Update = null);

    public sealed class UpdateService
    {
        private readonly UpdateManager? _manager;

        public UpdateService(CommercialOptions options)
        {
            // A relative or invalid URL leaves _manager null rather than throwing.
            if (!Uri.TryCreate(options.UpdateUrl, UriKind.Absolute, out _))
                return;
            _manager = new UpdateManager(
                options.UpdateUrl,
                new UpdateOptions
                {
                    ExplicitChannel = string.IsNullOrWhiteSpace(options.Channel) ? null : options.Channel
                });
        }

        public async Task<UpdateCheckResult> CheckAsync()
        {
            if (_manager is null)
                return new UpdateCheckResult(false, false, "Update URL tanımlı değil; sessiz kanal bekleniyor.");
            // Returns before any network check when the app is not an installed copy.
            if (!_manager.IsInstalled)
                return new UpdateCheckResult(false, false, "Güncelleme SADECE kurulu sürümde çalışır; geliştirici (dotnet run) build'inde güncelleme denetimi/indirme tamamen devre dışı.");

            var update = await _manager.CheckForUpdatesAsync();
            if (update is null)
                return new UpdateCheckResult(false, true, "Bu sürüm güncel.");
            return new UpdateCheckResult(
                true,
                true,
                $"Yeni sürüm {update.TargetFullRelease.Version} indiriliyor; yükleme başlatılacak.",
                update);
        }

        public async Task DownloadAndRestartAsync(UpdateInfo update, Action<int> progress, Action? beforeRestart = null)
        {
            if (_manager is null)
                throw new InvalidOperationException("Update URL tanımlı değil.");

            // The migration and a "pre-update" config backup run before the download, so user
            // settings are copied aside before any files change.
            AppDataPaths.EnsureMigrated();
            AppDataPaths.CreateConfigBackup("pre-update");
            await _manager.DownloadUpdatesAsync(update, progress);
            // Runs after the download finishes and just before the update is applied and the app
            // restarts.
            beforeRestart?.Invoke();
            _manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
    }
}
