/*
 * Turns typed key combinations into one canonical text and checks a WPF key event against it.
 * NormalizeGestureText is the single parser: IsPressed normalizes first and then splits the
 * canonical form on '+', so both sides agree on modifier names and order. IsTextInputFocused
 * stands apart and reports whether keyboard focus is in a control that takes typed text.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace PriveVia.Services
{
    /// <summary>
    /// Testo delle combinazioni ("Ctrl+Shift+L") e confronto con il tasto premuto.
    /// </summary>
    public static class ShortcutManager
    {
        public static string NormalizeGestureText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return string.Empty;

            var parts = text.Split('+', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length == 0)
                return string.Empty;

            bool ctrl = false, shift = false, alt = false;
            // Every part but the last is a modifier; unknown words are dropped, and order or
            // repetition does not matter, so "shift+ctrl+esc" becomes "Ctrl+Shift+Escape".
            foreach (var part in parts.Take(parts.Length - 1))
            {
                switch (part.ToUpperInvariant())
                {
                    case "CTRL":
                    case "CONTROL":
                        ctrl = true;
                        break;
                    case "SHIFT":
                    case "MAIUSC":
                        shift = true;
                        break;
                    case "ALT":
                        alt = true;
                        break;
                }
            }

            string key = parts[^1];
            // Other keys only get their first letter raised: "f5" gives "F5" and "pagedown" gives
            // "Pagedown", which the case-insensitive parse in IsPressed still maps to a key.
            key = key.ToUpperInvariant() switch
            {
                "ESC" => "Escape",
                "DEL" or "CANC" => "Delete",
                _ => key.Length == 1 ? key.ToUpperInvariant() : char.ToUpperInvariant(key[0]) + key.Substring(1)
            };

            return (ctrl ? "Ctrl+" : string.Empty) + (shift ? "Shift+" : string.Empty) + (alt ? "Alt+" : string.Empty) + key;
        }

        public static bool IsPressed(KeyEventArgs e, string? gesture)
        {
            var normalized = NormalizeGestureText(gesture);
            if (normalized.Length == 0)
                return false;

            var parts = normalized.Split('+');
            var keyText = parts[^1];
            // A lone digit maps to the main-row key, so "5" becomes Key.D5 and not a numeric-pad
            // key.
            if (keyText.Length == 1 && char.IsDigit(keyText[0]))
                keyText = "D" + keyText;

            if (!Enum.TryParse(keyText, true, out Key key))
                return false;

            // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
            var pressed = e.Key == Key.System ? e.SystemKey : e.Key;
            if (pressed != key)
                return false;

            var modifiers = ModifierKeys.None;
            if (parts.Contains("Ctrl")) modifiers |= ModifierKeys.Control;
            if (parts.Contains("Shift")) modifiers |= ModifierKeys.Shift;
            if (parts.Contains("Alt")) modifiers |= ModifierKeys.Alt;

            // The modifiers must match exactly, so pressing Shift+Delete does not also fire the
            // plain Delete gesture.
            return (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift | ModifierKeys.Alt)) == modifiers;
        }

        public static bool IsTextInputFocused()
        {
            return Keyboard.FocusedElement is TextBoxBase or PasswordBox
                || Keyboard.FocusedElement is ComboBox { IsEditable: true };
        }
    }
}
