/*
 * Modal dialog that displays one measured distance in millimetres and closes with a true result on
 * OK.
 */
using System.Windows;

namespace PriveVia;

public partial class MeasurementResultWindow : Window
{
    public MeasurementResultWindow(double distanceMm)
    {
        InitializeComponent();
        Services.LocalizationService.ApplyToWindow(this);
        // The 0.### format keeps at most three decimals and drops trailing zeros, so 3.14159 shows
        // as 3.142 mm and 12.5 as 12.5 mm.
        DistanceText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture, "{0:0.###} mm", distanceMm);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
