/*
 * Dialog for a V notch's depth, width and internal flag: it seeds the boxes from the constructor
 * arguments, and Apply validates them, stores them in the properties and sets DialogResult to
 * true, so callers should read the properties only after ShowDialog returns true.
 */
using System;
using System.Globalization;
using System.Windows;
using PriveVia.Services;

namespace PriveVia;

public partial class VNotchEditWindow : Window
{
    public double DepthMm { get; private set; }
    public double WidthMm { get; private set; }
    public bool IsInternal { get; private set; }

    public VNotchEditWindow(double depthMm, double widthMm, bool isInternal)
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);

        // Values are raised to at least 0.01 and shown with up to three decimals, so 2.34567 shows
        // as "2.346" and 0 as "0.01".
        DepthBox.Text = Math.Max(0.01, depthMm).ToString("0.###", CultureInfo.InvariantCulture);
        WidthBox.Text = Math.Max(0.01, widthMm).ToString("0.###", CultureInfo.InvariantCulture);
        InternalBox.IsChecked = isInternal;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        // On invalid input the dialog stays open and the properties keep their previous values.
        if (!TryReadPositive(DepthBox.Text, out double depth) || !TryReadPositive(WidthBox.Text, out double width))
        {
            MessageBox.Show(this, LocalizationService.T("Inserire altezza e larghezza della V maggiori di zero."), LocalizationService.T("Modifica tacca a V"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DepthMm = depth;
        WidthMm = width;
        IsInternal = InternalBox.IsChecked == true;
        DialogResult = true;
    }

    private static bool TryReadPositive(string text, out double value)
    {
        // The current culture is tried first, then the invariant one, so "2.5" still parses where
        // the comma is the decimal separator; NaN, infinity, zero and negatives are rejected.
        bool ok = double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value)
               || double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        return ok && double.IsFinite(value) && value > 0.0;
    }
}
