using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveVia.Services
{
    public sealed class ShortcutDefinition
    {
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
        public static IReadOnlyList<ShortcutDefinition> All { get; } = new[]
        {
            new ShortcutDefinition("OpenFile", "File", "Apri file", "Ctrl+O"),
            new ShortcutDefinition("ExportFile", "File", "Esporta ISO", "Ctrl+E"),
            new ShortcutDefinition("Options", "File", "Opzioni", "Ctrl+P"),
            new ShortcutDefinition("Undo", "Modifica", "Annulla", "Ctrl+Z"),
            new ShortcutDefinition("Redo", "Modifica", "Ripeti", "Ctrl+Y"),
            new ShortcutDefinition("CancelMode", "Modifica", "Annulla funzione attiva", "Escape"),
            new ShortcutDefinition("DeleteSelected", "Modifica", "Elimina selezione", "Delete"),
            new ShortcutDefinition("ReturnSelectedPieceToShelf", "Modifica", "Riporta il pezzo nella rastrelliera", "Ctrl+R"),
            new ShortcutDefinition("DuplicateSelectedPiece", "Modifica", "Duplica pezzo selezionato", "Ctrl+D"),
            new ShortcutDefinition("LockSelectedPiece", "Modifica", "Blocca pezzo selezionato", "Ctrl+L"),
            new ShortcutDefinition("UnlockSelectedPiece", "Modifica", "Sblocca pezzo selezionato", "Ctrl+Shift+L"),
            new ShortcutDefinition("RotateSelectedPiece", "Modifica", "Ruota pezzo selezionato", "R"),
            new ShortcutDefinition("Measure", "Visualizza", "Misura", "M"),
            new ShortcutDefinition("ZoomFit", "Visualizza", "Adatta alla finestra", "F"),
            new ShortcutDefinition("ZoomWindow", "Visualizza", "Zoom finestra", "W"),
            new ShortcutDefinition("AutoSpread", "Nesting", "Distribuisci automaticamente", "Ctrl+Shift+A"),
            new ShortcutDefinition("CheckCollisions", "Nesting", "Controlla collisioni", "F5"),
            new ShortcutDefinition("AddNotch", "Tacche e fori", "Aggiungi tacca", "N"),
            new ShortcutDefinition("DeleteSelectedNotch", "Tacche e fori", "Elimina tacca selezionata", "Shift+Delete"),
            new ShortcutDefinition("AddHole", "Tacche e fori", "Aggiungi foro", "H"),
            new ShortcutDefinition("SimplifySelectedPiece", "Contorno", "Semplifica pezzo selezionato", "S"),
            new ShortcutDefinition("SimplifyAllPieces", "Contorno", "Semplifica tutti i pezzi", "Ctrl+Shift+S"),
            new ShortcutDefinition("ReverseSelectedPiece", "Contorno", "Inverti verso pezzo selezionato", "V"),
            new ShortcutDefinition("ReverseAllPieces", "Contorno", "Inverti verso di tutti i pezzi", "Ctrl+Shift+V"),
            new ShortcutDefinition("ChangeStartPoint", "Contorno", "Cambia punto di partenza", "P"),
            new ShortcutDefinition("SplitPieceMode", "Contorno", "Dividi pezzo", "X"),
            new ShortcutDefinition("InsertPoint", "Contorno", "Inserisci punto", "I"),
            new ShortcutDefinition("DisableSegmentMode", "Contorno", "Disattiva segmento", "T"),
            new ShortcutDefinition("ApplyCommonLineCut", "Taglio", "Taglio a linea comune", "C"),
            new ShortcutDefinition("ApplyButterflyCut", "Taglio", "Taglio a farfalla", "B"),
            new ShortcutDefinition("ApplyButterflyCutAll", "Taglio", "Taglio a farfalla su tutti", "Ctrl+B"),
            new ShortcutDefinition("DisableButterfly", "Taglio", "Disattiva farfalla", "Shift+B"),
            new ShortcutDefinition("DisableButterflyAll", "Taglio", "Disattiva farfalla su tutti", "Ctrl+Shift+B")
        };

        /// <summary>Aggiunge le scorciatoie mancanti senza toccare quelle personalizzate.</summary>
        public static void EnsureDefaults(AppSettings settings)
        {
            foreach (var shortcut in All)
            {
                if (!settings.Shortcuts.ContainsKey(shortcut.Id))
                    settings.Shortcuts[shortcut.Id] = shortcut.DefaultGesture;
            }
        }

        public static string GetGesture(AppSettings settings, string id)
        {
            if (settings.Shortcuts.TryGetValue(id, out var gesture))
                return gesture;

            return All.FirstOrDefault(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase))?.DefaultGesture ?? string.Empty;
        }
    }
}
