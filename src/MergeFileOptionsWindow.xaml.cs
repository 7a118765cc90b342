/*
 * Modal dialog that collects a buffer in millimetres and a horizontal or vertical append choice.
 * Callers read BufferMm and AppendHorizontal after a true DialogResult.
 */
using System.Globalization;
using System.Windows;

namespace PriveVia;

public partial class MergeFileOptionsWindow : Window
{
    public double BufferMm { get; private set; }
    public bool AppendHorizontal { get; private set; } = true;

    public MergeFileOptionsWindow()
    {
        InitializeComponent();
        Services.LocalizationService.ApplyToWindow(this);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Any state other than the right radio being checked, including unset, means vertical.
        AppendHorizontal = RightRadio.IsChecked == true;

        // A comma is turned into a dot so that both 2,5 and 2.5 parse as 2.5 under the invariant
        // culture.
        if (!double.TryParse(BufferBox.Text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var buffer))
        {
            MessageBox.Show(
                Services.LocalizationService.T("Buffer non valido."),
                Services.LocalizationService.T("Unione file"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            // Returning without setting DialogResult keeps the dialog open so the user can correct
            // the value.
            return;
        }

        BufferMm = buffer;

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
