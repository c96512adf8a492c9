/*
 * Runs startup behind a splash window. It loads the commercial options and, when licensing is
 * enabled, validates the stored license without needing to go online. If that fails, it falls back
 * to expired free mode or to the activation dialog. Next it checks for updates, refusing to
 * continue when the check says a required update is not installed, and downloading and restarting
 * when one is available. Finally it opens the main window. Every await is followed by a
 * HasShutdownStarted check, because closing the splash during a wait shuts the app down.
 */
using System.Windows;
using Velopack;
using VltkControlCenter.Services;
using StringTable = App.Resources.StringTable;

namespace VltkControlCenter;

public partial class App : Application
{
    /// <summary>
    /// These static properties are set during startup and read elsewhere, for example by
    /// ActivationWindow through CommercialOptions.
    /// </summary>
    public static Licensing.CommercialOptions CommercialOptions { get; private set; } = new();
    public static Licensing.LicenseManager? LicenseManager { get; private set; }
    public static bool IsFreeMode { get; internal set; }

    /// <summary>
    /// Forces software rendering for the whole process. It is set in the constructor, before any
    /// window exists.
    /// </summary>
    public App() =>
        System.Windows.Media.RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var splash = new SplashWindow();
        var allowLaunch = false;
        MainWindow = splash;
        splash.Closed += (_, _) => { if (!allowLaunch) Shutdown(); };
        splash.Show();
        // Yielding lets the splash render before the startup work continues.
        await Task.Yield();
        if (Dispatcher.HasShutdownStarted)
        {
            return;
        }
        AppLogger.Log("App_OnStartup");
        try
        {
            splash.ShowStatus("Membaca lisensi");
            Services.AppDataPaths.EnsureMigrated();
            CommercialOptions = Licensing.CommercialOptions.Load();
            if (CommercialOptions.Enabled)
            {
                splash.ShowStatus("Memvalidasi lisensi");
                LicenseManager = new Licensing.LicenseManager(CommercialOptions);
                var validation = await LicenseManager.ValidateStoredLicenseAsync(requireOnline: false);
                if (Dispatcher.HasShutdownStarted)
                {
                    return;
                }
                // The free-mode flag is first taken from the validation state. It can later be
                // turned on by the expired free-mode fallback or by the state after login.
                IsFreeMode = validation.State?.FreeMode == true;
                if (!validation.Allowed)
                {
                    // When validation fails, expired free mode is tried before asking the user to
                    // log in. The reason returned through the out parameter is discarded.
                    if (LicenseManager.CanUseExpiredFreeMode(out _))
                    {
                        IsFreeMode = true;
                    }
                    else
                    {
                        splash.ShowStatus("Menunggu login");
                        var dialog = new ActivationWindow(LicenseManager, validation.Message);
                        // ShowDialog returns true only when the login succeeded, so cancelling or
                        // closing the dialog ends the app.
                        if (dialog.ShowDialog() != true)
                        {
                            Shutdown();
                            return;
                        }
                    }
                }

                // This re-reads the state after a possible login, because the license obtained
                // there may itself be a free-mode license.
                if (LicenseManager.CurrentState?.FreeMode == true)
                {
                    IsFreeMode = true;
                }

                try
                {
                    splash.ShowStatus("Memeriksa update...");
                    var updates = new UpdateService(CommercialOptions);
                    var updateResult = await updates.CheckAsync();
                    if (Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }
                    // When Installed is false, the update is treated as mandatory: the user is
                    // warned and the app exits.
                    if (!updateResult.Installed)
                    {
                        splash.ShowStatus("Update wajib", updateResult.Message);
                        MessageBox.Show(updateResult.Message + "\nAplikasi lama tidak dapat dipakai sebelum diperbarui.", "VLTK Control Center", MessageBoxButton.OK, MessageBoxImage.Warning);
                        Shutdown();
                        return;
                    }
                    if (updateResult.Available && updateResult.Update is not null)
                    {
                        var targetVersion = updateResult.Update.TargetFullRelease.Version;
                        splash.ShowStatus($"Mengunduh v{targetVersion}");
                        // The first callback shows download progress on the splash. The second
                        // sets a status from the string table just before the restart step.
                        await updates.DownloadAndRestartAsync(updateResult.Update, splash.ShowDownloadProgress, () => splash.ShowStatus(StringTable.CachedString339(), null));
                        if (Dispatcher.HasShutdownStarted)
                        {
                            return;
                        }
                    }
                }
                catch (Exception exception)
                {
                    if (Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }
                    await splash.ShowStatus("Update tidak aktif", exception);
                    if (Dispatcher.HasShutdownStarted)
                    {
                        return;
                    }
                }
            }

            splash.ShowStatus("Menyiapkan aplikasi");
            var main = new MainWindow();
            allowLaunch = true;
            MainWindow = main;
            main.Show();
            // The shutdown mode is switched only after the main window is shown, so that from then
            // on closing the main window ends the app.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            splash.Close();
            AppLogger.Log("App_OnStartup_Berhasil");
        }
        catch (Exception exception)
        {
            AppLogger.Log("App_OnStartup_Error", exception);
            MessageBox.Show("Gagal memulai aplikasi:\n\n" + exception.Message + "\n\nCek log di:\n" + AppLogger.PathName, "VLTK Control Center", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }
}
