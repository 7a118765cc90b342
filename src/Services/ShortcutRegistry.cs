/*
 * Declares the fixed catalogue of configurable commands and reconciles it with the gestures that
 * AppSettings.Shortcuts keeps by command id. EnsureDefaults writes a default only for ids the
 * settings lack. GetGesture reads back what the settings hold and falls back to the catalogue's
 * default. Gestures are plain text in the form that ShortcutManager.NormalizeGestureText produces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveVia.Services
{
    /// <summary>
    /// Immutable description of one command: the id that keys the settings dictionary, the section
    /// and name shown for it, and the gesture used when the settings have none.
    /// </summary>
    public sealed class ShortcutDefinition
    {
        /// <summary>
        /// Values are stored as given, with no check for null or blank text.
        /// </summary>
        public ShortcutDefinition(string id, string section, string name, string defaultGesture)
        {
            Id = id;
            Section = section;
            Name = name;
            DefaultGesture = defaultGesture;
        }

        public string Id { get; }
        public string Section { get; }
        public string Name { get; }
        public string DefaultGesture { get; }
    }

    /// <summary>
    /// Elenco dei comandi rapidi configurabili: id, sezione, nome e combinazione predefinita.
    /// Gli id sono quelli dei comandi di MainWindow.GetShortcutActions.
    /// </summary>
    public static class ShortcutRegistry
    {
        /// <summary>
        /// Defaults are already in canonical order (Ctrl, Shift, Alt, then the key), and no two are
        /// equal. Pairs such as "Delete" and "Shift+Delete" stay distinct because IsPressed demands
        /// the exact set of modifiers. If an id were listed twice, the first entry's default would
        /// win, since EnsureDefaults skips ids that are already present.
        /// </summary>
        public static IReadOnlyList<ShortcutDefinition> All { get; } = new[]
        {
            new ShortcutDefinition("OpenFile", "File", "Apri", "Ctrl+O"),
            new ShortcutDefinition("ExportFile", "File", "Esporta ISO", "Ctrl+E"),
            new ShortcutDefinition("Options", "Strumenti", "Opzioni", "Ctrl+P"),
            new ShortcutDefinition("Undo", "Modifica", "Annulla", "Ctrl+Z"),
            new ShortcutDefinition("Redo", "Modifica", "Ripeti", "Ctrl+Y"),
            new ShortcutDefinition("CancelMode", "Modifica", "Annulla funzione attiva", "Escape"),
            new ShortcutDefinition("DeleteSelected", "Modifica", "Elimina selezione", "Delete"),
            new ShortcutDefinition("ReturnSelectedPieceToShelf", "Modifica", "Riporta il pezzo nell'appoggio materasso", "Ctrl+R"),
            new ShortcutDefinition("DuplicateSelectedPiece", "Modifica", "Duplica pezzo", "Ctrl+D"),
            new ShortcutDefinition("LockSelectedPiece", "Modifica", "Blocca pezzo", "Ctrl+L"),
            new ShortcutDefinition("UnlockSelectedPiece", "Modifica", "Sblocca pezzo", "Ctrl+Shift+L"),
            new ShortcutDefinition("RotateSelectedPiece", "Modifica", "Ruota pezzo", "R"),
            new ShortcutDefinition("Measure", "Strumenti", "Misura", "M"),
            new ShortcutDefinition("ZoomFit", "Vista", "Zoom tutto", "F"),
            new ShortcutDefinition("ZoomWindow", "Vista", "Zoom finestra", "W"),
            new ShortcutDefinition("AutoSpread", "Nesting", "Distanzia pezzi", "Ctrl+Shift+A"),
            new ShortcutDefinition("CheckCollisions", "Nesting", "Controlla collisioni", "F5"),
            new ShortcutDefinition("AddNotch", "Tacche", "Aggiungi tacca", "N"),
            new ShortcutDefinition("DeleteSelectedNotch", "Tacche", "Elimina tacca selezionata", "Shift+Delete"),
            new ShortcutDefinition("AddHole", "Fori", "Foro al centro del pezzo", "H"),
            new ShortcutDefinition("SimplifySelectedPiece", "Modifica", "Semplifica pezzo", "S"),
            new ShortcutDefinition("SimplifyAllPieces", "Modifica", "Semplifica tutti i pezzi", "Ctrl+Shift+S"),
            new ShortcutDefinition("ReverseSelectedPiece", "Modifica", "Inverti verso pezzo", "V"),
            new ShortcutDefinition("ReverseAllPieces", "Modifica", "Inverti verso di tutti i pezzi", "Ctrl+Shift+V"),
            new ShortcutDefinition("ChangeStartPoint", "Modifica", "Cambia punto di start", "P"),
            new ShortcutDefinition("SplitPieceMode", "Modifica", "Taglia pezzo", "X"),
            new ShortcutDefinition("InsertPoint", "Modifica", "Inserisci punto", "I"),
            new ShortcutDefinition("DisableSegmentMode", "Modifica", "Disattiva segmento", "T"),
            new ShortcutDefinition("ApplyCommonLineCut", "Modifica", "Taglio linea comune", "C"),
            new ShortcutDefinition("ApplyButterflyCut", "Modifica", "Applica taglio a farfalla", "B"),
            new ShortcutDefinition("ApplyButterflyCutAll", "Modifica", "Applica taglio a farfalla su tutti i pezzi", "Ctrl+B"),
            new ShortcutDefinition("DisableButterfly", "Modifica", "Disattiva farfalla", "Shift+B"),
            new ShortcutDefinition("DisableButterflyAll", "Modifica", "Disattiva farfalla su tutti i pezzi", "Ctrl+Shift+B")
        };

        /// <summary>Aggiunge le scorciatoie mancanti senza toccare quelle personalizzate.</summary>
        public static void EnsureDefaults(AppSettings settings)
        {
            // Ids in the settings that the catalogue does not list are neither removed nor
            // changed.
            foreach (var shortcut in All)
            {
                // A stored value is kept even when it is an empty string, so a cleared gesture
                // stays cleared.
                if (!settings.Shortcuts.ContainsKey(shortcut.Id))
                    settings.Shortcuts[shortcut.Id] = shortcut.DefaultGesture;
            }
        }

        public static string GetGesture(AppSettings settings, string id)
        {
            // The stored text is returned as saved, without being normalized.
            if (settings.Shortcuts.TryGetValue(id, out var gesture))
                return gesture;

            // An id missing from both the settings and the catalogue gives an empty string, which
            // IsPressed treats as never pressed.
            return All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.DefaultGesture ?? string.Empty;
        }
    }
}
