/*
 * Translates user-interface text from Italian into English, French, Spanish, German or Chinese,
 * using the Italian string itself as the lookup key. ApplyCulture normalizes a requested code,
 * stores it in the shared CurrentLanguageCode and sets the thread cultures. T reads that code on
 * every call and returns the stored translation, or the Italian text when there is none.
 * ApplyToWindow walks a window's element trees and rewrites text, headers, content and tooltips
 * through T, so it only shows the new language if it runs after ApplyCulture.
 * SaveAndroidStringsXml exports the same table, rendered in the active language, as an XML
 * resources file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;

namespace PriveVia.Services;

public static partial class LocalizationService
{
    /// <summary>
    /// Shared state read by T on every call; only ApplyCulture changes it, and it starts as
    /// Italian, so T returns its input until another language is applied.
    /// </summary>
    public static string CurrentLanguageCode { get; private set; } = "it-IT";

    /// <summary>
    /// The first entry is the it-IT option that GetLanguageOption falls back to. Every code besides
    /// it-IT must match a key written by L, or T finds no translation for that language.
    /// </summary>
    public static IReadOnlyList<LanguageOption> SupportedLanguages { get; } = new[]
    {
        new LanguageOption("it-IT", "Italiano"),
        new LanguageOption("en-US", "English"),
        new LanguageOption("fr-FR", "Français"),
        new LanguageOption("es-ES", "Español"),
        new LanguageOption("de-DE", "Deutsch"),
        new LanguageOption("zh-CN", "中文")
    };

    /// <summary>
    /// Scrive le traduzioni della lingua attiva nel formato Android strings.xml
    /// (una voce per testo italiano, nome ricavato dal testo stesso).
    /// </summary>
    public static void SaveAndroidStringsXml(string path)
    {
        // Builds one string element per table key, with the text rendered in the active language,
        // so an Italian session exports the Italian keys themselves.
        var resources = new XElement("resources");
        // Tracks the names already emitted, because different keys can collapse to the same name
        // once they are lowercased and stripped.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // The table holds only the five non-Italian languages, so its keys are the full set of
        // exportable texts.
        foreach (var key in _translations.Keys)
        {
            // Every run of characters outside a-z and 0-9, including spaces, punctuation and
            // accented letters, becomes one underscore, and edge underscores are trimmed. For
            // example "Lingua attiva:" becomes "lingua_attiva_", then "s_lingua_attiva". "0%"
            // becomes "s_0".
            var name = "s_" + Regex.Replace(key.ToLowerInvariant(), "[^a-z0-9]+", "_").Trim('_');
            // On a name collision the first key enumerated wins, and later ones are silently left
            // out of the file.
            if (names.Add(name))
                resources.Add(new XElement("string", new XAttribute("name", name), T(key)));
        }

        // Resolves a relative path against the current directory and creates the target folder
        // first, since Save does not create missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // Writes an XML declaration that names UTF-8 ahead of the resources root element.
        new XDocument(new XDeclaration("1.0", "utf-8", null), resources).Save(path);
    }

    /// <summary>
    /// Maps each Italian source text, matched case-insensitively, to a per-language dictionary
    /// built by L. Indexer syntax is used, so a repeated key overwrites the earlier entry instead
    /// of throwing. Text must match a key after case folding, including punctuation and spacing,
    /// for T to translate it.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> _translations = new(StringComparer.OrdinalIgnoreCase)
    {
        // Finestra principale
        ["PriveVia — EXE, MSI e ISO (PC/Obmelio/Linux)"] = L(
            "PriveVia — EXE, MSI and ISO (PC/Obmelio/Linux)",
            "PriveVia — EXE, MSI et ISO (PC/Obmelio/Linux)",
            "PriveVia — EXE, MSI e ISO (PC/Obmelio/Linux)",
            "PriveVia — EXE, MSI und ISO (PC/Obmelio/Linux)",
            "PriveVia — EXE、MSI 和 ISO（PC/Obmelio/Linux）"),
        ["Archivio"] = L("File", "Fichier", "Archivo", "Datei", "文件"),
        ["Apri EXE"] = L("Open EXE", "Ouvrir EXE", "Abrir EXE", "EXE öffnen", "打开 EXE"),
        ["Apri MSI"] = L("Open MSI", "Ouvrir MSI", "Abrir MSI", "MSI öffnen", "打开 MSI"),
        ["Apri ISO"] = L("Open ISO", "Ouvrir ISO", "Abrir ISO", "ISO öffnen", "打开 ISO"),
        ["Salva progetto .icmproj"] = L("Save .icmproj project", "Enregistrer le projet .icmproj", "Guardar proyecto .icmproj", ".icmproj-Projekt speichern", "保存 .icmproj 项目"),
        ["Carica progetto .icmproj"] = L("Load .icmproj project", "Charger le projet .icmproj", "Cargar proyecto .icmproj", ".icmproj-Projekt laden", "加载 .icmproj 项目"),
        ["Esci"] = L("Exit", "Quitter", "Salir", "Beenden", "退出"),
        ["Visualizza"] = L("View", "Affichage", "Ver", "Ansicht", "查看"),
        ["Light / Dark"] = L("Light / Dark", "Clair / Sombre", "Claro / Oscuro", "Hell / Dunkel", "浅色 / 深色"),
        ["Opzioni"] = L("Options", "Options", "Opciones", "Optionen", "选项"),
        ["Barra in alto: Apri / Esegui"] = L("Top bar: Open / Run", "Barre du haut : Ouvrir / Exécuter", "Barra superior: Abrir / Ejecutar", "Obere Leiste: Öffnen / Ausführen", "顶部栏：打开 / 运行"),
        ["Pannello Opzioni: Conversioni"] = L("Options panel: Conversions", "Panneau Options : Conversions", "Panel Opciones: Conversiones", "Optionen-Panel: Konvertierungen", "选项面板：转换"),
        ["Pannello Opzioni: Scarica"] = L("Options panel: Download", "Panneau Options : Télécharger", "Panel Opciones: Descargar", "Optionen-Panel: Herunterladen", "选项面板：下载"),
        ["Pannello Opzioni: Destinazione"] = L("Options panel: Destination", "Panneau Options : Destination", "Panel Opciones: Destino", "Optionen-Panel: Ziel", "选项面板：目标"),
        ["Pannello Opzioni: Lingua"] = L("Options panel: Language", "Panneau Options : Langue", "Panel Opciones: Idioma", "Optionen-Panel: Sprache", "选项面板：语言"),
        ["Pannello Opzioni: ISO personalizzata"] = L("Options panel: Custom ISO", "Panneau Options : ISO personnalisée", "Panel Opciones: ISO personalizada", "Optionen-Panel: Benutzerdefinierte ISO", "选项面板：自定义 ISO"),
        ["Pannello Opzioni: Selezione MSI"] = L("Options panel: MSI Selection", "Panneau Options : Sélection MSI", "Panel Opciones: Selección MSI", "Optionen-Panel: MSI-Auswahl", "选项面板：MSI 选择"),
        ["Pannello Opzioni: Mappa installer"] = L("Options panel: Installer map", "Panneau Options : Carte d'installation", "Panel Opciones: Mapa del instalador", "Optionen-Panel: Installer-Karte", "选项面板：安装程序映射"),
        ["Tabella principale: Tipo / Nome / Dimensione / Ultima modifica"] = L("Main table: Type / Name / Size / Last modified", "Tableau principal : Type / Nom / Taille / Dernière modification", "Tabla principal: Tipo / Nombre / Tamaño / Última modificación", "Haupttabelle: Typ / Name / Größe / Letzte Änderung", "主表：类型 / 名称 / 大小 / 修改时间"),
        ["Progresso e conversione elementi"] = L("Progress and item conversion", "Progression et conversion des éléments", "Progreso y conversión de elementos", "Fortschritt und Konvertierung der Elemente", "进度和项目转换"),

        // Lingua
        ["Lingua dei menu e delle finestre in stile Obmelio"] = L(
            "Language for menus and Obmelio-style windows",
            "Langue des menus et des fenêtres style Obmelio",
            "Idioma de los menús y ventanas estilo Obmelio",
            "Sprache für Menüs und Fenster im Obmelio-Stil",
            "菜单和 Obmelio 风格窗口的语言"),
        ["Lingua attiva:"] = L("Selected language:", "Langue sélectionnée :", "Idioma seleccionado:", "Ausgewählte Sprache:", "当前语言："),
        ["Applica lingua"] = L("Apply language", "Appliquer la langue", "Aplicar idioma", "Sprache anwenden", "应用语言"),
        ["Lingua applicata."] = L("Language applied.", "Langue appliquée.", "Idioma aplicado.", "Sprache angewendet.", "已应用语言。"),
        ["Impossibile applicare la lingua selezionata."] = L("Cannot apply the selected language.", "Impossible d'appliquer la langue sélectionnée.", "No se puede aplicar el idioma seleccionado.", "Die ausgewählte Sprache kann nicht angewendet werden.", "无法应用所选语言。"),
        ["Lingua non valida."] = L("Invalid language.", "Langue non valide.", "Idioma no válido.", "Ungültige Sprache.", "语言无效。"),

        // Aggiorna
        ["Aggiorna la versione attualmente in esecuzione."] = L(
            "Update the version currently running.",
            "Met à jour la version actuellement en cours d'exécution.",
            "Actualiza la versión actualmente en ejecución.",
            "Aktualisiert die aktuell laufende Version.",
            "更新当前正在运行的版本。"),
        ["Scarica e configura Office Deployment Tool."] = L(
            "Download and configure Office Deployment Tool.",
            "Téléchargez et configurez Office Deployment Tool.",
            "Descarga y configura Office Deployment Tool.",
            "Laden Sie das Office Deployment Tool herunter und konfigurieren Sie es.",
            "下载并配置 Office Deployment Tool。"),
        ["Scarica e configura WiX Toolset."] = L(
            "Download and configure WiX Toolset.",
            "Téléchargez et configurez WiX Toolset.",
            "Descarga y configura WiX Toolset.",
            "Laden Sie WiX Toolset herunter und konfigurieren Sie es.",
            "下载并配置 WiX Toolset。"),
        ["Scarica e configura Inno Setup."] = L(
            "Download and configure Inno Setup.",
            "Téléchargez et configurez Inno Setup.",
            "Descarga y configura Inno Setup.",
            "Laden Sie Inno Setup herunter und konfigurieren Sie es.",
            "下载并配置 Inno Setup。"),
        ["Apple oscuro"] = L("Apple dark", "Apple sombre", "Apple oscuro", "Apple dunkel", "苹果深色"),
        ["Apple chiaro"] = L("Apple light", "Apple clair", "Apple claro", "Apple hell", "苹果浅色"),

        // Apri / Esegui
        ["Apri EXE, MSI o ISO come PowerPoint e Word."] = L(
            "Open EXE, MSI or ISO like PowerPoint and Word.",
            "Ouvrez EXE, MSI ou ISO comme PowerPoint et Word.",
            "Abre EXE, MSI o ISO como PowerPoint y Word.",
            "EXE, MSI oder ISO wie PowerPoint und Word öffnen.",
            "像 PowerPoint 和 Word 一样打开 EXE、MSI 或 ISO。"),
        ["Carica un progetto locale .icmproj"] = L("Load a local .icmproj project", "Charger un projet local .icmproj", "Cargar un proyecto local .icmproj", "Ein lokales .icmproj-Projekt laden", "加载本地 .icmproj 项目"),
        ["Avvia la conversione secondo le opzioni impostate."] = L("Start conversion using the selected options.", "Lancer la conversion selon les options définies.", "Iniciar la conversión según las opciones definidas.", "Konvertierung gemäß den eingestellten Optionen starten.", "按照选项开始转换。"),

        // Pannello Opzioni
        ["Conversioni"] = L("Conversions", "Conversions", "Conversiones", "Konvertierungen", "转换"),
        ["Tutte le funzioni principali? Attive"] = L("All main functions? Active", "Toutes les fonctions principales ? Actives", "Todas las funciones principales ? Activas", "Alle Hauptfunktionen ? Aktiv", "所有主要功能？已启用"),
        ["Utilizza EXE/ODT per progetti Office"] = L("Use EXE/ODT for Office projects", "Utiliser EXE/ODT pour les projets Office", "Usar EXE/ODT para proyectos de Office", "EXE/ODT für Office-Projekte verwenden", "将 EXE/ODT 用于 Office 项目"),
        ["Editor MSI interno? Attivo"] = L("Internal MSI editor? Active", "Éditeur MSI interne ? Actif", "Editor MSI interno ? Activo", "Interner MSI-Editor ? Aktiv", "内部 MSI 编辑器？已启用"),
        ["MSI ? EXE"] = L("MSI ? EXE", "MSI ? EXE", "MSI ? EXE", "MSI ? EXE", "MSI ? EXE"),
        ["EXE ? MSI"] = L("EXE ? MSI", "EXE ? MSI", "EXE ? MSI", "EXE ? MSI", "EXE ? MSI"),
        ["EXE/MSI ? ISO"] = L("EXE/MSI ? ISO", "EXE/MSI ? ISO", "EXE/MSI ? ISO", "EXE/MSI ? ISO", "EXE/MSI ? ISO"),
        ["Scarica"] = L("Download", "Télécharger", "Descargar", "Herunterladen", "下载"),
        ["Destinazione"] = L("Destination", "Destination", "Destino", "Ziel", "目标"),
        ["Lingua"] = L("Language", "Langue", "Idioma", "Sprache", "语言"),
        ["ISO personalizzata"] = L("Custom ISO", "ISO personnalisée", "ISO personalizada", "Benutzerdefinierte ISO", "自定义 ISO"),
        ["Selezione MSI"] = L("MSI Selection", "Sélection MSI", "Selección MSI", "MSI-Auswahl", "MSI 选择"),
        ["Mappa installer"] = L("Installer map", "Carte d'installation", "Mapa del instalador", "Installer-Karte", "安装程序映射"),

        // Tabella
        ["Tipo"] = L("Type", "Type", "Tipo", "Typ", "类型"),
        ["Nome"] = L("Name", "Nom", "Nombre", "Name", "名称"),
        ["Dimensione"] = L("Size", "Taille", "Tamaño", "Größe", "大小"),
        ["Ultima modifica"] = L("Last modified", "Dernière modification", "Última modificación", "Letzte Änderung", "修改时间"),

        // Barra stato/progresso
        ["Responsive: si adatta a finestra pieno schermo, media e piccola."] = L(
            "Responsive: adapts to full screen, medium and small windows.",
            "Responsive : s'adapte aux fenêtres plein écran, moyennes et petites.",
            "Responsive: se adapta a ventanas de pantalla completa, media y pequeña.",
            "Responsiv: passt sich an Vollbild-, mittlere und kleine Fenster an.",
            "响应式：适配全屏、中等和小窗口。"),
        ["Pronto"] = L("Ready", "Prêt", "Listo", "Bereit", "已就绪"),
        ["Percentuale globale"] = L("Overall percentage", "Pourcentage global", "Porcentaje global", "Gesamtprozentsatz", "总体百分比"),

        // Opzioni step/check
        ["1. Cartelle di lavoro"] = L("1. Working folders", "1. Dossiers de travail", "1. Carpetas de trabajo", "1. Arbeitsordner", "1. 工作文件夹"),
        ["+ Aggiungi cartella"] = L("+ Add folder", "+ Ajouter un dossier", "+ Añadir carpeta", "+ Ordner hinzufügen", "+ 添加文件夹"),
        ["Rimuovi selezionata"] = L("Remove selected", "Supprimer sélection", "Quitar seleccionado", "Auswahl entfernen", "移除所选"),
        ["2. MSI / ISO finito"] = L("2. MSI / finished ISO", "2. MSI / ISO finis", "2. MSI / ISO terminado", "2. Fertige MSI / ISO", "2. 成品 MSI / ISO"),
        ["EXE/MSI → ISO: inserisce file in root ISO"] = L("EXE/MSI → ISO: insert files in ISO root", "EXE/MSI → ISO : insérer les fichiers à la racine ISO", "EXE/MSI → ISO: insertar archivos en la raíz ISO", "EXE/MSI → ISO: Dateien im ISO-Root einfügen", "EXE/MSI → ISO：将文件插入 ISO 根目录"),
        ["Innesca MSI dentro ISO"] = L("Embed MSI into ISO", "Intégrer MSI dans ISO", "Incrustar MSI en ISO", "MSI in ISO einbetten", "将 MSI 嵌入 ISO"),
        ["Converti per Obmelio/Linux"] = L("Convert for Obmelio/Linux", "Convertir pour Obmelio/Linux", "Convertir para Obmelio/Linux", "Für Obmelio/Linux konvertieren", "为 Obmelio/Linux 转换"),

        // Scarica
        ["3. Scarica ODT / WiX / Inno / Python Wine"] = L(
            "3. Download ODT / WiX / Inno / Python Wine",
            "3. Télécharger ODT / WiX / Inno / Python Wine",
            "3. Descargar ODT / WiX / Inno / Python Wine",
            "3. ODT / WiX / Inno / Python Wine herunterladen",
            "3. 下载 ODT / WiX / Inno / Python Wine"),
        ["Scarica tool ufficiali e inserisce i file corretti."] = L(
            "Download official tools and insert the correct files.",
            "Télécharger les outils officiels et insérer les fichiers corrects.",
            "Descargar herramientas oficiales e insertar los archivos correctos.",
            "Offizielle Tools herunterladen und die richtigen Dateien einfügen.",
            "下载官方工具并插入正确文件。"),
        ["ODT: scarica Office Deployment Tool ufficiale Microsoft e configurazione Office"] = L(
            "ODT: download official Microsoft Office Deployment Tool and Office configuration",
            "ODT : télécharger l'Office Deployment Tool officiel Microsoft et la configuration Office",
            "ODT: descargar Office Deployment Tool oficial de Microsoft y configuración de Office",
            "ODT: Offizielles Microsoft Office Deployment Tool und Office-Konfiguration herunterladen",
            "ODT：下载 Microsoft 官方 Office Deployment Tool 和 Office 配置"),
        ["WiX: scarica pacchetto WiX 6.0.3 ufficiale e configurazione fissa"] = L(
            "WiX: download official WiX 6.0.3 package and fixed configuration",
            "WiX : télécharger le package officiel WiX 6.0.3 et la configuration fixe",
            "WiX: descargar paquete oficial WiX 6.0.3 y configuración fija",
            "WiX: Offizielles WiX 6.0.3-Paket und feste Konfiguration herunterladen",
            "WiX：下载官方 WiX 6.0.3 包和固定配置"),
        ["Inno: scarica Inno Setup 7.0.0 ufficiale e configurazione fissa"] = L(
            "Inno: download official Inno Setup 7.0.0 and fixed configuration",
            "Inno : télécharger Inno Setup 7.0.0 officiel et la configuration fixe",
            "Inno: descargar Inno Setup 7.0.0 oficial y configuración fija",
            "Inno: Offizielles Inno Setup 7.0.0 und feste Konfiguration herunterladen",
            "Inno：下载官方 Inno Setup 7.0.0 和固定配置"),
        ["Python Wine: prepara Python Windows e script EXE/MSI → ISO Obmelio"] = L(
            "Python Wine: prepare Windows Python and EXE/MSI → Obmelio ISO scripts",
            "Python Wine : préparer Python Windows et scripts EXE/MSI → ISO Obmelio",
            "Python Wine: preparar Python Windows y scripts EXE/MSI → ISO Obmelio",
            "Python Wine: Windows-Python und EXE/MSI → Obmelio-ISO-Skripte vorbereiten",
            "Python Wine：准备 Windows Python 和 EXE/MSI → Obmelio ISO 脚本"),

        // Destinazione
        ["4. Destinazione"] = L("4. Destination", "4. Destination", "4. Destino", "4. Ziel", "4. 目标"),

        // Progresso
        ["0%"] = L("0%", "0%", "0%", "0%", "0%"),
        ["Elementi: 0/0"] = L("Items: 0/0", "Éléments : 0/0", "Elementos: 0/0", "Elemente: 0/0", "项目：0/0"),
        ["Stato: pronto"] = L("Status: ready", "État : prêt", "Estado: listo", "Status: bereit", "状态：已就绪"),
        ["Tempo: 00:00:00"] = L("Time: 00:00:00", "Temps : 00:00:00", "Tiempo: 00:00:00", "Zeit: 00:00:00", "时间：00:00:00")
    };

    /// <summary>
    /// A null, empty or unknown code resolves to Italian through NormalizeLanguage. Both the
    /// default cultures for threads and the current thread's own cultures are set, so formatting on
    /// the calling thread changes at once.
    /// </summary>
    public static void ApplyCulture(string? languageCode)
    {
        var normalized = NormalizeLanguage(languageCode);
        // Stored before the culture is built, so the catch block below must reset it when
        // construction fails.
        CurrentLanguageCode = normalized;

        try
        {
            // The CultureInfo constructor throws when the name is not available on the system, and
            // that sends control to the Italian fallback.
            var culture = new CultureInfo(normalized);
            // These defaults apply to threads that have not set their own culture. The calling
            // thread is already running, so it is updated explicitly below.
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
        catch
        {
            // Falls back entirely to Italian, keeping CurrentLanguageCode consistent with the
            // culture that was actually installed.
            var culture = new CultureInfo("it-IT");
            CurrentLanguageCode = "it-IT";
            CultureInfo.DefaultThreadCurrentCulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;
        }
    }

    /// <summary>
    /// Returns one of the codes in SupportedLanguages, written in their canonical casing. An exact
    /// match is tried first, then a two-letter prefix, and anything else yields it-IT.
    /// </summary>
    public static string NormalizeLanguage(string? value)
    {
        // Null, empty and whitespace-only input all mean Italian.
        if (string.IsNullOrWhiteSpace(value))
            return "it-IT";

        value = value.Trim();
        // An exact, case-insensitive match returns the stored spelling, so "EN-us" becomes
        // "en-US".
        foreach (var option in SupportedLanguages)
        {
            if (option.Code.Equals(value, StringComparison.OrdinalIgnoreCase))
                return option.Code;
        }

        // Prefix matching maps regional variants to the supported ones, so "en-GB" gives "en-US"
        // and "fr-CA" gives "fr-FR".
        if (value.StartsWith("en", StringComparison.OrdinalIgnoreCase)) return "en-US";
        if (value.StartsWith("fr", StringComparison.OrdinalIgnoreCase)) return "fr-FR";
        if (value.StartsWith("es", StringComparison.OrdinalIgnoreCase)) return "es-ES";
        if (value.StartsWith("de", StringComparison.OrdinalIgnoreCase)) return "de-DE";
        // "cn" is also accepted as Chinese, so "cn" and "zh-TW" both give "zh-CN".
        if (value.StartsWith("zh", StringComparison.OrdinalIgnoreCase) || value.StartsWith("cn", StringComparison.OrdinalIgnoreCase)) return "zh-CN";

        // Unrecognized codes such as "pt-BR", and any "it" variant, end up as Italian.
        return "it-IT";
    }

    /// <summary>
    /// Looks up the display entry for a code after normalizing it, so every input, including null,
    /// yields an option.
    /// </summary>
    public static LanguageOption GetLanguageOption(string? languageCode)
    {
        var normalized = NormalizeLanguage(languageCode);
        foreach (var option in SupportedLanguages)
        {
            if (option.Code.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                return option;
        }

        // With the current list NormalizeLanguage always returns a listed code, so this Italian
        // fallback is not reached.
        return SupportedLanguages[0];
    }

    /// <summary>
    /// Treats the argument as Italian source text and translates it into the active language. For
    /// example T("Esci") gives "Quitter" when CurrentLanguageCode is fr-FR.
    /// </summary>
    public static string T(string? italianText)
    {
        // Null becomes the empty string, while empty or whitespace text comes back unchanged and
        // is never looked up.
        if (string.IsNullOrWhiteSpace(italianText))
            return italianText ?? string.Empty;

        // Normalizes again, so a stored code is always compared in the same canonical form as the
        // translation keys.
        var lang = NormalizeLanguage(CurrentLanguageCode);
        // Italian needs no lookup because the keys are the Italian texts.
        if (lang == "it-IT")
            return italianText;

        // Both lookups ignore case. A translation that is missing or blank falls through to the
        // Italian text instead of blanking the UI.
        if (_translations.TryGetValue(italianText, out var bag) &&
            bag.TryGetValue(lang, out var translated) &&
            !string.IsNullOrWhiteSpace(translated))
        {
            return translated;
        }

        return italianText;
    }

    /// <summary>
    /// Translates a window's title and the text of its element tree in place. Text already shown in
    /// another language is changed only if it happens to equal an Italian key, because the current
    /// text is what gets looked up.
    /// </summary>
    public static void ApplyToWindow(Window? window)
    {
        if (window is null)
            return;

        window.Title = T(window.Title);
        // Shared across the whole walk, so each element is translated at most once, even when it
        // is reachable through both the visual and the logical tree.
        var visited = new HashSet<DependencyObject>();
        // The check is by runtime type name. Windows whose type is named OptionsWindow are walked
        // through the logical tree only, and all others through visual and logical children.
        if (window.GetType().Name.Equals("OptionsWindow", StringComparison.OrdinalIgnoreCase))
        {
            ApplyToLogicalElement(window.Content as DependencyObject, visited);
        }
        else
        {
            ApplyToElement(window.Content as DependencyObject, visited);
        }
    }

    /// <summary>
    /// Depth-first walk over logical children only. It translates each node before descending into
    /// it.
    /// </summary>
    private static void ApplyToLogicalElement(DependencyObject? element, HashSet<DependencyObject> visited)
    {
        if (element is null)
            return;

        // HashSet.Add returns false for an element already seen, which stops repeated visits and
        // any cycle.
        if (!visited.Add(element))
            return;

        TranslateElement(element);

        // Logical children can include plain strings and other non-DependencyObject content, which
        // are skipped by the type test below.
        foreach (var child in LogicalTreeHelper.GetChildren(element))
        {
            if (child is DependencyObject dependencyObject)
                ApplyToLogicalElement(dependencyObject, visited);
        }
    }

    /// <summary>
    /// Depth-first walk that visits visual children first and then logical children, reaching both
    /// template-generated parts and logical content such as items not yet in the visual tree.
    /// </summary>
    private static void ApplyToElement(DependencyObject? element, HashSet<DependencyObject> visited)
    {
        if (element is null)
            return;

        if (!visited.Add(element))
            return;

        TranslateElement(element);

        int childrenCount = 0;
        // VisualTreeHelper.GetChildrenCount throws for objects that are not visuals, for example
        // content elements inside text. Such nodes are treated as having no visual children, and
        // their logical children are still walked below.
        try
        {
            childrenCount = VisualTreeHelper.GetChildrenCount(element);
        }
        catch
        {
            childrenCount = 0;
        }

        for (var i = 0; i < childrenCount; i++)
        {
            ApplyToElement(VisualTreeHelper.GetChild(element, i), visited);
        }

        // Covers children that exist only in the logical tree. Nodes already reached visually are
        // skipped by the visited set.
        foreach (var child in LogicalTreeHelper.GetChildren(element))
        {
            if (child is DependencyObject dependencyObject)
                ApplyToElement(dependencyObject, visited);
        }
    }

    /// <summary>
    /// Only string-valued properties are translated. Headers or content holding other objects are
    /// left alone, since their own elements are reached by the tree walk.
    /// </summary>
    private static void TranslateElement(DependencyObject element)
    {
        // The first matching case wins. HeaderedContentControl derives from ContentControl, so its
        // case must come before the plain ContentControl case, or the header would never be
        // translated.
        switch (element)
        {
            // Blank TextBlock text is skipped. T would return it unchanged anyway.
            case TextBlock text when !string.IsNullOrWhiteSpace(text.Text):
                text.Text = T(text.Text);
                break;

            // When the header is a string, only the header is translated. A string Content on the
            // same control is not handled by this switch, because the break skips the
            // ContentControl case. When the header is not a string, control falls to that case and
            // a string Content is translated.
            case HeaderedContentControl headered when headered.Header is string headerText:
                headered.Header = T(headerText);
                break;

            // Covers items controls with a header, such as menu items, which are not
            // ContentControls.
            case HeaderedItemsControl headeredItems when headeredItems.Header is string itemsHeaderText:
                headeredItems.Header = T(itemsHeaderText);
                break;

            // Reached by buttons, labels and similar controls whose Content is plain text.
            case ContentControl content when content.Content is string contentText:
                content.Content = T(contentText);
                break;
        }

        // The tooltip is handled outside the switch, so it is translated as well as any text,
        // header or content matched above.
        if (element is FrameworkElement fe && fe.ToolTip is string tip)
        {
            fe.ToolTip = T(tip);
        }
    }

    /// <summary>
    /// Packs the five translations in a fixed parameter order, English, French, Spanish, German,
    /// Chinese. Swapping two arguments in the table silently shows one language's text under
    /// another.
    /// </summary>
    private static Dictionary<string, string> L(string en, string fr, string es, string de, string zh)
    {
        // Language codes are matched case-insensitively. There is no it-IT entry because T returns
        // the Italian key before looking here.
        return new(StringComparer.OrdinalIgnoreCase)
        {
            ["en-US"] = en,
            ["fr-FR"] = fr,
            ["es-ES"] = es,
            ["de-DE"] = de,
            ["zh-CN"] = zh
        };
    }
}
