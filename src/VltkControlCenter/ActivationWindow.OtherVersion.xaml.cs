/*
 * Drives an activation dialog. It prefills the customer name, sends the typed credentials to
 * LicenseManager.LoginAsync and closes with a true result once login is allowed. It also checks
 * for updates through UpdateService and asks before downloading and restarting. Progress and
 * errors go to the same status box, and the login button is disabled while either async action
 * runs.
 */
using System.Diagnostics;
using System.Windows;
using App.Resources;
using VltkControlCenter.Licensing;
using VltkControlCenter.Services;

namespace VltkControlCenter;

public partial class ActivationWindow : Window
{
    private readonly LicenseManager _licenseManager;
    private readonly UpdateService _updateService;

    public ActivationWindow(LicenseManager licenseManager, string initialMessage)
    {
        InitializeComponent();
        _licenseManager = licenseManager;
        _updateService = new UpdateService(App.CommercialOptions);
        // Falls back to a table string when there is no current state or no stored name.
        usernameBox.Text = licenseManager.CurrentState?.CustomerName ?? StringTable.CachedString15();
        statusTextBox.Text = initialMessage;
    }

    private void OpenPurchase(object sender, RoutedEventArgs e)
    {
        Process.Start(new ProcessStartInfo(StringTable.CachedString16()) { UseShellExecute = true });
    }

    private void CopyMessage(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(statusTextBox.Text))
        {
            return;
        }

        Clipboard.SetText(statusTextBox.Text);
    }

    private async void ActivateAsync(object sender, RoutedEventArgs e)
    {
        loginButton.IsEnabled = false;
        statusTextBox.Text = StringTable.CachedString316();
        LicenseValidation result = await _licenseManager.LoginAsync(usernameBox.Text, passwordBox.Password);
        // The password is cleared after every attempt, whether or not it succeeded.
        passwordBox.Clear();
        loginButton.IsEnabled = true;
        statusTextBox.Text = result.Message;

        if (result.Allowed)
        {
            // Setting DialogResult to true closes a window shown with ShowDialog and gives the
            // caller that result.
            DialogResult = true;
        }
    }

    private async void CheckUpdatesAsync(object sender, RoutedEventArgs e)
    {
        checkUpdatesButton.IsEnabled = false;
        loginButton.IsEnabled = false;
        statusTextBox.Text = StringTable.CachedString317();

        try
        {
            UpdateCheckResult result = await _updateService.CheckAsync();
            statusTextBox.Text = result.Message;
            if (result.Available && result.Update is not null)
            {
                var install = MessageBoxResult.Yes == System.Windows.MessageBox.Show(result.Message + StringTable.CachedString318(), StringTable.CachedString319(), MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (install)
                {
                    // Dispatcher.Invoke runs each progress update of the status text on the
                    // window's UI thread.
                    await _updateService.DownloadAndRestartAsync(result.Update, percent => Dispatcher.Invoke(() => statusTextBox.Text = StringTable.CachedString314() + percent + StringTable.CachedString315()));
                }
            }
        }
        catch (Exception ex)
        {
            statusTextBox.Text = StringTable.CachedString320() + Describe(ex);
        }
        finally
        {
            // Runs even when the check or the download throws, so both buttons are always
            // re-enabled.
            checkUpdatesButton.IsEnabled = true;
            loginButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Walks the InnerException chain and keeps non-blank, trimmed messages, skipping identical
    /// repeats. For example, an outer "A" wrapping an inner "A" gives one "A".
    /// </summary>
    private static string Describe(Exception exception)
    {
        var messages = new List<string>();
        Exception? current = exception;
        // Stops once six messages have been collected or the chain ends.
        while (current is not null && messages.Count < 6)
        {
            if (!string.IsNullOrWhiteSpace(current.Message) && !messages.Contains(current.Message))
            {
                messages.Add(current.Message.Trim());
            }

            current = current.InnerException;
        }

        return string.Join(StringTable.CachedString17(), messages);
    }

    private void CloseWindow(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
