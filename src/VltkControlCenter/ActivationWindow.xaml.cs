/*
 * Shows a login dialog that checks a customer name and password through the license manager, and
 * can also check for and install an update. A successful login sets DialogResult to true, which
 * closes the dialog and reports success to whoever opened it. The Close button sets it to false.
 * The update flow disables both buttons while it runs, asks before installing, and reports
 * download percentages through Progress. Failures are shown as a chain of exception messages.
 */
using System.Windows;

namespace VltkControlCenter;

public partial class ActivationWindow : Window
{
    private readonly Licensing.LicenseManager licenseManager;
    private readonly Services.UpdateService updateService;

    public ActivationWindow(Licensing.LicenseManager licenseManager, string initialMessage)
    {
        InitializeComponent();
        this.licenseManager = licenseManager;
        // The update service is built from the app-wide static options, so App.CommercialOptions
        // must already be loaded before this window is created.
        updateService = new Services.UpdateService(App.CommercialOptions);
        CustomerNameBox.Text = licenseManager.CurrentState?.CustomerName ?? string.Empty;
        StatusBox.Text = initialMessage;
    }

    private void Register_Click(object sender, RoutedEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(App.CommercialOptions.PurchaseUrl) { UseShellExecute = true });
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(StatusBox.Text))
        {
            return;
        }

        Clipboard.SetText(StatusBox.Text);
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        LoginButton.IsEnabled = false;
        StatusBox.Text = "Memvalidasi lisensi...";

        var result = await licenseManager.LoginAsync(CustomerNameBox.Text, PasswordInput.Password);
        // The password box is cleared whether or not the login succeeded, so a rejected password
        // has to be typed again.
        PasswordInput.Clear();
        LoginButton.IsEnabled = true;
        StatusBox.Text = result.Message;
        if (result.Allowed)
        {
            DialogResult = true;
        }
    }

    private async void Update_Click(object sender, RoutedEventArgs e)
    {
        CheckUpdateButton.IsEnabled = false;
        LoginButton.IsEnabled = false;
        StatusBox.Text = "Memeriksa update...";

        try
        {
            var result = await updateService.CheckAsync();
            StatusBox.Text = result.Message;
            // The method stops here when no update is available, or when the result carries no
            // update object to install.
            if (!result.Available || result.Update is null)
            {
                return;
            }

            if (MessageBox.Show(result.Message + " Pasang update sekarang?", "VLTK Control Center", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            await updateService.DownloadAndRestartAsync(result.Update, Progress);
        }
        catch (Exception exception)
        {
            StatusBox.Text = "Gagal mengakses update: " + ExceptionDetails(exception);
        }
        finally
        {
            CheckUpdateButton.IsEnabled = true;
            LoginButton.IsEnabled = true;
        }
    }

    private void Progress(int percent)
    {
        // Dispatcher.Invoke is used because the update service may report progress from a thread
        // other than the UI thread.
        Dispatcher.Invoke(() => StatusBox.Text = $"Mengunduh update {percent}%...");
    }

    private static string ExceptionDetails(Exception exception)
    {
        var details = new List<string>();
        // This walks the InnerException chain and keeps at most six non-blank, distinct messages.
        // For example, an outer "A" wrapping "A", which wraps "B", gives "A | B".
        for (var current = exception; current is not null && details.Count < 6; current = current.InnerException!)
        {
            if (!string.IsNullOrWhiteSpace(current.Message) && !details.Contains(current.Message))
            {
                details.Add(current.Message.Trim());
            }
        }

        return string.Join(" | ", details);
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
