/*
 * Runs the startup sequence: it migrates app data and loads commercial options, and when those are
 * enabled it gates launch on a stored license check, an activation dialog and an update check
 * before showing the main window. License outcomes set the shared static IsFreeMode flag. Each
 * shutdown path returns early, so no window opens.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using VltkControlCenter.Licensing;
using VltkControlCenter.Services;

namespace VltkControlCenter;

public partial class App : Application
{
    public static CommercialOptions CommercialOptions { get; private set; } = new();
    public static LicenseManager? LicenseManager { get; private set; }
    public static bool IsFreeMode { get; internal set; }

    public App()
    {
        // Forces software rendering for the whole process; it is set in the constructor so it
        // applies before any window exists.
        RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppDataPaths.EnsureMigrated();
        CommercialOptions = CommercialOptions.Load();
        if (CommercialOptions.Enabled)
        {
            LicenseManager = new LicenseManager(CommercialOptions);
            var validation = await LicenseManager.ValidateStoredLicenseAsync(default, true);
            // Free mode can come from the stored state even when validation passes; an expired
            // license can still fall back to free mode below.
            IsFreeMode = validation.State?.FreeMode == true;
            if (!validation.Allowed)
            {
                if (LicenseManager.CanUseExpiredFreeMode(out _))
                {
                    IsFreeMode = true;
                }
                else
                {
                    var activation = new ActivationWindow(LicenseManager, validation.Message);
                    if (activation.ShowDialog() != true)
                    {
                        Shutdown();
                        return;
                    }
                }
            }
            // Checked again after the dialog path, because CurrentState can differ from the
            // earlier validation result.
            if (LicenseManager.CurrentState?.FreeMode == true)
            {
                IsFreeMode = true;
            }

            try
            {
                var updateService = new UpdateService(CommercialOptions);
                var update = await updateService.CheckAsync();
                // A result that reports no installed update stops startup here with a warning.
                if (!update.Installed)
                {
                    MessageBox.Show(update.Message + "\nThe update will retry on the next launch.", "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
                    Shutdown();
                    return;
                }
                if (update.Available && update.Update != null)
                {
                    await updateService.DownloadAndRestartAsync(update.Update, _ => { });
                }
            }
            catch (Exception ex)
            {
                // Any exception from the check or the download is only reported, and startup goes
                // on to the main window.
                MessageBox.Show("Update check failed: " + ex.Message, "Updates", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        // Closing the main window then ends the application.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
    }
}
