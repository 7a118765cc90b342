using System;
using System.IO;

namespace PriveVia.Services;

/// <summary>
/// Cartelle del programma sul PC che lo ospita, accanto a impostazioni e licenza.
/// </summary>
public static class NativeHostService
{
    public static string GetSupportDirectory()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "CyvaZo",
            "PriveVia",
            "Support");

        Directory.CreateDirectory(folder);
        return folder;
    }
}
