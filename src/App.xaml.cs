/*
 * At application startup, exports localized strings as an Android strings.xml file into the native
 * host's support directory.
 */
using System.IO;
using System.Windows;
using PriveVia.Services;

namespace PriveVia;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : System.Windows.Application
{
    protected override void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        // Any failure is ignored, so startup continues.
        try
        {
            LocalizationService.SaveAndroidStringsXml(Path.Combine(NativeHostService.GetSupportDirectory(), "strings.xml"));
        }
        catch
        {
        }
    }
}
