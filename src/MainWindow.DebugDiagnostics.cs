/*
 * Gates debug-only UI on the window's settings: a specific diagnostic flag counts only while the
 * master debug setting is on, and null settings read as disabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveVia.Services;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow : Window
{
    private bool IsDebugDiagnosticsEnabled831()
    {
        return _settings?.EnableDebugDiagnostics == true;
    }

    private bool IsNestingDiagnosticLoggingEnabled831()
    {
        // The master switch is checked first, so turning it off silences nesting logs even when
        // their own setting stays true.
        return IsDebugDiagnosticsEnabled831() && _settings?.ShowNestingDiagnosticLogs == true;
    }

    private bool IsCollisionDebugOverlayEnabled831()
    {
        return IsDebugDiagnosticsEnabled831() && _settings?.ShowCollisionDebugOverlay == true;
    }

    private bool IsCollisionDebugTextEnabled831()
    {
        return IsDebugDiagnosticsEnabled831() && _settings?.ShowCollisionDebugText == true;
    }

    private void UpdateDebugUiVisibility831()
    {
        // Any exception while toggling the panel is caught and ignored, leaving the visibility as
        // it was.
        try
        {
            if (DeepNestDebugToolsPanel != null)
                DeepNestDebugToolsPanel.Visibility = IsDebugDiagnosticsEnabled831() ? Visibility.Visible : Visibility.Collapsed;
        }
        catch
        {
        }
    }

    private void UpdateDirectionLegendVisibility()
    {
        // The legend shows only when pieces are colored by direction and cut arrows are drawn
        // together.
        DirectionLegendBox.Visibility = (_settings.ColorPiecesByDirection &&
                                        _settings.ShowCutDirectionArrows)
            ? Visibility.Visible
            : Visibility.Collapsed;
    }
}
