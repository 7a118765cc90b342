/*
 * Dialog that asks whether a notch is internal, starting with that option selected; Apply copies
 * the radio state into IsInternal and closes with a true result.
 */
using System.Windows;
using System.Windows.Controls;
using PriveVia.Services;

namespace PriveVia;

public partial class NotchDirectionWindow : Window
{
    public bool IsInternal { get; private set; } = true;

    public NotchDirectionWindow()
    {
        InitializeComponent();
        LocalizationService.ApplyToWindow(this);
        InternalRadio.IsChecked = true;
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        IsInternal = InternalRadio.IsChecked == true;
        DialogResult = true;
    }
}
