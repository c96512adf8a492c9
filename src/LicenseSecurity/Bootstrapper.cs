/*
 * Runs Velopack's update hooks, then allows only one running copy of the program through a named
 * mutex, then creates and runs the WPF application. Before an update is applied, critical files
 * are migrated and a config backup is made. After an update, the migration runs again. A second
 * copy shows an information box and exits.
 */
using System;
using System.Threading;
using System.Windows;
using App.Resources;
using VltkControlCenter.Services;
using Velopack;

namespace LicenseSecurity;

internal static class Bootstrapper
{
    [STAThread]
    public static void Main()
    {
        // Velopack hooks must run early, before WPF initialisation.
        VelopackApp.Build()
            .OnBeforeUpdateFastCallback(v =>
            {
                AppDataPaths.MigrateCriticalFiles();
                AppDataPaths.CreateConfigBackup(StringTable.CachedString401());
            })
            .OnAfterUpdateFastCallback(v =>
            {
                AppDataPaths.MigrateCriticalFiles();
            })
            .Run();

        // With initiallyOwned true, the first process holds the mutex. The using declaration keeps
        // it held until Main returns after app.Run, so any later launch sees isFirstInstance as
        // false.
        using var mutex = new Mutex(true, StringTable.CachedString121(), out var isFirstInstance);
        if (!isFirstInstance)
        {
            MessageBox.Show(StringTable.CachedString122(), StringTable.CachedString123(),
                MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var app = new VltkControlCenter.App();
        app.InitializeComponent();
        app.Run();
    }
}
