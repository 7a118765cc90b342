/*
 * Shows nesting options prefilled from the stored application settings. On Start it turns the
 * entered text and the rotation choice into the public Options object. Values are parsed with
 * fallbacks, clamped to their minimums, and written back through AppSettings.Save. Cancel leaves
 * Options as the fresh instance it was created with.
 */
using PriveVia.Models;
using PriveVia.Services;
using System.Globalization;
using System.Windows;

namespace PriveVia;

public partial class NestingOptionsWindow : Window
{
    public NestingOptions Options { get; private set; } = new();

    public NestingOptionsWindow()
    {
        InitializeComponent();
        LoadDefaultsFromIni();
        LocalizationService.ApplyToWindow(this);
    }

    private void LoadDefaultsFromIni()
    {
        var settings = AppSettings.Load();
        ThinkingTimeBox.Text = settings.NestingThinkingTimeSeconds.ToString(CultureInfo.InvariantCulture);
        BufferBox.Text = settings.NestingBufferMm.ToString(CultureInfo.InvariantCulture);
        // Only an exact 0, 90 or 180 checks a radio; any other stored value, such as 45, leaves
        // all three unchecked, and the block below then selects 180.
        Rotate0Radio.IsChecked = settings.NestingRotationModeDegrees == 0;
        Rotate90Radio.IsChecked = settings.NestingRotationModeDegrees == 90;
        Rotate180Radio.IsChecked = settings.NestingRotationModeDegrees == 180;
        if (Rotate0Radio.IsChecked != true &&
            Rotate90Radio.IsChecked != true &&
            Rotate180Radio.IsChecked != true)
        {
            Rotate180Radio.IsChecked = true;
        }
    }

    private void Start_Click(object sender, RoutedEventArgs e)
    {
        // Unparseable text falls back to 10 seconds and a 5 mm buffer.
        Options.ThinkingTimeSeconds = ParseDouble(ThinkingTimeBox.Text, 10);
        Options.BufferMm = ParseDouble(BufferBox.Text, 5);

        if (Rotate90Radio.IsChecked == true)
        {
            Options.RotationModeDegrees = 90;
        }
        else if (Rotate180Radio.IsChecked == true)
        {
            Options.RotationModeDegrees = 180;
        }
        else
        {
            Options.RotationModeDegrees = 0;
        }

        // The thinking time has a minimum of one second, so 0.5 becomes 1, and a negative buffer
        // becomes 0.
        if (Options.ThinkingTimeSeconds < 1)
        {
            Options.ThinkingTimeSeconds = 1;
        }

        if (Options.BufferMm < 0)
        {
            Options.BufferMm = 0;
        }
        // Settings are loaded again and only the three nesting values are replaced before saving,
        // so the stored values match what Options now holds.
        var settings = AppSettings.Load();
        settings.NestingThinkingTimeSeconds = Options.ThinkingTimeSeconds;
        settings.NestingRotationModeDegrees = Options.RotationModeDegrees;
        settings.NestingBufferMm = Options.BufferMm;
        settings.Save();

        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Accepts either a comma or a dot as the decimal separator and returns the fallback for empty
    /// or invalid text.
    /// </summary>
    private static double ParseDouble(string text, double fallback)
    {
        return double.TryParse(text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }
}
