/*
 * Lets the user activate a license. It shows this machine's code for copying and the current
 * license state. A chosen .lic file is installed only after it validates: it is copied over
 * LicenseService.LicensePath, reloaded, and the status text is refreshed.
 */
using System;
using System.IO;
using System.Windows;
using PriveVia.Services;

namespace PriveVia;

public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);
        MachineCodeBox.Text = LicenseService.GetMachineCode();
        ShowLicenseStatus();
    }

    private void ShowLicenseStatus()
    {
        var license = LicenseService.Current;
        // In demo mode the translated license message is shown, which explains why no license is
        // active.
        LicenseStatusText.Text = license.IsDemo
            ? $"{LocalizationService.T("Modalità DEMO")}: {LocalizationService.T(license.Message)}"
            : $"{LocalizationService.T("Licenza attiva")}: {license.Customer} - {LicenseService.GetLicenseStatusText()}";
    }

    private void CopyMachineCode_Click(object sender, RoutedEventArgs e) => Clipboard.SetText(MachineCodeBox.Text);

    private void InstallLicense_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = LocalizationService.T("Licenza PriveVia (*.lic)|*.lic")
        };
        // If the file dialog is cancelled, nothing changes.
        if (dialog.ShowDialog(this) != true)
            return;

        try
        {
            // Si installa solo una licenza valida: una non valida non sostituisce quella in uso.
            var candidate = LicenseService.ValidateLicense(dialog.FileName);
            // A demo result from validation counts as a rejected file: its message is shown and
            // the installed license file is left untouched.
            if (candidate.IsDemo)
            {
                MessageBox.Show(this, LocalizationService.T(candidate.Message), LocalizationService.T("Attivazione licenza"), MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Overwrite is true, so an existing license file is replaced.
            File.Copy(dialog.FileName, LicenseService.LicensePath, true);
            // Reloading makes LicenseService.Current reflect the copied file before the status
            // text is refreshed, and the result is checked again because the load can still end in
            // demo.
            var license = LicenseService.Load();
            ShowLicenseStatus();
            MessageBox.Show(this, license.IsDemo ? LocalizationService.T(license.Message) : LocalizationService.T("Licenza installata."),
                LocalizationService.T("Attivazione licenza"), MessageBoxButton.OK, license.IsDemo ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any exception from validation, the copy or the load is shown as an error message and
            // not rethrown.
            MessageBox.Show(this, ex.Message, LocalizationService.T("Attivazione licenza"), MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
