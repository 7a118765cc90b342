/*
 * Shows the About dialog: it localizes the window, shows the assembly version, and shows either
 * the demo notice or the licensed customer with its status.
 */
using System.Windows;
using PriveVia.Services;

namespace PriveVia;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);
        VersionText.Text = $"{LocalizationService.T("Versione")}: {GetType().Assembly.GetName().Version}";
        var license = LicenseService.Current;
        // In demo mode only the localized label is shown, with no customer or status text.
        LicenseText.Text = license.IsDemo
            ? LocalizationService.T("Modalità DEMO")
            : $"{LocalizationService.T("Licenza attiva")}: {license.Customer} - {LicenseService.GetLicenseStatusText()}";
    }

    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
