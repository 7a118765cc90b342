/*
 * Startup window that waits briefly, loads the license, checks for an update and offers to open a
 * download link, shows the license state, waits again, then opens MainWindow and closes itself.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using PriveVia.Services;

namespace PriveVia;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);
        Loaded += SplashWindow_Loaded;
    }

    private async void SplashWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The two 1200 ms waits keep the splash visible for at least 2.4 seconds, plus the update
        // check.
        await Task.Delay(1200);

        var lic = LicenseService.Load();

        var latest = await UpdateService.CheckForUpdates();
        // A non-null result is the newer version, shown in the message; No is the default button.
        if (latest != null)
        {
            var answer = MessageBox.Show(string.Format(LocalizationService.T("È disponibile la versione {0}. Vuoi aprire il link per scaricarla?"), latest), LocalizationService.T("Aggiornamento disponibile"), MessageBoxButton.YesNo, MessageBoxImage.Information, MessageBoxResult.No);
            if (answer == MessageBoxResult.Yes)
            {
                // UseShellExecute lets the shell open the link in the default browser; any failure
                // shows a warning instead.
                try { Process.Start(new ProcessStartInfo { FileName = "https://www.vendor-downloads.example/downloads/PriveVia-Demo-Setup-x64.exe", UseShellExecute = true }); }
                catch { MessageBox.Show(LocalizationService.T("Impossibile aprire il link per il download."), LocalizationService.T("Aggiornamento disponibile"), MessageBoxButton.OK, MessageBoxImage.Warning); }
            }
        }

        if (lic.IsDemo)
            LicenseText.Text = LocalizationService.T("Modalità DEMO");
        else
            LicenseText.Text = $"{LocalizationService.T("Licenza attiva")}: {lic.Customer} - {LicenseService.GetLicenseStatusText()}";

        await Task.Delay(1200);
        // La finestra principale dell'applicazione è MainWindow, non lo splash che si chiude (Stampa A4, PDF).
        var mainWindow = new MainWindow();
        Application.Current.MainWindow = mainWindow;
        // Showing the new window before closing the splash keeps one window open throughout the
        // switch.
        mainWindow.Show();
        Close();
    }
}
