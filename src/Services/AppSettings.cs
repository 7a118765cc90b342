/*
 * Holds the program's preferences in one object and keeps them as key=value lines in a text file
 * under the machine-wide common application data folder. Load reads each known key with its own
 * fallback literal, then applies a range clamp or a Normalize helper to many of them, and forces a
 * few values no matter what the file says. It gathers Shortcut.* lines into a case-insensitive map
 * and rewrites the file when it finds keys that Save does not emit. Save writes the properties in
 * a fixed order with invariant-culture numbers, adds the diagnostic flags only when diagnostics
 * are on, then the sorted shortcuts, through a temporary file. Load and Save pass most enumerated
 * strings and all pen numbers through the same static Normalize helpers, so a value takes the same
 * canonical form on read and on write.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System;

namespace PriveVia.Services
{
    /// <summary>
    /// A mutable preferences object with no synchronisation of its own. Each property's initializer
    /// is its factory value: CreateFactoryDefault returns exactly those values and the reset method
    /// copies from such an instance. Load's per-key fallbacks are separate literals in each Read
    /// call, so changing an initializer does not change what Load uses for a missing key unless
    /// both are edited.
    /// </summary>
    public sealed class AppSettings
    {
        /// <summary>
        /// Every read rebuilds the path and creates the two-level folder if it is absent, so even
        /// code that only wants the path, such as Load's File.Exists check, creates the directory
        /// as a side effect. Load, Save and SaveLinesAtomic all read it, so the folder exists
        /// before any file operation.
        /// </summary>
        public static string SettingsPath
        {
            get
            {
                string folder = Path.Combine(
     Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
     "CyvaZo",
     "PriveVia");

                // Directory.CreateDirectory does nothing when the folder already exists; when it
                // cannot be created, the exception comes out of whichever caller read
                // SettingsPath, so Load and Save can fail here before touching the file.
                Directory.CreateDirectory(folder);
                return Path.Combine(folder, "privevia.ini");
            }
        }

        /// <summary>
        /// Read on Load with no range limit; any value that parses, including zero or a negative
        /// number, is kept and written back unchanged by Save.
        /// </summary>
        public double DefaultImportScale { get; set; } = 0.1;
        /// <summary>
        /// Only three spellings survive NormalizeIsoImportScaleMode on Load and Save: ForceDefault,
        /// ChooseOnOpen and AutoWithFallback. Any other text, including an empty value, becomes
        /// AutoWithFallback.
        /// </summary>
        public string IsoImportScaleMode { get; set; } = "AutoWithFallback";
        public double DefaultExportScale { get; set; } = 0.025;
        /// <summary>
        /// Load clamps this to 0.001..100000, so a stored 0 becomes 0.001 and 250000 becomes
        /// 100000. Save writes the in-memory value unclamped, so an out-of-range value set in code
        /// survives one save and is bounded on the next Load. PltExportScale follows the same
        /// pattern with 0.0001..10000.
        /// </summary>
        public double PltUnitsPerMm { get; set; } = 40d;
        public double PltExportScale { get; set; } = 1.0;
        public bool PltIncludeComments { get; set; } = true;
        public string PltDestinationFolder { get; set; } = @"C:\hpgl";
        /// <summary>
        /// All six export pen numbers pass through NormalizePltPen on both Load and Save, which
        /// limits them to 0..255; a stored -2 reads as 0 and 300 reads as 255.
        /// </summary>
        public int PltContourPen { get; set; } = 1;
        public int PltInternalLinesPen { get; set; } = 1;
        public int PltDrill1Pen { get; set; } = 1;
        public int PltDrill2Pen { get; set; } = 1;
        public int PltLabelsPen { get; set; } = 1;
        public int PltNotchesPen { get; set; } = 1;
        /// <summary>
        /// Drill symbols are canonicalised by NormalizePltHoleSymbol to Circle, Point or Cross,
        /// with Cross taking any unrecognised text. The drill diameters are clamped to 0..10000 on
        /// Load only.
        /// </summary>
        public string PltDrill1Symbol { get; set; } = "Cross";
        public double PltDrill1DiameterMm { get; set; } = 5d;
        public string PltDrill2Symbol { get; set; } = "Circle";
        public double PltDrill2DiameterMm { get; set; } = 5d;
        /// <summary>
        /// NormalizePltTextMode keeps Label only for that word; every other value, including an
        /// empty one, becomes Vector, so this default is the one value that is not the fallback.
        /// </summary>
        public string PltTextMode { get; set; } = "Label";
        /// <summary>
        /// Only Custom is kept; any other text reads as SequentialIso.
        /// </summary>
        public string PltDrawingOrderMode { get; set; } = "SequentialIso";
        /// <summary>
        /// Separate is kept; any other text becomes DuringContour.
        /// </summary>
        public string PltNotchPlacement { get; set; } = "DuringContour";
        /// <summary>
        /// Load clamps both notch sizes to 0..10000, while Save only floors them at zero with
        /// Math.Max(0, ...), so a value above 10000 is written as is and cut back on the next Load.
        /// </summary>
        public double PltNotchLengthMm { get; set; } = 3d;
public double PltNotchWidthMm { get; set; } = 0d;
        /// <summary>
        /// Normalised on Load and Save into a comma list holding each of six known tokens exactly
        /// once. This default already contains all six, so it keeps its own order; an empty value
        /// would instead become Contours,InternalLines,Drill1,Drill2,Notches,Labels, which is not
        /// this default.
        /// </summary>
        public string PltCustomDrawingOrder { get; set; } = "Contours,Notches,Drill1,Drill2,InternalLines,Labels";

        // v5: impostazioni dedicate import HPGL/PLT
        public bool HpglImportExperimentalEnabled { get; set; } = true;
        /// <summary>
        /// NormalizeHpglImportScaleMode accepts SameAsDefaultImport, Mm1, Mm01, Mm025, Mm0254,
        /// Mm254, Inch and Custom; anything else, including an empty value, becomes Auto rather
        /// than this Mm025 default. ResolveHpglImportScaleMmPerUnit turns the mode into millimetres
        /// per unit.
        /// </summary>
        public string HpglImportScaleMode { get; set; } = "Mm025";
        /// <summary>
        /// Load clamps this to 0.000001..100000. ResolveHpglImportScaleMmPerUnit reads its
        /// customScale argument only for the Custom mode and floors it at 0.000001 itself.
        /// </summary>
        public double HpglImportCustomScaleMmPerUnit { get; set; } = 0.025d;
        public bool HpglImportReverseYAxis { get; set; } = false;
        /// <summary>
        /// Load clamps the close, join and curve-step tolerances to 0.001..1000 mm, so a stored 0
        /// becomes 0.001; Save writes them unclamped.
        /// </summary>
        public double HpglImportCloseToleranceMm { get; set; } = 0.25d;
        public double HpglImportJoinToleranceMm { get; set; } = 0.20d;
        public double HpglImportCurveStepMm { get; set; } = 1.0d;
        /// <summary>
        /// Load clamps the minimum area to 0..100000000 and the minimum contour points to
        /// 0..100000. Save floors only the contour points and the internal segment length at zero
        /// and writes the area as it is.
        /// </summary>
        public double HpglImportMinimumPieceAreaMm2 { get; set; } = 1000d;
        public int HpglImportMinimumContourPoints { get; set; } = 0;
        public double HpglImportMinimumInternalSegmentLengthMm { get; set; } = 0d;
        /// <summary>
        /// Load clamps both maximum sizes to 0..100000 mm.
        /// </summary>
        public double HpglImportMaximumHoleDiameterMm { get; set; } = 10d;
        public double HpglImportNotchMaximumLengthMm { get; set; } = 10d;
        public bool HpglImportUsePenMapping { get; set; } = false;
        /// <summary>
        /// The HPGL import pens share NormalizePltPen with the export pens, so they are limited to
        /// 0..255 on Load and Save; the ignore pen's default of 0 lies inside that range and is
        /// kept.
        /// </summary>
        public int HpglImportContourPen { get; set; } = 1;
        public int HpglImportInternalLinesPen { get; set; } = 2;
        public int HpglImportHolesPen { get; set; } = 3;
        public int HpglImportNotchesPen { get; set; } = 4;
        public int HpglImportLabelsPen { get; set; } = 5;
        public int HpglImportIgnorePen { get; set; } = 0;
        public bool HpglImportRecognizeClosedContours { get; set; } = true;
        public bool HpglImportRecognizeInternalLines { get; set; } = true;
        public bool HpglImportRecognizeHoles { get; set; } = true;
        public bool HpglImportRecognizeNotches { get; set; } = true;
        public bool HpglImportRecognizeGrainline { get; set; } = true;
        public bool HpglImportShowGrainline { get; set; } = true;
        public bool HpglImportLabelsAsInternalSegments { get; set; } = false;
        public bool HpglImportKeepRawDebugPaths { get; set; } = true;
        public bool HpglImportRemoveOuterFrameAndOutside { get; set; } = true;
        public bool HpglImportHealOpenContours { get; set; } = true;
        /// <summary>
        /// Both gap tolerances are clamped to 0..1000 mm on Load only.
        /// </summary>
        public double HpglImportOpenContourCloseGapMm { get; set; } = 30d;
        public bool HpglImportRecoverFrameEdgeRectangles { get; set; } = true;
        public double HpglImportFrameEdgeRectangleToleranceMm { get; set; } = 40d;

        // DXF R12/R14 import
        public bool DxfImportEnabled { get; set; } = true;
        /// <summary>
        /// Load clamps the fallback scale to 0.000001..100000, the join tolerance to 0.0001..1000
        /// and the curve step to 0.01..1000; a stored 0 in each becomes its lower bound.
        /// </summary>
        public double DxfImportFallbackMmPerUnit { get; set; } = 1.0d;
        public double DxfImportJoinToleranceMm { get; set; } = 0.08d;
        public double DxfImportCurveStepMm { get; set; } = 1.0d;
        public bool DxfImportReverseYAxis { get; set; } = false;
        public bool DxfImportNestedClosedAsInternal { get; set; } = true;
        public bool DxfImportInternalPaths { get; set; } = true;
        public bool DxfImportCirclesAsHoles { get; set; } = true;
        public bool DxfImportKeepOpenProfiles { get; set; } = true;

        public bool ImportPenD1D2 { get; set; } = true;
        public bool ExportPenD1D2 { get; set; } = true;
        public bool ImportLabelsM31 { get; set; } = true;
        public bool ExportLabelsM31 { get; set; } = true;
        /// <summary>
        /// NormalizeM31ExportFormat keeps Compact and maps everything else to Separate. It compares
        /// without trimming and relies on ReadString having trimmed the value on Load.
        /// </summary>
        public string M31ExportFormat { get; set; } = "Separate";
        public bool ExportSlitNotchesM19 { get; set; } = true;
        /// <summary>
        /// NormalizeExportHolesMode keeps None and Original but maps any other text, including an
        /// empty value, to AllM43, not to this Original default; a misspelt entry therefore selects
        /// a different mode rather than the default.
        /// </summary>
        public string ExportHolesMode { get; set; } = "Original";
        /// <summary>
        /// NormalizeCutOrderStartCorner keeps TopLeft, BottomRight and TopRight and sends any other
        /// text to BottomLeft, so an unreadable value does not return to this TopLeft default.
        /// </summary>
        public string CutOrderStartCorner { get; set; } = "TopLeft";
        /// <summary>
        /// Both shrink percentages are read and written with no range limit.
        /// </summary>
        public double DefaultShrinkXPercent { get; set; } = 100d;
        public double DefaultShrinkYPercent { get; set; } = 100d;
        /// <summary>
        /// The two folder paths are stored verbatim, with no normalisation or existence check, and
        /// ResetToFactoryDefaultsPreservingUserChoices leaves them unchanged.
        /// </summary>
        public string LastOpenPath { get; set; } = @"C:\ISO";
        public string LastSavePath { get; set; } = @"C:\hpgl";
        /// <summary>
        /// Load and Save map this through NormalizeLanguage to one of it-IT, en-US, fr-FR, es-ES,
        /// de-DE or zh-CN. The reset method keeps the current value without normalising it, so a
        /// non-canonical value set in code stays until the next Save.
        /// </summary>
        public string Language { get; set; } = "it-IT";
        /// <summary>
        /// Normalised to one of six layout names, with Original as the fallback; unlike Language,
        /// the reset method also normalises it.
        /// </summary>
        public string InterfaceLayout { get; set; } = "Original";

        /// <summary>
        /// The collision tolerances and step sizes are read and written with no range limit.
        /// </summary>
        public double CollisionToleranceMm { get; set; } = 0.8d;
        public double CollisionSegmentToleranceMm { get; set; } = 0.28d;
        public double CollisionFineSlideStepMm { get; set; } = 0.05d;
        public double CollisionBinarySearchMinStepMm { get; set; } = 0.02d;
        public bool EnableIndustrialTouchSkip { get; set; } = true;
        public bool ExportValidationHardMode { get; set; } = false;
        public bool ColorPiecesByDirection { get; set; } = false;
        public double NestingThinkingTimeSeconds { get; set; } = 600d;
        /// <summary>
        /// Load accepts only 0, 90 or 180 and replaces any other parsed number, for example 45,
        /// with 90. Save writes the current value without that check.
        /// </summary>
        public int NestingRotationModeDegrees { get; set; } = 90;
        public double NestingBufferMm { get; set; } = 0d;
        public double ManualPlacementBufferMm { get; set; } = 0d;
        public bool IndustrialNestingMode { get; set; } = false;
        public double AutomaticSafetyGapMm { get; set; } = 0.4d;
        /// <summary>
        /// The Nfp and cluster limits below are clamped on Load only, each to the range given in
        /// its Load call; Save writes the in-memory values raw, so those Load calls are the only
        /// place in this class that bounds them.
        /// </summary>
        public int NfpMaximumAppliedPieces { get; set; } = 0;
        public int NfpLargeLayoutPieceThreshold { get; set; } = 3;
        public bool NfpAllowCompletionOvertime { get; set; } = false;
        public int NfpCompletionOvertimeMaximumSeconds { get; set; } = 60;
        public double NfpControlledPlacementMaximumSeconds { get; set; } = 24d;
        public int NfpPostCompactMaximumPasses { get; set; } = 4;
        public int NfpPostCompactMaximumTests { get; set; } = 6000;
        public int NfpLaneMaximumPasses { get; set; } = 3;
        public int NfpLaneMaximumTests { get; set; } = 7000;
        public bool NfpFuseLaneIntoRotation { get; set; } = true;
        public int NfpRotationMaximumPasses { get; set; } = 2;
        public int NfpRotationMaximumTests { get; set; } = 7500;
        public bool NfpRotationCurrentOnlyFirstPass { get; set; } = false;
        public bool NfpRotationFocusedPolishEnabled { get; set; } = false;
        public int NfpRotationFocusedPolishStartPass { get; set; } = 3;
        public int NfpRotationFocusedPolishMaximumPieces { get; set; } = 4;
        public int NfpRotationFocusedPolishMaximumTests { get; set; } = 650;
        public int NfpClusterMaximumTests { get; set; } = 5600;
        public int NfpClusterMaximumMilliseconds { get; set; } = 20000;
        public int NfpClusterMaximumRounds { get; set; } = 4;
        public bool NfpClusterStageFirstPieceRotation { get; set; } = false;
        public int NfpClusterInitialMaximumSeeds { get; set; } = 3;
        public int NfpClusterInitialMaximumPartnersPerSeed { get; set; } = 2;
        public int NfpClusterInitialPairTestBudget { get; set; } = 500;
        public int NfpClusterInitialFirstStageBudget { get; set; } = 130;
        public int NfpClusterInitialSecondStageBudget { get; set; } = 210;
        public int NfpClusterInitialFirstBeam { get; set; } = 3;
        public int NfpClusterInitialSecondBeam { get; set; } = 3;
        public int NfpClusterInitialRankedCandidates { get; set; } = 26;

        public bool ExperimentalNestingLabEnabled { get; set; } = false;
        public bool DeepNestNextMaterialOnly { get; set; } = true;
        public string DeepNestNextPlacementStrategy { get; set; } = "gravity";
        /// <summary>
        /// Population size, mutation rate and the validation reserve are clamped on both Load and
        /// Save, to 3..50, 1..50 and 1..30 seconds. The placement strategy is one of gravity, box
        /// or hull.
        /// </summary>
        public int DeepNestNextPopulationSize { get; set; } = 10;
        public int DeepNestNextMutationRatePercent { get; set; } = 15;
        public double DeepNestNextFinalValidationReserveSeconds { get; set; } = 9.5d;

        // v3.2.63 enterprise-safe defaults. Il Deep-Nest esterno non è più
        // configurabile dall'utente.
        public bool DeepNestExternalImportEnabled { get; set; } = true;
        /// <summary>
        /// These values, together with DeepNestExternalImportEnabled above and the two lines below,
        /// are overwritten with fixed values by Load and by the reset method, and Save never writes
        /// their keys. If the file still contains any of those keys, Load rewrites it without them.
        /// </summary>
        public bool DeepNestDisableInternalWhenExternalCandidate { get; set; } = true;
        public string DeepNestExternalResultsFolder { get; set; } = "";
        public string DeepNestExternalResultFileFilter { get; set; } = "";

// v3.2.66 compatibility-only: il campo resta per ISO/INI storici.
public bool DeepNestDeleteExternalResultAfterSuccessfulImport { get; set; } = false;
        /// <summary>
        /// Forced to 2 on Load and on reset, like the entries above, whatever the file holds.
        /// </summary>
        public double DeepNestBorderToleranceMm { get; set; } = 2d;
        /// <summary>
        /// The cleanup settings are clamped on Load and on Save: days to 1..365 and retained
        /// results to 5..500, so a stored 0 becomes 1 day and 5 results.
        /// </summary>
        public bool DeepNestAutoCleanupEnabled { get; set; } = true;
        public int DeepNestCleanupKeepDays { get; set; } = 7;
        public int DeepNestCleanupKeepRecentResults { get; set; } = 30;

        /// <summary>
        /// Support cleanup follows the same pattern with 1..3650 days and 5..1000 reports.
        /// </summary>
        public bool SupportAutoCleanupEnabled { get; set; } = true;
        public int SupportCleanupKeepDays { get; set; } = 30;
        public int SupportCleanupKeepRecentReports { get; set; } = 50;

        // v3.2.68: scorciatoie debug restano emergenziali. Il blocco viene
        // salvato solo quando utile/richiesto, e per default non viene scritto
        // nell'INI operativo.
        public bool EnableDebugDiagnostics { get; set; } = false;
        /// <summary>
        /// The five diagnostic display flags are read from the file only when
        /// EnableDebugDiagnostics is true there, and are forced to false otherwise. Save writes
        /// them only while EnableDebugDiagnostics is true, so turning diagnostics off drops them
        /// from the next saved file.
        /// </summary>
        public bool ShowCollisionDebugOverlay { get; set; } = false;
        public bool ShowCollisionDebugText { get; set; } = false;
        public bool ShowNestingDiagnosticLogs { get; set; } = false;
        public bool ShowButterflyDiagnosticLogs { get; set; } = false;
        public bool ShowTechnicalWindowLogs { get; set; } = false;
        public bool LockPiecesOnOpen { get; set; } = false;
        public double KeyboardMoveStepMm { get; set; } = 10d;
        public bool ShowProfilePoints { get; set; } = false;
        public bool ShowNotches { get; set; } = false;
        public bool ShowHoles { get; set; } = false;
        public bool ShowPieceNames { get; set; } = false;
        public bool ShowLabelsM31 { get; set; } = false;
        public bool ShowDisabledSegments { get; set; } = true;
        public bool ShowCutDirectionArrows { get; set; } = false;
        public bool ShowButterflyAxis { get; set; } = false;
        /// <summary>
        /// The butterfly mirror tolerances are read and written with no range limit.
        /// </summary>
        public double ButterflyMirrorToleranceMin { get; set; } = 30d;
        public double ButterflyMirrorTolerancePercent { get; set; } = 25d;
        public bool ShowButterflyIcon { get; set; } = false;
        public bool ShowLockedPieceIcon { get; set; } = false;
        public bool LockButterflyPairsMoveTogether { get; set; } = true;
        /// <summary>
        /// NormalizeButterflyCutAllAxisMode keeps Vertical and Horizontal and turns any other text
        /// into Both.
        /// </summary>
        public string ButterflyCutAllAxisMode { get; set; } = "Both";
        public double KeyboardThrowMaxDistanceCm { get; set; } = 200d;
        public double MouseThrowMaxDistanceCm { get; set; } = 200d;
        public bool EnableRightMouseThrow { get; set; } = true;
        /// <summary>
        /// Colours are kept as text and written back verbatim; nothing in this class parses or
        /// checks them.
        /// </summary>
        public string PlacementFillColor { get; set; } = "#33FFFFFF";
        public string PlacementStrokeColor { get; set; } = "#FFD700";
        public bool AllowPiecesOutsidePlacementArea { get; set; } = true;
        /// <summary>
        /// Common-line and snap settings are read and written with no range limit.
        /// </summary>
        public bool EnableCommonLineCut { get; set; } = true;
        public double CommonLineMinLengthCm { get; set; } = 3d;
        public double CommonLineToleranceMm { get; set; } = 1d;
        public bool EnableSnap { get; set; } = true;
        public bool SnapToVertices { get; set; } = true;
        public bool SnapToSegments { get; set; } = true;
        public double SnapToleranceMm { get; set; } = 2d;
        public string DefaultNotchType { get; set; } = "V";
        public double DefaultNotchSizeMm { get; set; } = 3d;
        public double DefaultNotchWidthMm { get; set; } = 6d;
        public double DefaultNotchAngleDeg { get; set; } = 0d;

        /// <summary>
        /// Limiti di riconoscimento tacca V. Sono soglie di sicurezza, limitate
        /// in lettura e in salvataggio.
        /// </summary>
        public double VNotchRecognitionMaximumDepthMm { get; set; } = 8.0d;
        /// <summary>
        /// Load and Save apply the same bounds: depth and width maxima 0.2..10000 mm, minimum
        /// dimension 0.01..1000, segments per side 1..20, side ratio 1..20, both depth/width ratios
        /// 0.001..100 and both tolerance percentages 0..1000.
        /// </summary>
        public double VNotchRecognitionMaximumWidthMm { get; set; } = 8.0d;
        public double VNotchRecognitionMinimumDimensionMm { get; set; } = 0.2d;
        public int VNotchRecognitionMaximumSegmentsPerSide { get; set; } = 4;
        public double VNotchRecognitionMaximumSideRatio { get; set; } = 2.35d;
        public double VNotchRecognitionMinimumDepthWidthRatio { get; set; } = 0.07d;
        public double VNotchRecognitionMaximumDepthWidthRatio { get; set; } = 6.0d;
        public double VNotchRecognitionWidthTolerancePercent { get; set; } = 0d;
        public double VNotchRecognitionDepthTolerancePercent { get; set; } = 25d;
        /// <summary>
        /// The holder name and logo path are plain text written back verbatim; Load does not check
        /// that the logo file exists.
        /// </summary>
        public string LicenseHolderName { get; set; } = "Linux";
        public string CompanyLogoPath { get; set; } = @"C:\SOFTWARE\PriveVia\linux-logo.png";
        // Indirizzo che UpdateService interroga per la versione più recente; vuoto = nessun controllo.
        public string UpdateCheckUrl { get; set; } = "";

        /// <summary>
        /// Keyed by command id with OrdinalIgnoreCase, so Save and save share one entry; the values
        /// are gesture strings. Load fills it from Shortcut.* lines, and the reset method restores
        /// a copy built with the same comparer.
        /// </summary>
        public System.Collections.Generic.Dictionary<string, string> Shortcuts { get; set; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Crea una configurazione nuova e completa, usata per il primo avvio
        /// o per stabilizzare file INI incompleti delle versioni di transizione.
        /// </summary>
        public static AppSettings CreateFactoryDefault()
        {
            // The instance starts with the property initializers; ShortcutRegistry.EnsureDefaults
            // then runs on it, so the map returned to Load's first-run path and to the reset
            // method has already gone through that step.
            var settings = new AppSettings();
            ShortcutRegistry.EnsureDefaults(settings);
            return settings;
        }

        /// <summary>
        /// Ripristina tutti i parametri post-installazione ai valori forniti da questa app,
        /// lasciando esclusivamente le scelte personali fatte dall'utente, come Cartella apertura
        /// ISO, Cartella salvataggio HPGL, lingua e layout dell'interfaccia.
        /// </summary>
        public void ResetToFactoryDefaultsPreservingUserChoices()
        {
            // The personal values are captured first and written back at the end, after the
            // factory copy, so the reset leaves them as they were, with InterfaceLayout normalised
            // on the way.
            string preservedLastOpenPath = LastOpenPath;
            string preservedLastSavePath = LastSavePath;
            string preservedLanguage = Language;
            string preservedInterfaceLayout = InterfaceLayout;
            // The copy is rebuilt with an explicit OrdinalIgnoreCase comparer, so the restored map
            // is case-insensitive even if a caller assigned Shortcuts a dictionary with another
            // comparer. Two keys differing only in case would make this constructor throw
            // ArgumentException.
            var preservedShortcuts = new System.Collections.Generic.Dictionary<string, string>(Shortcuts, StringComparer.OrdinalIgnoreCase);

            // A fresh factory instance is the single source of values here, so the reset follows
            // the property initializers rather than Load's literal fallbacks.
            var defaults = CreateFactoryDefault();

            // Each assignment below copies one factory value into this instance; a property
            // missing from this list keeps its current value through the reset.
            DefaultImportScale = defaults.DefaultImportScale;
            IsoImportScaleMode = defaults.IsoImportScaleMode;
            DefaultExportScale = defaults.DefaultExportScale;
            PltUnitsPerMm = defaults.PltUnitsPerMm;
            PltExportScale = defaults.PltExportScale;
            PltIncludeComments = defaults.PltIncludeComments;
            PltDestinationFolder = defaults.PltDestinationFolder;
            PltContourPen = defaults.PltContourPen;
            PltInternalLinesPen = defaults.PltInternalLinesPen;
            PltDrill1Pen = defaults.PltDrill1Pen;
            PltDrill2Pen = defaults.PltDrill2Pen;
            PltLabelsPen = defaults.PltLabelsPen;
            PltNotchesPen = defaults.PltNotchesPen;
            PltDrill1Symbol = defaults.PltDrill1Symbol;
            PltDrill1DiameterMm = defaults.PltDrill1DiameterMm;
            PltDrill2Symbol = defaults.PltDrill2Symbol;
            PltDrill2DiameterMm = defaults.PltDrill2DiameterMm;
            PltTextMode = defaults.PltTextMode;
            PltDrawingOrderMode = defaults.PltDrawingOrderMode;
            PltNotchPlacement = defaults.PltNotchPlacement;
            PltNotchLengthMm = defaults.PltNotchLengthMm;
            PltNotchWidthMm = defaults.PltNotchWidthMm;
            PltCustomDrawingOrder = defaults.PltCustomDrawingOrder;

            HpglImportExperimentalEnabled = defaults.HpglImportExperimentalEnabled;
            HpglImportScaleMode = defaults.HpglImportScaleMode;
            HpglImportCustomScaleMmPerUnit = defaults.HpglImportCustomScaleMmPerUnit;
            HpglImportReverseYAxis = defaults.HpglImportReverseYAxis;
            HpglImportCloseToleranceMm = defaults.HpglImportCloseToleranceMm;
            HpglImportJoinToleranceMm = defaults.HpglImportJoinToleranceMm;
            HpglImportCurveStepMm = defaults.HpglImportCurveStepMm;
            HpglImportMinimumPieceAreaMm2 = defaults.HpglImportMinimumPieceAreaMm2;
            HpglImportMinimumContourPoints = defaults.HpglImportMinimumContourPoints;
            HpglImportMinimumInternalSegmentLengthMm = defaults.HpglImportMinimumInternalSegmentLengthMm;
            HpglImportMaximumHoleDiameterMm = defaults.HpglImportMaximumHoleDiameterMm;
            HpglImportNotchMaximumLengthMm = defaults.HpglImportNotchMaximumLengthMm;
            HpglImportUsePenMapping = defaults.HpglImportUsePenMapping;
            HpglImportContourPen = defaults.HpglImportContourPen;
            HpglImportInternalLinesPen = defaults.HpglImportInternalLinesPen;
            HpglImportHolesPen = defaults.HpglImportHolesPen;
            HpglImportNotchesPen = defaults.HpglImportNotchesPen;
            HpglImportLabelsPen = defaults.HpglImportLabelsPen;
            HpglImportIgnorePen = defaults.HpglImportIgnorePen;
            HpglImportRecognizeClosedContours = defaults.HpglImportRecognizeClosedContours;
            HpglImportRecognizeInternalLines = defaults.HpglImportRecognizeInternalLines;
            HpglImportRecognizeHoles = defaults.HpglImportRecognizeHoles;
            HpglImportRecognizeNotches = defaults.HpglImportRecognizeNotches;
            HpglImportRecognizeGrainline = defaults.HpglImportRecognizeGrainline;
            HpglImportShowGrainline = defaults.HpglImportShowGrainline;
            HpglImportLabelsAsInternalSegments = defaults.HpglImportLabelsAsInternalSegments;
            HpglImportKeepRawDebugPaths = defaults.HpglImportKeepRawDebugPaths;
            HpglImportRemoveOuterFrameAndOutside = defaults.HpglImportRemoveOuterFrameAndOutside;
            HpglImportHealOpenContours = defaults.HpglImportHealOpenContours;
            HpglImportOpenContourCloseGapMm = defaults.HpglImportOpenContourCloseGapMm;
            HpglImportRecoverFrameEdgeRectangles = defaults.HpglImportRecoverFrameEdgeRectangles;
            HpglImportFrameEdgeRectangleToleranceMm = defaults.HpglImportFrameEdgeRectangleToleranceMm;

            DxfImportEnabled = defaults.DxfImportEnabled;
            DxfImportFallbackMmPerUnit = defaults.DxfImportFallbackMmPerUnit;
            DxfImportJoinToleranceMm = defaults.DxfImportJoinToleranceMm;
            DxfImportCurveStepMm = defaults.DxfImportCurveStepMm;
            DxfImportReverseYAxis = defaults.DxfImportReverseYAxis;
            DxfImportNestedClosedAsInternal = defaults.DxfImportNestedClosedAsInternal;
            DxfImportInternalPaths = defaults.DxfImportInternalPaths;
            DxfImportCirclesAsHoles = defaults.DxfImportCirclesAsHoles;
            DxfImportKeepOpenProfiles = defaults.DxfImportKeepOpenProfiles;

            ImportPenD1D2 = defaults.ImportPenD1D2;
            ExportPenD1D2 = defaults.ExportPenD1D2;
            ImportLabelsM31 = defaults.ImportLabelsM31;
            ExportLabelsM31 = defaults.ExportLabelsM31;
            M31ExportFormat = defaults.M31ExportFormat;
            ExportSlitNotchesM19 = defaults.ExportSlitNotchesM19;
            ExportHolesMode = defaults.ExportHolesMode;
            CutOrderStartCorner = defaults.CutOrderStartCorner;
            DefaultShrinkXPercent = defaults.DefaultShrinkXPercent;
            DefaultShrinkYPercent = defaults.DefaultShrinkYPercent;
            ShowButterflyAxis = defaults.ShowButterflyAxis;

            CollisionToleranceMm = defaults.CollisionToleranceMm;
            CollisionSegmentToleranceMm = defaults.CollisionSegmentToleranceMm;
            CollisionFineSlideStepMm = defaults.CollisionFineSlideStepMm;
            CollisionBinarySearchMinStepMm = defaults.CollisionBinarySearchMinStepMm;
            EnableIndustrialTouchSkip = defaults.EnableIndustrialTouchSkip;
            ExportValidationHardMode = defaults.ExportValidationHardMode;
            ColorPiecesByDirection = defaults.ColorPiecesByDirection;
            NestingThinkingTimeSeconds = defaults.NestingThinkingTimeSeconds;
            NestingRotationModeDegrees = defaults.NestingRotationModeDegrees;
            NestingBufferMm = defaults.NestingBufferMm;
            ManualPlacementBufferMm = defaults.ManualPlacementBufferMm;
            IndustrialNestingMode = defaults.IndustrialNestingMode;
            AutomaticSafetyGapMm = defaults.AutomaticSafetyGapMm;
            NfpMaximumAppliedPieces = defaults.NfpMaximumAppliedPieces;
            NfpLargeLayoutPieceThreshold = defaults.NfpLargeLayoutPieceThreshold;
            NfpAllowCompletionOvertime = defaults.NfpAllowCompletionOvertime;
            NfpCompletionOvertimeMaximumSeconds = defaults.NfpCompletionOvertimeMaximumSeconds;
            NfpControlledPlacementMaximumSeconds = defaults.NfpControlledPlacementMaximumSeconds;
            NfpPostCompactMaximumPasses = defaults.NfpPostCompactMaximumPasses;
            NfpPostCompactMaximumTests = defaults.NfpPostCompactMaximumTests;
            NfpLaneMaximumPasses = defaults.NfpLaneMaximumPasses;
            NfpLaneMaximumTests = defaults.NfpLaneMaximumTests;
            NfpFuseLaneIntoRotation = defaults.NfpFuseLaneIntoRotation;
            NfpRotationMaximumPasses = defaults.NfpRotationMaximumPasses;
            NfpRotationMaximumTests = defaults.NfpRotationMaximumTests;
            NfpRotationCurrentOnlyFirstPass = defaults.NfpRotationCurrentOnlyFirstPass;
            NfpRotationFocusedPolishEnabled = defaults.NfpRotationFocusedPolishEnabled;
            NfpRotationFocusedPolishStartPass = defaults.NfpRotationFocusedPolishStartPass;
            NfpRotationFocusedPolishMaximumPieces = defaults.NfpRotationFocusedPolishMaximumPieces;
            NfpRotationFocusedPolishMaximumTests = defaults.NfpRotationFocusedPolishMaximumTests;
            NfpClusterMaximumTests = defaults.NfpClusterMaximumTests;
            NfpClusterMaximumMilliseconds = defaults.NfpClusterMaximumMilliseconds;
            NfpClusterMaximumRounds = defaults.NfpClusterMaximumRounds;
            NfpClusterStageFirstPieceRotation = defaults.NfpClusterStageFirstPieceRotation;
            NfpClusterInitialMaximumSeeds = defaults.NfpClusterInitialMaximumSeeds;
            NfpClusterInitialMaximumPartnersPerSeed = defaults.NfpClusterInitialMaximumPartnersPerSeed;
            NfpClusterInitialPairTestBudget = defaults.NfpClusterInitialPairTestBudget;
            NfpClusterInitialFirstStageBudget = defaults.NfpClusterInitialFirstStageBudget;
            NfpClusterInitialSecondStageBudget = defaults.NfpClusterInitialSecondStageBudget;
            NfpClusterInitialFirstBeam = defaults.NfpClusterInitialFirstBeam;
            NfpClusterInitialSecondBeam = defaults.NfpClusterInitialSecondBeam;
            NfpClusterInitialRankedCandidates = defaults.NfpClusterInitialRankedCandidates;

ExperimentalNestingLabEnabled = defaults.ExperimentalNestingLabEnabled;
            DeepNestNextMaterialOnly = defaults.DeepNestNextMaterialOnly;
            DeepNestNextPlacementStrategy = defaults.DeepNestNextPlacementStrategy;
            DeepNestNextPopulationSize = defaults.DeepNestNextPopulationSize;
            DeepNestNextMutationRatePercent = defaults.DeepNestNextMutationRatePercent;
            DeepNestNextFinalValidationReserveSeconds = defaults.DeepNestNextFinalValidationReserveSeconds;
            // v3.2.63: nessun parametro utente del risultato esterno.
            DeepNestExternalImportEnabled = true;
            // The external Deep-Nest values are assigned as literals, not copied from the factory
            // instance, matching the fixed values Load assigns; they equal the initializers, so
            // either source gives the same result.
            DeepNestDisableInternalWhenExternalCandidate = true;
            DeepNestExternalResultsFolder = string.Empty;
            DeepNestExternalResultFileFilter = string.Empty;
            DeepNestDeleteExternalResultAfterSuccessfulImport = false;
            // The border tolerance is likewise the literal 2 mm that Load also forces.
            DeepNestBorderToleranceMm = 2d;
            DeepNestAutoCleanupEnabled = defaults.DeepNestAutoCleanupEnabled;
            DeepNestCleanupKeepDays = defaults.DeepNestCleanupKeepDays;
            DeepNestCleanupKeepRecentResults = defaults.DeepNestCleanupKeepRecentResults;

            SupportAutoCleanupEnabled = defaults.SupportAutoCleanupEnabled;
            SupportCleanupKeepDays = defaults.SupportCleanupKeepDays;
            SupportCleanupKeepRecentReports = defaults.SupportCleanupKeepRecentReports;

            EnableDebugDiagnostics = defaults.EnableDebugDiagnostics;
            ShowCollisionDebugOverlay = defaults.ShowCollisionDebugOverlay;
            ShowCollisionDebugText = defaults.ShowCollisionDebugText;
            ShowNestingDiagnosticLogs = defaults.ShowNestingDiagnosticLogs;
            ShowButterflyDiagnosticLogs = defaults.ShowButterflyDiagnosticLogs;
            ShowTechnicalWindowLogs = defaults.ShowTechnicalWindowLogs;
            LockPiecesOnOpen = defaults.LockPiecesOnOpen;
            KeyboardMoveStepMm = defaults.KeyboardMoveStepMm;
            KeyboardThrowMaxDistanceCm = defaults.KeyboardThrowMaxDistanceCm;
            MouseThrowMaxDistanceCm = defaults.MouseThrowMaxDistanceCm;
            EnableRightMouseThrow = defaults.EnableRightMouseThrow;

            ShowProfilePoints = defaults.ShowProfilePoints;
            ShowNotches = defaults.ShowNotches;
            ShowHoles = defaults.ShowHoles;
            ShowPieceNames = defaults.ShowPieceNames;
            ShowLabelsM31 = defaults.ShowLabelsM31;
            ShowDisabledSegments = defaults.ShowDisabledSegments;
            ShowCutDirectionArrows = defaults.ShowCutDirectionArrows;
            ButterflyMirrorToleranceMin = defaults.ButterflyMirrorToleranceMin;
            ButterflyMirrorTolerancePercent = defaults.ButterflyMirrorTolerancePercent;
            ShowButterflyIcon = defaults.ShowButterflyIcon;
            ShowLockedPieceIcon = defaults.ShowLockedPieceIcon;
            LockButterflyPairsMoveTogether = defaults.LockButterflyPairsMoveTogether;
            ButterflyCutAllAxisMode = defaults.ButterflyCutAllAxisMode;
            PlacementFillColor = defaults.PlacementFillColor;
            PlacementStrokeColor = defaults.PlacementStrokeColor;
            EnableCommonLineCut = defaults.EnableCommonLineCut;
            CommonLineMinLengthCm = defaults.CommonLineMinLengthCm;
            CommonLineToleranceMm = defaults.CommonLineToleranceMm;
            AllowPiecesOutsidePlacementArea = defaults.AllowPiecesOutsidePlacementArea;
            EnableSnap = defaults.EnableSnap;
            SnapToVertices = defaults.SnapToVertices;
            SnapToSegments = defaults.SnapToSegments;
            SnapToleranceMm = defaults.SnapToleranceMm;
            DefaultNotchType = defaults.DefaultNotchType;
            DefaultNotchSizeMm = defaults.DefaultNotchSizeMm;
            DefaultNotchWidthMm = defaults.DefaultNotchWidthMm;
            DefaultNotchAngleDeg = defaults.DefaultNotchAngleDeg;
            VNotchRecognitionMaximumDepthMm = defaults.VNotchRecognitionMaximumDepthMm;
            VNotchRecognitionMaximumWidthMm = defaults.VNotchRecognitionMaximumWidthMm;
            VNotchRecognitionMinimumDimensionMm = defaults.VNotchRecognitionMinimumDimensionMm;
            VNotchRecognitionMaximumSegmentsPerSide = defaults.VNotchRecognitionMaximumSegmentsPerSide;
            VNotchRecognitionMaximumSideRatio = defaults.VNotchRecognitionMaximumSideRatio;
            VNotchRecognitionMinimumDepthWidthRatio = defaults.VNotchRecognitionMinimumDepthWidthRatio;
            VNotchRecognitionMaximumDepthWidthRatio = defaults.VNotchRecognitionMaximumDepthWidthRatio;
            VNotchRecognitionWidthTolerancePercent = defaults.VNotchRecognitionWidthTolerancePercent;
            VNotchRecognitionDepthTolerancePercent = defaults.VNotchRecognitionDepthTolerancePercent;
            LicenseHolderName = defaults.LicenseHolderName;
            CompanyLogoPath = defaults.CompanyLogoPath;
            UpdateCheckUrl = defaults.UpdateCheckUrl;

            // Personal values go back last so that nothing above can overwrite them; Language is
            // restored verbatim, while InterfaceLayout passes through NormalizeInterfaceLayout.
            LastOpenPath = preservedLastOpenPath;
            LastSavePath = preservedLastSavePath;
            Language = preservedLanguage;
            InterfaceLayout = NormalizeInterfaceLayout(preservedInterfaceLayout);
            Shortcuts = preservedShortcuts;
            // The restored map is the case-insensitive copy taken at the start, and EnsureDefaults
            // runs on it as on the factory path. Nothing here calls Save, so the reset exists only
            // in memory until the caller saves.
            ShortcutRegistry.EnsureDefaults(this);
        }

        /// <summary>
        /// Builds settings from the file in three stages: per-key reads with literal fallbacks and
        /// clamps, the Shortcut.* scan, then an optional rewrite. A key missing from the file, or
        /// one whose value does not parse, takes the fallback written in its call, so a partial
        /// file still yields a complete object.
        /// </summary>
        public static AppSettings Load()
        {
            var settings = new AppSettings();
            // With no file present, the factory profile is built and saved at once; any exception
            // from that Save leaves Load, unlike the later rewrite, whose errors are swallowed.
            if (!File.Exists(SettingsPath))
            {
                // v3.2.13: un file di preferenze assente o precedente a un
                // aggiornamento non deve dipendere da initializer implicitamente
                // sparsi per la classe. Il primo avvio crea sempre un profilo
                // completo e allineato ai preset/factory default correnti.
                settings = CreateFactoryDefault();
                settings.Save();
                return settings;
            }

            // The lines are read once, and every Read* helper scans this array again for its own
            // key, so each key costs one linear pass; when a key appears more than once, the first
            // line that starts with key= wins.
            var lines = File.ReadAllLines(SettingsPath);
            settings.DefaultImportScale = ReadDouble(lines, "DefaultImportScale", 0.1d);
            settings.IsoImportScaleMode = NormalizeIsoImportScaleMode(ReadString(lines, "IsoImportScaleMode", "AutoWithFallback"));
            settings.DefaultExportScale = ReadDouble(lines, "DefaultExportScale", 0.025d);
            // Clamp pattern used throughout: Math.Max(low, Math.Min(high, value)). With
            // PltUnitsPerMm=0 the inner Min gives 0 and the outer Max lifts it to 0.001; with
            // 250000 the Min gives 100000.
            settings.PltUnitsPerMm = Math.Max(0.001d, Math.Min(100000d, ReadDouble(lines, "PltUnitsPerMm", 40.0d)));
            settings.PltExportScale = Math.Max(0.0001d, Math.Min(10000d, ReadDouble(lines, "PltExportScale", 1.0d)));
            settings.PltIncludeComments = ReadBool(lines, "PltIncludeComments", true);
            settings.PltDestinationFolder = ReadString(lines, "PltDestinationFolder", @"C:\hpgl");
            // NormalizePltPen limits each pen to 0..255, so PltContourPen=-1 reads as 0.
            settings.PltContourPen = NormalizePltPen(ReadInt(lines, "PltContourPen", 1));
            settings.PltInternalLinesPen = NormalizePltPen(ReadInt(lines, "PltInternalLinesPen", 1));
            settings.PltDrill1Pen = NormalizePltPen(ReadInt(lines, "PltDrill1Pen", 1));
            settings.PltDrill2Pen = NormalizePltPen(ReadInt(lines, "PltDrill2Pen", 1));
            settings.PltLabelsPen = NormalizePltPen(ReadInt(lines, "PltLabelsPen", 1));
            settings.PltNotchesPen = NormalizePltPen(ReadInt(lines, "PltNotchesPen", 1));
            settings.PltDrill1Symbol = NormalizePltHoleSymbol(ReadString(lines, "PltDrill1Symbol", "Cross"));
            settings.PltDrill1DiameterMm = Math.Max(0d, Math.Min(10000d, ReadDouble(lines, "PltDrill1DiameterMm", 5d)));
            settings.PltDrill2Symbol = NormalizePltHoleSymbol(ReadString(lines, "PltDrill2Symbol", "Circle"));
            settings.PltDrill2DiameterMm = Math.Max(0d, Math.Min(10000d, ReadDouble(lines, "PltDrill2DiameterMm", 5d)));
            settings.PltTextMode = NormalizePltTextMode(ReadString(lines, "PltTextMode", "Label"));
            settings.PltDrawingOrderMode = NormalizePltDrawingOrderMode(ReadString(lines, "PltDrawingOrderMode", "SequentialIso"));
            settings.PltNotchPlacement = NormalizePltNotchPlacement(ReadString(lines, "PltNotchPlacement", "DuringContour"));
            settings.PltNotchLengthMm = Math.Max(0d, Math.Min(10000d, ReadDouble(lines, "PltNotchLengthMm", 3d)));
            settings.PltNotchWidthMm = Math.Max(0d, Math.Min(10000d, ReadDouble(lines, "PltNotchWidthMm", 0d)));
            // The drawing order is rebuilt by NormalizePltCustomDrawingOrder, so unknown tokens
            // are dropped and missing ones appended in canonical order.
            settings.PltCustomDrawingOrder = NormalizePltCustomDrawingOrder(ReadString(lines, "PltCustomDrawingOrder", "Contours,Notches,Drill1,Drill2,InternalLines,Labels"));

            // v5: parametri import HPGL/PLT-E4
            settings.HpglImportExperimentalEnabled = ReadBool(lines, "HpglImportExperimentalEnabled", true);
            settings.HpglImportScaleMode = NormalizeHpglImportScaleMode(ReadString(lines, "HpglImportScaleMode", "Mm025"));
            settings.HpglImportCustomScaleMmPerUnit = Math.Max(0.000001d, Math.Min(100000d, ReadDouble(lines, "HpglImportCustomScaleMmPerUnit", 0.025d)));
            settings.HpglImportReverseYAxis = ReadBool(lines, "HpglImportReverseYAxis", false);
            settings.HpglImportCloseToleranceMm = Math.Max(0.001d, Math.Min(1000d, ReadDouble(lines, "HpglImportCloseToleranceMm", 0.25d)));
            settings.HpglImportJoinToleranceMm = Math.Max(0.001d, Math.Min(1000d, ReadDouble(lines, "HpglImportJoinToleranceMm", 0.20d)));
            settings.HpglImportCurveStepMm = Math.Max(0.001d, Math.Min(1000d, ReadDouble(lines, "HpglImportCurveStepMm", 1.0d)));
            settings.HpglImportMinimumPieceAreaMm2 = Math.Max(0d, Math.Min(100000000d, ReadDouble(lines, "HpglImportMinimumPieceAreaMm2", 1000d)));
            // Integer limits use Math.Max and Math.Min inline here, the same bounding logic as
            // ClampInt.
            settings.HpglImportMinimumContourPoints = Math.Max(0, Math.Min(100000, ReadInt(lines, "HpglImportMinimumContourPoints", 0)));
            settings.HpglImportMinimumInternalSegmentLengthMm = Math.Max(0d, Math.Min(100000d, ReadDouble(lines, "HpglImportMinimumInternalSegmentLengthMm", 0d)));
            settings.HpglImportMaximumHoleDiameterMm = Math.Max(0d, Math.Min(100000d, ReadDouble(lines, "HpglImportMaximumHoleDiameterMm", 10d)));
            settings.HpglImportNotchMaximumLengthMm = Math.Max(0d, Math.Min(100000d, ReadDouble(lines, "HpglImportNotchMaximumLengthMm", 10d)));
            settings.HpglImportUsePenMapping = ReadBool(lines, "HpglImportUsePenMapping", false);
            settings.HpglImportContourPen = NormalizePltPen(ReadInt(lines, "HpglImportContourPen", 1));
            settings.HpglImportInternalLinesPen = NormalizePltPen(ReadInt(lines, "HpglImportInternalLinesPen", 2));
            settings.HpglImportHolesPen = NormalizePltPen(ReadInt(lines, "HpglImportHolesPen", 3));
            settings.HpglImportNotchesPen = NormalizePltPen(ReadInt(lines, "HpglImportNotchesPen", 4));
            settings.HpglImportLabelsPen = NormalizePltPen(ReadInt(lines, "HpglImportLabelsPen", 5));
            // The ignore pen goes through the same 0..255 limit, so a stored 0 stays 0.
            settings.HpglImportIgnorePen = NormalizePltPen(ReadInt(lines, "HpglImportIgnorePen", 0));
            settings.HpglImportRecognizeClosedContours = ReadBool(lines, "HpglImportRecognizeClosedContours", true);
            settings.HpglImportRecognizeInternalLines = ReadBool(lines, "HpglImportRecognizeInternalLines", true);
            settings.HpglImportRecognizeHoles = ReadBool(lines, "HpglImportRecognizeHoles", true);
            settings.HpglImportRecognizeNotches = ReadBool(lines, "HpglImportRecognizeNotches", true);
            settings.HpglImportRecognizeGrainline = ReadBool(lines, "HpglImportRecognizeGrainline", true);
            settings.HpglImportShowGrainline = ReadBool(lines, "HpglImportShowGrainline", true);
            settings.HpglImportLabelsAsInternalSegments = ReadBool(lines, "HpglImportLabelsAsInternalSegments", false);
            settings.HpglImportKeepRawDebugPaths = ReadBool(lines, "HpglImportKeepRawDebugPaths", true);
            settings.HpglImportRemoveOuterFrameAndOutside = ReadBool(lines, "HpglImportRemoveOuterFrameAndOutside", true);
            settings.HpglImportHealOpenContours = ReadBool(lines, "HpglImportHealOpenContours", true);
            settings.HpglImportOpenContourCloseGapMm = Math.Max(0d, Math.Min(1000d, ReadDouble(lines, "HpglImportOpenContourCloseGapMm", 30d)));
            settings.HpglImportRecoverFrameEdgeRectangles = ReadBool(lines, "HpglImportRecoverFrameEdgeRectangles", true);
            settings.HpglImportFrameEdgeRectangleToleranceMm = Math.Max(0d, Math.Min(1000d, ReadDouble(lines, "HpglImportFrameEdgeRectangleToleranceMm", 40d)));

            // v5.1: parametri import DXF R12/R14
            settings.DxfImportEnabled = ReadBool(lines, "DxfImportEnabled", true);
            settings.DxfImportFallbackMmPerUnit = Math.Max(0.000001d, Math.Min(100000d, ReadDouble(lines, "DxfImportFallbackMmPerUnit", 1.0d)));
            settings.DxfImportJoinToleranceMm = Math.Max(0.0001d, Math.Min(1000d, ReadDouble(lines, "DxfImportJoinToleranceMm", 0.08d)));
            settings.DxfImportCurveStepMm = Math.Max(0.01d, Math.Min(1000d, ReadDouble(lines, "DxfImportCurveStepMm", 1.0d)));
            settings.DxfImportReverseYAxis = ReadBool(lines, "DxfImportReverseYAxis", false);
            settings.DxfImportNestedClosedAsInternal = ReadBool(lines, "DxfImportNestedClosedAsInternal", true);
            settings.DxfImportInternalPaths = ReadBool(lines, "DxfImportInternalPaths", true);
            settings.DxfImportCirclesAsHoles = ReadBool(lines, "DxfImportCirclesAsHoles", true);
            settings.DxfImportKeepOpenProfiles = ReadBool(lines, "DxfImportKeepOpenProfiles", true);

            settings.ImportPenD1D2 = ReadBool(lines, "ImportPenD1D2", true);
            settings.ExportPenD1D2 = ReadBool(lines, "ExportPenD1D2", true);
            settings.ImportLabelsM31 = ReadBool(lines, "ImportLabelsM31", true);
            settings.ExportLabelsM31 = ReadBool(lines, "ExportLabelsM31", true);
            settings.M31ExportFormat = NormalizeM31ExportFormat(ReadString(lines, "M31ExportFormat", "Separate"));
            settings.ExportSlitNotchesM19 = ReadBool(lines, "ExportSlitNotchesM19", true);
            settings.ExportHolesMode = NormalizeExportHolesMode(ReadString(lines, "ExportHolesMode", "Original"));
            settings.CutOrderStartCorner = NormalizeCutOrderStartCorner(ReadString(lines, "CutOrderStartCorner", "TopLeft"));
            // From here on, many values are taken exactly as parsed: shrink percentages, thinking
            // time, buffers, the safety gap and the collision tolerances have no range check on
            // Load or Save.
            settings.DefaultShrinkXPercent = ReadDouble(lines, "DefaultShrinkXPercent", 100d);
            settings.DefaultShrinkYPercent = ReadDouble(lines, "DefaultShrinkYPercent", 100d);
            settings.ShowButterflyAxis = ReadBool(lines, "ShowButterflyAxis", false);
            settings.ColorPiecesByDirection = ReadBool(lines, "ColorPiecesByDirection", false);
            settings.NestingThinkingTimeSeconds = ReadDouble(lines, "NestingThinkingTimeSeconds", 600d);
            // The rotation mode is checked after reading rather than clamped, because only three
            // discrete values are allowed; a stored 45 or 270 becomes 90, and a missing or
            // unparsable value has already become 90 through the fallback.
            settings.NestingRotationModeDegrees = ReadInt(lines, "NestingRotationModeDegrees", 90);
            if (settings.NestingRotationModeDegrees != 0
                && settings.NestingRotationModeDegrees != 90
                && settings.NestingRotationModeDegrees != 180)
            {
                settings.NestingRotationModeDegrees = 90;
            }
            settings.NestingBufferMm = ReadDouble(lines, "NestingBufferMm", 0d);
            settings.ManualPlacementBufferMm = ReadDouble(lines, "ManualPlacementBufferMm", 0d);
            settings.IndustrialNestingMode = ReadBool(lines, "IndustrialNestingMode", false);
            settings.AutomaticSafetyGapMm = ReadDouble(lines, "AutomaticSafetyGapMm", 0.4d);
            // ClampInt applies a range per key; for example NfpMaximumAppliedPieces=-5 becomes 0
            // and 5000 becomes 1000.
            settings.NfpMaximumAppliedPieces = ClampInt(ReadInt(lines, "NfpMaximumAppliedPieces", 0), 0, 1000);
            settings.NfpLargeLayoutPieceThreshold = ClampInt(ReadInt(lines, "NfpLargeLayoutPieceThreshold", 3), 0, 1000);
            settings.NfpAllowCompletionOvertime = ReadBool(lines, "NfpAllowCompletionOvertime", false);
            // 24 * 60 * 60 is 86400, so the overtime limit is at most one day's worth of seconds.
            settings.NfpCompletionOvertimeMaximumSeconds = ClampInt(ReadInt(lines, "NfpCompletionOvertimeMaximumSeconds", 60), 0, 24 * 60 * 60);
            // ClampDouble gives the controlled-placement time a floor of 1 second and a ceiling of
            // 3600, so a stored 0 becomes 1.
            settings.NfpControlledPlacementMaximumSeconds = ClampDouble(ReadDouble(lines, "NfpControlledPlacementMaximumSeconds", 24d), 1d, 3600d);
            settings.NfpPostCompactMaximumPasses = ClampInt(ReadInt(lines, "NfpPostCompactMaximumPasses", 4), 0, 50);
            settings.NfpPostCompactMaximumTests = ClampInt(ReadInt(lines, "NfpPostCompactMaximumTests", 6000), 0, 1_000_000);
            settings.NfpLaneMaximumPasses = ClampInt(ReadInt(lines, "NfpLaneMaximumPasses", 3), 0, 50);
            settings.NfpLaneMaximumTests = ClampInt(ReadInt(lines, "NfpLaneMaximumTests", 7000), 0, 1_000_000);
            settings.NfpFuseLaneIntoRotation = ReadBool(lines, "NfpFuseLaneIntoRotation", true);
            settings.NfpRotationMaximumPasses = ClampInt(ReadInt(lines, "NfpRotationMaximumPasses", 2), 0, 50);
            settings.NfpRotationMaximumTests = ClampInt(ReadInt(lines, "NfpRotationMaximumTests", 7500), 0, 1_000_000);
            settings.NfpRotationCurrentOnlyFirstPass = ReadBool(lines, "NfpRotationCurrentOnlyFirstPass", false);
            settings.NfpRotationFocusedPolishEnabled = ReadBool(lines, "NfpRotationFocusedPolishEnabled", false);
            // The focused-polish start pass and piece count, and the cluster seed, partner, budget
            // and beam settings below, have a lower bound of 1, while the plain test counters
            // accept 0.
            settings.NfpRotationFocusedPolishStartPass = ClampInt(ReadInt(lines, "NfpRotationFocusedPolishStartPass", 3), 1, 50);
            settings.NfpRotationFocusedPolishMaximumPieces = ClampInt(ReadInt(lines, "NfpRotationFocusedPolishMaximumPieces", 4), 1, 1000);
            settings.NfpRotationFocusedPolishMaximumTests = ClampInt(ReadInt(lines, "NfpRotationFocusedPolishMaximumTests", 650), 0, 1_000_000);
            settings.NfpClusterMaximumTests = ClampInt(ReadInt(lines, "NfpClusterMaximumTests", 5600), 0, 1_000_000);
            // The cluster time limit is kept between 100 ms and 3600000 ms, which is one hour.
            settings.NfpClusterMaximumMilliseconds = ClampInt(ReadInt(lines, "NfpClusterMaximumMilliseconds", 20000), 100, 3_600_000);
            settings.NfpClusterMaximumRounds = ClampInt(ReadInt(lines, "NfpClusterMaximumRounds", 4), 0, 100);
            settings.NfpClusterStageFirstPieceRotation = ReadBool(lines, "NfpClusterStageFirstPieceRotation", false);
            settings.NfpClusterInitialMaximumSeeds = ClampInt(ReadInt(lines, "NfpClusterInitialMaximumSeeds", 3), 1, 100);
            settings.NfpClusterInitialMaximumPartnersPerSeed = ClampInt(ReadInt(lines, "NfpClusterInitialMaximumPartnersPerSeed", 2), 1, 100);
            settings.NfpClusterInitialPairTestBudget = ClampInt(ReadInt(lines, "NfpClusterInitialPairTestBudget", 500), 1, 1_000_000);
            settings.NfpClusterInitialFirstStageBudget = ClampInt(ReadInt(lines, "NfpClusterInitialFirstStageBudget", 130), 1, 1_000_000);
            settings.NfpClusterInitialSecondStageBudget = ClampInt(ReadInt(lines, "NfpClusterInitialSecondStageBudget", 210), 1, 1_000_000);
            settings.NfpClusterInitialFirstBeam = ClampInt(ReadInt(lines, "NfpClusterInitialFirstBeam", 3), 1, 100);
            settings.NfpClusterInitialSecondBeam = ClampInt(ReadInt(lines, "NfpClusterInitialSecondBeam", 3), 1, 100);
            settings.NfpClusterInitialRankedCandidates = ClampInt(ReadInt(lines, "NfpClusterInitialRankedCandidates", 26), 1, 10_000);
settings.ExperimentalNestingLabEnabled = ReadBool(lines, "ExperimentalNestingLabEnabled", false);
            settings.DeepNestNextMaterialOnly = ReadBool(lines, "DeepNestNextMaterialOnly", true);
            settings.DeepNestNextPlacementStrategy = NormalizeDeepNestNextPlacementStrategy(ReadString(lines, "DeepNestNextPlacementStrategy", "gravity"));
            // These ranges are the same ones Save applies, so values set in code are bounded
            // whether they are written or read.
            settings.DeepNestNextPopulationSize = ClampInt(ReadInt(lines, "DeepNestNextPopulationSize", 10), 3, 50);
            settings.DeepNestNextMutationRatePercent = ClampInt(ReadInt(lines, "DeepNestNextMutationRatePercent", 15), 1, 50);
            settings.DeepNestNextFinalValidationReserveSeconds = ClampDouble(ReadDouble(lines, "DeepNestNextFinalValidationReserveSeconds", 9.5d), 1d, 30d);
            // v3.2.63: questi parametri non sono più configurabili dall'operatore.
            settings.DeepNestExternalImportEnabled = true;
            // Fixed values: whatever the file says for these keys is ignored here and by the reset
            // method. Their presence in the file is what ContainsLegacyOptionLine831 looks for to
            // trigger the rewrite below.
            settings.DeepNestDisableInternalWhenExternalCandidate = true;
            settings.DeepNestExternalResultsFolder = string.Empty;
            settings.DeepNestExternalResultFileFilter = string.Empty;
            settings.DeepNestDeleteExternalResultAfterSuccessfulImport = false;
            settings.DeepNestBorderToleranceMm = 2d;
            settings.DeepNestAutoCleanupEnabled = ReadBool(lines, "DeepNestAutoCleanupEnabled", true);
            // A stored 0 days becomes 1 and a stored 2 results becomes 5, matching the ranges Save
            // applies.
            settings.DeepNestCleanupKeepDays = ClampInt(ReadInt(lines, "DeepNestCleanupKeepDays", 7), 1, 365);
            settings.DeepNestCleanupKeepRecentResults = ClampInt(ReadInt(lines, "DeepNestCleanupKeepRecentResults", 30), 5, 500);

            settings.SupportAutoCleanupEnabled = ReadBool(lines, "SupportAutoCleanupEnabled", true);
            settings.SupportCleanupKeepDays = ClampInt(ReadInt(lines, "SupportCleanupKeepDays", 30), 1, 3650);
            settings.SupportCleanupKeepRecentReports = ClampInt(ReadInt(lines, "SupportCleanupKeepRecentReports", 50), 5, 1000);

            settings.EnableDebugDiagnostics = ReadBool(lines, "EnableDebugDiagnostics", false);
            // The diagnostic flags are read only when the switch is on; otherwise they are forced
            // off even if the file sets them true, so setting EnableDebugDiagnostics to false
            // turns off all five.
            if (settings.EnableDebugDiagnostics)
            {
                settings.ShowCollisionDebugOverlay = ReadBool(lines, "ShowCollisionDebugOverlay", false);
                settings.ShowCollisionDebugText = ReadBool(lines, "ShowCollisionDebugText", false);
                settings.ShowNestingDiagnosticLogs = ReadBool(lines, "ShowNestingDiagnosticLogs", false);
                settings.ShowButterflyDiagnosticLogs = ReadBool(lines, "ShowButterflyDiagnosticLogs", false);
                settings.ShowTechnicalWindowLogs = ReadBool(lines, "ShowTechnicalWindowLogs", false);
            }
            else
            {
                settings.ShowCollisionDebugOverlay = false;
                settings.ShowCollisionDebugText = false;
                settings.ShowNestingDiagnosticLogs = false;
                settings.ShowButterflyDiagnosticLogs = false;
                settings.ShowTechnicalWindowLogs = false;
            }
            settings.LockPiecesOnOpen = ReadBool(lines, "LockPiecesOnOpen", false);
            settings.KeyboardMoveStepMm = ReadDouble(lines, "KeyboardMoveStepMm", 10d);
            settings.KeyboardThrowMaxDistanceCm = ReadDouble(lines, "KeyboardThrowMaxDistanceCm", 200d);
            settings.MouseThrowMaxDistanceCm = ReadDouble(lines, "MouseThrowMaxDistanceCm", 200d);
            settings.EnableRightMouseThrow = ReadBool(lines, "EnableRightMouseThrow", true);
            // Paths are read verbatim apart from the trimming in ReadString, with no existence
            // check.
            settings.LastOpenPath = ReadString(lines, "LastOpenPath", @"C:\ISO");
            settings.LastSavePath = ReadString(lines, "LastSavePath", @"C:\hpgl");
            // Language and layout are canonicalised, so an unknown language code reads as it-IT
            // and an unknown layout as Original.
            settings.Language = NormalizeLanguage(ReadString(lines, "Language", "it-IT"));
            settings.InterfaceLayout = NormalizeInterfaceLayout(ReadString(lines, "InterfaceLayout", "Original"));
            settings.CollisionToleranceMm = ReadDouble(lines, "CollisionToleranceMm", 0.8d);
            settings.CollisionSegmentToleranceMm = ReadDouble(lines, "CollisionSegmentToleranceMm", 0.28d);
            settings.CollisionFineSlideStepMm = ReadDouble(lines, "CollisionFineSlideStepMm", 0.05d);
            settings.CollisionBinarySearchMinStepMm = ReadDouble(lines, "CollisionBinarySearchMinStepMm", 0.02d);
            settings.EnableIndustrialTouchSkip = ReadBool(lines, "EnableIndustrialTouchSkip", true);
            settings.ExportValidationHardMode = ReadBool(lines, "ExportValidationHardMode", false);
            settings.ShowProfilePoints = ReadBool(lines, "ShowProfilePoints", false);
            settings.ShowNotches = ReadBool(lines, "ShowNotches", false);
            settings.ShowHoles = ReadBool(lines, "ShowHoles", false);
            settings.ShowPieceNames = ReadBool(lines, "ShowPieceNames", false);
            settings.ShowLabelsM31 = ReadBool(lines, "ShowLabelsM31", false);
            settings.ShowDisabledSegments = ReadBool(lines, "ShowDisabledSegments", true);
            settings.ShowCutDirectionArrows = ReadBool(lines, "ShowCutDirectionArrows", false);
            settings.ButterflyMirrorToleranceMin = ReadDouble(lines, "ButterflyMirrorToleranceMin", 30d);
            settings.ButterflyMirrorTolerancePercent = ReadDouble(lines, "ButterflyMirrorTolerancePercent", 25d);
            settings.ShowButterflyIcon = ReadBool(lines, "ShowButterflyIcon", false);
            settings.ShowLockedPieceIcon = ReadBool(lines, "ShowLockedPieceIcon", false);
            settings.LockButterflyPairsMoveTogether = ReadBool(lines, "LockButterflyPairsMoveTogether", true);
            settings.ButterflyCutAllAxisMode = NormalizeButterflyCutAllAxisMode(ReadString(lines, "ButterflyCutAllAxisMode", "Both"));
            settings.PlacementFillColor = ReadString(lines, "PlacementFillColor", "#33FFFFFF");
            settings.PlacementStrokeColor = ReadString(lines, "PlacementStrokeColor", "#FFD700");
            settings.AllowPiecesOutsidePlacementArea = ReadBool(lines, "AllowPiecesOutsidePlacementArea", true);
            settings.EnableCommonLineCut = ReadBool(lines, "EnableCommonLineCut", true);
            settings.CommonLineMinLengthCm = ReadDouble(lines, "CommonLineMinLengthCm", 3d);
            settings.CommonLineToleranceMm = ReadDouble(lines, "CommonLineToleranceMm", 1d);
            settings.EnableSnap = ReadBool(lines, "EnableSnap", true);
            settings.SnapToVertices = ReadBool(lines, "SnapToVertices", true);
            settings.SnapToSegments = ReadBool(lines, "SnapToSegments", true);
            settings.SnapToleranceMm = ReadDouble(lines, "SnapToleranceMm", 2d);
            settings.DefaultNotchType = NormalizeNotchType(ReadString(lines, "DefaultNotchType", "V"));
            settings.DefaultNotchSizeMm = ReadDouble(lines, "DefaultNotchSizeMm", 3d);
            settings.DefaultNotchWidthMm = ReadDouble(lines, "DefaultNotchWidthMm", 6d);
            settings.DefaultNotchAngleDeg = ReadDouble(lines, "DefaultNotchAngleDeg", 0d);
            // The V-notch thresholds are clamped with ClampDouble and ClampInt to the same ranges
            // Save uses; a stored 0 for the maximum depth becomes 0.2.
            settings.VNotchRecognitionMaximumDepthMm = ClampDouble(ReadDouble(lines, "VNotchRecognitionMaximumDepthMm", 8d), 0.2, 10000d);
            settings.VNotchRecognitionMaximumWidthMm = ClampDouble(ReadDouble(lines, "VNotchRecognitionMaximumWidthMm", 8d), 0.2, 10000d);
            settings.VNotchRecognitionMinimumDimensionMm = ClampDouble(ReadDouble(lines, "VNotchRecognitionMinimumDimensionMm", 0.2d), 0.01, 1000d);
            settings.VNotchRecognitionMaximumSegmentsPerSide = ClampInt(ReadInt(lines, "VNotchRecognitionMaximumSegmentsPerSide", 4), 1, 20);
            settings.VNotchRecognitionMaximumSideRatio = ClampDouble(ReadDouble(lines, "VNotchRecognitionMaximumSideRatio", 2.35d), 1d, 20d);
            settings.VNotchRecognitionMinimumDepthWidthRatio = ClampDouble(ReadDouble(lines, "VNotchRecognitionMinimumDepthWidthRatio", 0.07d), 0.001d, 100d);
            settings.VNotchRecognitionMaximumDepthWidthRatio = ClampDouble(ReadDouble(lines, "VNotchRecognitionMaximumDepthWidthRatio", 6.0d), 0.001d, 100d);
            settings.VNotchRecognitionWidthTolerancePercent = ClampDouble(ReadDouble(lines, "VNotchRecognitionWidthTolerancePercent", 0d), 0d, 1000d);
            settings.VNotchRecognitionDepthTolerancePercent = ClampDouble(ReadDouble(lines, "VNotchRecognitionDepthTolerancePercent", 25d), 0d, 1000d);
            // Holder name, logo path and update address are read verbatim; an absent key yields
            // the literal given in each call.
            settings.LicenseHolderName = ReadString(lines, "LicenseHolderName", "Linux");
            settings.CompanyLogoPath = ReadString(lines, "CompanyLogoPath", @"C:\SOFTWARE\PriveVia\linux-logo.png");
            settings.UpdateCheckUrl = ReadString(lines, "UpdateCheckUrl", "");
            // Shortcuts come from every line beginning with Shortcut., in any letter case. Unlike
            // the Read* helpers, which take the first match, a later line with the same id
            // replaces an earlier one, because the indexer assignment overwrites.
            foreach (var line in lines)
            {
                if (line.StartsWith("Shortcut.", StringComparison.OrdinalIgnoreCase))
                {
                    var idx = line.IndexOf('=');
                    // The prefix Shortcut. is 9 characters, so an id exists only if '=' comes
                    // after index 9. For Shortcut.Save=Ctrl+S the '=' is at 13, the id is
                    // Substring(9, 4), giving Save, and the gesture is Ctrl+S; Shortcut.=X has '='
                    // at 9 and is skipped.
                    if (idx > 9)
                    {
                        var id = line.Substring(9, idx - 9).Trim();
                        var gesture = line.Substring(idx + 1).Trim();
                        // An id made only of spaces, as in Shortcut.   =X, is dropped; an empty
                        // gesture is kept as an empty string.
                        if (!string.IsNullOrWhiteSpace(id))
                            settings.Shortcuts[id] = gesture;
                    }
                }
            }
            // EnsureDefaults runs after the file's shortcuts are in the map, so those entries are
            // already present when it is called.
            ShortcutRegistry.EnsureDefaults(settings);

            // v3.2.20: migrazione esplicita e leggera. Se il vecchio profilo
            // contiene ancora chiavi riferite a funzioni rimosse, rigeneriamo
            // subito lo stesso INI in formato canonico. Non tocchiamo mai opzioni
            // valide dell'utente; in caso di errore di scrittura proseguiamo con
            // la lettura già pulita in memoria.
            if (ContainsLegacyOptionLine831(lines))
            {
                // Save does not write the matching keys, so the rewritten file no longer matches
                // and the rewrite happens once per such file; a failed write is swallowed and the
                // in-memory settings are still returned.
                try { settings.Save(); } catch { }
            }

            return settings;
        }

        /// <summary>
        /// Returns true when the lines contain a key that Save never writes: one of the six fixed
        /// Deep-Nest external keys, or one of the five diagnostic flags while
        /// EnableDebugDiagnostics is not true. A file produced by Save matches neither condition,
        /// which keeps Load from rewriting the file on every start.
        /// </summary>
        private static bool ContainsLegacyOptionLine831(System.Collections.Generic.IEnumerable<string> lines)
        {
            // A null sequence becomes an empty list, and each null line is treated as empty, so
            // the method returns false instead of throwing.
            var allLines = lines?.ToList() ?? new System.Collections.Generic.List<string>();
            // Pre-scan over all lines: diagnostics count as on if any trimmed line has the key
            // EnableDebugDiagnostics with value true in any letter case. Unlike ReadString, this
            // also tolerates spaces around the key and the '='.
            bool diagnosticsEnabled = allLines.Any(rawLine =>
            {
                var candidate = (rawLine ?? string.Empty).Trim();
                var idx = candidate.IndexOf('=');
                // A line with no '=' or with '=' first cannot name the switch.
                if (idx <= 0) return false;
                var key = candidate.Substring(0, idx).Trim();
                var value = candidate.Substring(idx + 1).Trim();
                return key.Equals("EnableDebugDiagnostics", StringComparison.OrdinalIgnoreCase)
                    && value.Equals("true", StringComparison.OrdinalIgnoreCase);
            });

            foreach (var raw in allLines)
            {
                var line = (raw ?? string.Empty).Trim();
                // Blank lines and lines starting with # are skipped; a line without '=' is tested
                // as a whole, so a bare key also counts.
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
                var idx = line.IndexOf('=');
                var key = idx >= 0 ? line.Substring(0, idx).Trim() : line;

                // Chiavi eliminate dai pannelli operativi.
                if (key.Equals("DeepNestExternalImportEnabled", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("DeepNestDisableInternalWhenExternalCandidate", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("DeepNestExternalResultsFolder", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("DeepNestExternalResultFileFilter", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("DeepNestDeleteExternalResultAfterSuccessfulImport", StringComparison.OrdinalIgnoreCase)
                    || key.Equals("DeepNestBorderToleranceMm", StringComparison.OrdinalIgnoreCase))
                {
                    // One fixed Deep-Nest key is enough; the scan stops at the first match.
                    return true;
                }

                // Le scorciatoie debug restano supportate solo se esplicitamente abilitate.
                if (!diagnosticsEnabled
                    && (key.Equals("ShowCollisionDebugOverlay", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("ShowCollisionDebugText", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("ShowNestingDiagnosticLogs", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("ShowButterflyDiagnosticLogs", StringComparison.OrdinalIgnoreCase)
                        || key.Equals("ShowTechnicalWindowLogs", StringComparison.OrdinalIgnoreCase)))
                {
                    // Diagnostic keys count as a match only when the pre-scan found the switch
                    // off, mirroring Save, which writes them only when it is on.
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes each persisted property as key=value in a fixed order, with doubles in the
        /// invariant culture and booleans as True or False, which bool.TryParse reads back.
        /// Enumerated strings, pens and some numeric limits are normalised or clamped on the way
        /// out; other values are written as they are in memory.
        /// </summary>
        public void Save()
        {
            // The order of this list is the order in the file; Load finds keys by name, so
            // reordering entries does not affect reading. The six fixed Deep-Nest external keys
            // have no entry, and the diagnostic flags are added only below.
            var lines = new System.Collections.Generic.List<string>
            {
                "DefaultImportScale=" + DefaultImportScale.ToString(CultureInfo.InvariantCulture),
                "IsoImportScaleMode=" + NormalizeIsoImportScaleMode(IsoImportScaleMode),
                "DefaultExportScale=" + DefaultExportScale.ToString(CultureInfo.InvariantCulture),
                "PltUnitsPerMm=" + PltUnitsPerMm.ToString(CultureInfo.InvariantCulture),
                "PltExportScale=" + PltExportScale.ToString(CultureInfo.InvariantCulture),
                $"PltIncludeComments={PltIncludeComments}",
                "PltDestinationFolder=" + PltDestinationFolder,
                $"PltContourPen={NormalizePltPen(PltContourPen)}",
                $"PltInternalLinesPen={NormalizePltPen(PltInternalLinesPen)}",
                $"PltDrill1Pen={NormalizePltPen(PltDrill1Pen)}",
                $"PltDrill2Pen={NormalizePltPen(PltDrill2Pen)}",
                $"PltLabelsPen={NormalizePltPen(PltLabelsPen)}",
                $"PltNotchesPen={NormalizePltPen(PltNotchesPen)}",
                "PltDrill1Symbol=" + NormalizePltHoleSymbol(PltDrill1Symbol),
                "PltDrill1DiameterMm=" + PltDrill1DiameterMm.ToString(CultureInfo.InvariantCulture),
                "PltDrill2Symbol=" + NormalizePltHoleSymbol(PltDrill2Symbol),
                "PltDrill2DiameterMm=" + PltDrill2DiameterMm.ToString(CultureInfo.InvariantCulture),
                "PltTextMode=" + NormalizePltTextMode(PltTextMode),
                "PltDrawingOrderMode=" + NormalizePltDrawingOrderMode(PltDrawingOrderMode),
                "PltNotchPlacement=" + NormalizePltNotchPlacement(PltNotchPlacement),
                "PltNotchLengthMm=" + Math.Max(0, PltNotchLengthMm).ToString(CultureInfo.InvariantCulture),
"PltNotchWidthMm=" + Math.Max(0, PltNotchWidthMm).ToString(CultureInfo.InvariantCulture),
                "PltCustomDrawingOrder=" + NormalizePltCustomDrawingOrder(PltCustomDrawingOrder),
                $"HpglImportExperimentalEnabled={HpglImportExperimentalEnabled}",
                "HpglImportScaleMode=" + NormalizeHpglImportScaleMode(HpglImportScaleMode),
                "HpglImportCustomScaleMmPerUnit=" + HpglImportCustomScaleMmPerUnit.ToString(CultureInfo.InvariantCulture),
                $"HpglImportReverseYAxis={HpglImportReverseYAxis}",
                "HpglImportCloseToleranceMm=" + HpglImportCloseToleranceMm.ToString(CultureInfo.InvariantCulture),
                "HpglImportJoinToleranceMm=" + HpglImportJoinToleranceMm.ToString(CultureInfo.InvariantCulture),
                "HpglImportCurveStepMm=" + HpglImportCurveStepMm.ToString(CultureInfo.InvariantCulture),
                "HpglImportMinimumPieceAreaMm2=" + HpglImportMinimumPieceAreaMm2.ToString(CultureInfo.InvariantCulture),
                "HpglImportMinimumContourPoints=" + Math.Max(0, HpglImportMinimumContourPoints).ToString(CultureInfo.InvariantCulture),
                "HpglImportMinimumInternalSegmentLengthMm=" + Math.Max(0d, HpglImportMinimumInternalSegmentLengthMm).ToString(CultureInfo.InvariantCulture),
                "HpglImportMaximumHoleDiameterMm=" + HpglImportMaximumHoleDiameterMm.ToString(CultureInfo.InvariantCulture),
                "HpglImportNotchMaximumLengthMm=" + HpglImportNotchMaximumLengthMm.ToString(CultureInfo.InvariantCulture),
                $"HpglImportUsePenMapping={HpglImportUsePenMapping}",
                $"HpglImportContourPen={NormalizePltPen(HpglImportContourPen)}",
                $"HpglImportInternalLinesPen={NormalizePltPen(HpglImportInternalLinesPen)}",
                $"HpglImportHolesPen={NormalizePltPen(HpglImportHolesPen)}",
                $"HpglImportNotchesPen={NormalizePltPen(HpglImportNotchesPen)}",
                $"HpglImportLabelsPen={NormalizePltPen(HpglImportLabelsPen)}",
                $"HpglImportIgnorePen={NormalizePltPen(HpglImportIgnorePen)}",
                $"HpglImportRecognizeClosedContours={HpglImportRecognizeClosedContours}",
                $"HpglImportRecognizeInternalLines={HpglImportRecognizeInternalLines}",
                $"HpglImportRecognizeHoles={HpglImportRecognizeHoles}",
                $"HpglImportRecognizeNotches={HpglImportRecognizeNotches}",
                $"HpglImportRecognizeGrainline={HpglImportRecognizeGrainline}",
                $"HpglImportShowGrainline={HpglImportShowGrainline}",
                $"HpglImportLabelsAsInternalSegments={HpglImportLabelsAsInternalSegments}",
                $"HpglImportKeepRawDebugPaths={HpglImportKeepRawDebugPaths}",
                $"HpglImportRemoveOuterFrameAndOutside={HpglImportRemoveOuterFrameAndOutside}",
                $"HpglImportHealOpenContours={HpglImportHealOpenContours}",
                "HpglImportOpenContourCloseGapMm=" + HpglImportOpenContourCloseGapMm.ToString(CultureInfo.InvariantCulture),
                $"HpglImportRecoverFrameEdgeRectangles={HpglImportRecoverFrameEdgeRectangles}",
                "HpglImportFrameEdgeRectangleToleranceMm=" + HpglImportFrameEdgeRectangleToleranceMm.ToString(CultureInfo.InvariantCulture),
                $"DxfImportEnabled={DxfImportEnabled}",
                "DxfImportFallbackMmPerUnit=" + DxfImportFallbackMmPerUnit.ToString(CultureInfo.InvariantCulture),
                "DxfImportJoinToleranceMm=" + DxfImportJoinToleranceMm.ToString(CultureInfo.InvariantCulture),
                "DxfImportCurveStepMm=" + DxfImportCurveStepMm.ToString(CultureInfo.InvariantCulture),
                $"DxfImportReverseYAxis={DxfImportReverseYAxis}",
                $"DxfImportNestedClosedAsInternal={DxfImportNestedClosedAsInternal}",
                $"DxfImportInternalPaths={DxfImportInternalPaths}",
                $"DxfImportCirclesAsHoles={DxfImportCirclesAsHoles}",
                $"DxfImportKeepOpenProfiles={DxfImportKeepOpenProfiles}",
                $"ImportPenD1D2={ImportPenD1D2}",
                $"ExportPenD1D2={ExportPenD1D2}",
                $"ImportLabelsM31={ImportLabelsM31}",
                $"ExportLabelsM31={ExportLabelsM31}",
                "M31ExportFormat=" + NormalizeM31ExportFormat(M31ExportFormat),
                $"ExportSlitNotchesM19={ExportSlitNotchesM19}",
                "ExportHolesMode=" + NormalizeExportHolesMode(ExportHolesMode),
                "CutOrderStartCorner=" + NormalizeCutOrderStartCorner(CutOrderStartCorner),
                "DefaultShrinkXPercent=" + DefaultShrinkXPercent.ToString(CultureInfo.InvariantCulture),
                "DefaultShrinkYPercent=" + DefaultShrinkYPercent.ToString(CultureInfo.InvariantCulture),
                $"ShowButterflyAxis={ShowButterflyAxis}",
                "LastOpenPath=" + LastOpenPath,
                "LastSavePath=" + LastSavePath,
                "Language=" + NormalizeLanguage(Language),
                "InterfaceLayout=" + NormalizeInterfaceLayout(InterfaceLayout),
                "CollisionToleranceMm=" + CollisionToleranceMm.ToString(CultureInfo.InvariantCulture),
                "CollisionSegmentToleranceMm=" + CollisionSegmentToleranceMm.ToString(CultureInfo.InvariantCulture),
                "CollisionFineSlideStepMm=" + CollisionFineSlideStepMm.ToString(CultureInfo.InvariantCulture),
                "CollisionBinarySearchMinStepMm=" + CollisionBinarySearchMinStepMm.ToString(CultureInfo.InvariantCulture),
                $"EnableIndustrialTouchSkip={EnableIndustrialTouchSkip}",
                $"ExportValidationHardMode={ExportValidationHardMode}",
                $"ColorPiecesByDirection={ColorPiecesByDirection}",
                "NestingThinkingTimeSeconds=" + NestingThinkingTimeSeconds.ToString(CultureInfo.InvariantCulture),
                $"NestingRotationModeDegrees={NestingRotationModeDegrees}",
                "NestingBufferMm=" + NestingBufferMm.ToString(CultureInfo.InvariantCulture),
                "ManualPlacementBufferMm=" + ManualPlacementBufferMm.ToString(CultureInfo.InvariantCulture),
                $"IndustrialNestingMode={IndustrialNestingMode}",
                "AutomaticSafetyGapMm=" + AutomaticSafetyGapMm.ToString(CultureInfo.InvariantCulture),
                $"NfpMaximumAppliedPieces={NfpMaximumAppliedPieces}",
                $"NfpLargeLayoutPieceThreshold={NfpLargeLayoutPieceThreshold}",
                $"NfpAllowCompletionOvertime={NfpAllowCompletionOvertime}",
                $"NfpCompletionOvertimeMaximumSeconds={NfpCompletionOvertimeMaximumSeconds}",
                "NfpControlledPlacementMaximumSeconds=" + NfpControlledPlacementMaximumSeconds.ToString(CultureInfo.InvariantCulture),
                $"NfpPostCompactMaximumPasses={NfpPostCompactMaximumPasses}",
                $"NfpPostCompactMaximumTests={NfpPostCompactMaximumTests}",
                $"NfpLaneMaximumPasses={NfpLaneMaximumPasses}",
                $"NfpLaneMaximumTests={NfpLaneMaximumTests}",
                $"NfpFuseLaneIntoRotation={NfpFuseLaneIntoRotation}",
                $"NfpRotationMaximumPasses={NfpRotationMaximumPasses}",
                $"NfpRotationMaximumTests={NfpRotationMaximumTests}",
                $"NfpRotationCurrentOnlyFirstPass={NfpRotationCurrentOnlyFirstPass}",
                $"NfpRotationFocusedPolishEnabled={NfpRotationFocusedPolishEnabled}",
                $"NfpRotationFocusedPolishStartPass={NfpRotationFocusedPolishStartPass}",
                $"NfpRotationFocusedPolishMaximumPieces={NfpRotationFocusedPolishMaximumPieces}",
                $"NfpRotationFocusedPolishMaximumTests={NfpRotationFocusedPolishMaximumTests}",
                $"NfpClusterMaximumTests={NfpClusterMaximumTests}",
                $"NfpClusterMaximumMilliseconds={NfpClusterMaximumMilliseconds}",
                $"NfpClusterMaximumRounds={NfpClusterMaximumRounds}",
                $"NfpClusterStageFirstPieceRotation={NfpClusterStageFirstPieceRotation}",
                $"NfpClusterInitialMaximumSeeds={NfpClusterInitialMaximumSeeds}",
                $"NfpClusterInitialMaximumPartnersPerSeed={NfpClusterInitialMaximumPartnersPerSeed}",
                $"NfpClusterInitialPairTestBudget={NfpClusterInitialPairTestBudget}",
                $"NfpClusterInitialFirstStageBudget={NfpClusterInitialFirstStageBudget}",
                $"NfpClusterInitialSecondStageBudget={NfpClusterInitialSecondStageBudget}",
                $"NfpClusterInitialFirstBeam={NfpClusterInitialFirstBeam}",
                $"NfpClusterInitialSecondBeam={NfpClusterInitialSecondBeam}",
                $"NfpClusterInitialRankedCandidates={NfpClusterInitialRankedCandidates}",
$"ExperimentalNestingLabEnabled={ExperimentalNestingLabEnabled}",
                $"DeepNestNextMaterialOnly={DeepNestNextMaterialOnly}",
                "DeepNestNextPlacementStrategy=" + NormalizeDeepNestNextPlacementStrategy(DeepNestNextPlacementStrategy),
                $"DeepNestNextPopulationSize={ClampInt(DeepNestNextPopulationSize, 3, 50)}",
                $"DeepNestNextMutationRatePercent={ClampInt(DeepNestNextMutationRatePercent, 1, 50)}",
                "DeepNestNextFinalValidationReserveSeconds=" + ClampDouble(DeepNestNextFinalValidationReserveSeconds, 1d, 30d).ToString(CultureInfo.InvariantCulture),
                $"DeepNestAutoCleanupEnabled={DeepNestAutoCleanupEnabled}",
                $"DeepNestCleanupKeepDays={ClampInt(DeepNestCleanupKeepDays, 1, 365)}",
                $"DeepNestCleanupKeepRecentResults={ClampInt(DeepNestCleanupKeepRecentResults, 5, 500)}",
                $"SupportAutoCleanupEnabled={SupportAutoCleanupEnabled}",
                $"SupportCleanupKeepDays={ClampInt(SupportCleanupKeepDays, 1, 3650)}",
                $"SupportCleanupKeepRecentReports={ClampInt(SupportCleanupKeepRecentReports, 5, 1000)}",
                $"EnableDebugDiagnostics={EnableDebugDiagnostics}",
                $"LockPiecesOnOpen={LockPiecesOnOpen}",
                "KeyboardMoveStepMm=" + KeyboardMoveStepMm.ToString(CultureInfo.InvariantCulture),
                "KeyboardThrowMaxDistanceCm=" + KeyboardThrowMaxDistanceCm.ToString(CultureInfo.InvariantCulture),
                "MouseThrowMaxDistanceCm=" + MouseThrowMaxDistanceCm.ToString(CultureInfo.InvariantCulture),
                $"EnableRightMouseThrow={EnableRightMouseThrow}",
                $"ShowProfilePoints={ShowProfilePoints}",
                $"ShowNotches={ShowNotches}",
                $"ShowHoles={ShowHoles}",
                $"ShowPieceNames={ShowPieceNames}",
                $"ShowLabelsM31={ShowLabelsM31}",
                $"ShowDisabledSegments={ShowDisabledSegments}",
                $"ShowCutDirectionArrows={ShowCutDirectionArrows}",
                "ButterflyMirrorToleranceMin=" + ButterflyMirrorToleranceMin.ToString(CultureInfo.InvariantCulture),
                "ButterflyMirrorTolerancePercent=" + ButterflyMirrorTolerancePercent.ToString(CultureInfo.InvariantCulture),
                $"ShowButterflyIcon={ShowButterflyIcon}",
                $"ShowLockedPieceIcon={ShowLockedPieceIcon}",
                $"LockButterflyPairsMoveTogether={LockButterflyPairsMoveTogether}",
                "ButterflyCutAllAxisMode=" + NormalizeButterflyCutAllAxisMode(ButterflyCutAllAxisMode),
                "PlacementFillColor=" + PlacementFillColor,
                "PlacementStrokeColor=" + PlacementStrokeColor,
                $"EnableCommonLineCut={EnableCommonLineCut}",
                "CommonLineMinLengthCm=" + CommonLineMinLengthCm.ToString(CultureInfo.InvariantCulture),
                "CommonLineToleranceMm=" + CommonLineToleranceMm.ToString(CultureInfo.InvariantCulture),
                $"AllowPiecesOutsidePlacementArea={AllowPiecesOutsidePlacementArea}",
                $"EnableSnap={EnableSnap}",
                $"SnapToVertices={SnapToVertices}",
                $"SnapToSegments={SnapToSegments}",
                "SnapToleranceMm=" + SnapToleranceMm.ToString(CultureInfo.InvariantCulture),
                "DefaultNotchType=" + NormalizeNotchType(DefaultNotchType),
                "DefaultNotchSizeMm=" + DefaultNotchSizeMm.ToString(CultureInfo.InvariantCulture),
                "DefaultNotchWidthMm=" + DefaultNotchWidthMm.ToString(CultureInfo.InvariantCulture),
                "DefaultNotchAngleDeg=" + DefaultNotchAngleDeg.ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionMaximumDepthMm=" + ClampDouble(VNotchRecognitionMaximumDepthMm, 0.2, 10000d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionMaximumWidthMm=" + ClampDouble(VNotchRecognitionMaximumWidthMm, 0.2, 10000d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionMinimumDimensionMm=" + ClampDouble(VNotchRecognitionMinimumDimensionMm, 0.01, 1000d).ToString(CultureInfo.InvariantCulture),
                $"VNotchRecognitionMaximumSegmentsPerSide={ClampInt(VNotchRecognitionMaximumSegmentsPerSide, 1, 20)}",
                "VNotchRecognitionMaximumSideRatio=" + ClampDouble(VNotchRecognitionMaximumSideRatio, 1d, 20d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionMinimumDepthWidthRatio=" + ClampDouble(VNotchRecognitionMinimumDepthWidthRatio, 0.001d, 100d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionMaximumDepthWidthRatio=" + ClampDouble(VNotchRecognitionMaximumDepthWidthRatio, 0.001d, 100d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionWidthTolerancePercent=" + ClampDouble(VNotchRecognitionWidthTolerancePercent, 0d, 1000d).ToString(CultureInfo.InvariantCulture),
                "VNotchRecognitionDepthTolerancePercent=" + ClampDouble(VNotchRecognitionDepthTolerancePercent, 0d, 1000d).ToString(CultureInfo.InvariantCulture),
                "LicenseHolderName=" + LicenseHolderName,
                "CompanyLogoPath=" + CompanyLogoPath,
                "UpdateCheckUrl=" + UpdateCheckUrl
            };
            // Diagnostic flags are appended after the main block only while the switch is on,
            // matching Load, which reads them only in that case.
            if (EnableDebugDiagnostics)
            {
                lines.Add($"ShowCollisionDebugOverlay={ShowCollisionDebugOverlay}");
                lines.Add($"ShowCollisionDebugText={ShowCollisionDebugText}");
                lines.Add($"ShowNestingDiagnosticLogs={ShowNestingDiagnosticLogs}");
                lines.Add($"ShowButterflyDiagnosticLogs={ShowButterflyDiagnosticLogs}");
                lines.Add($"ShowTechnicalWindowLogs={ShowTechnicalWindowLogs}");
            }
            // Aggiunge in coda solo scorciatoie mancanti/sconosciute: non sovrascrive personalizzazioni esistenti.
            ShortcutRegistry.EnsureDefaults(this);
            // Shortcuts go last, sorted by id case-insensitively so that the same map always
            // produces the same file order, each gesture passed through
            // ShortcutManager.NormalizeGestureText.
            foreach (var kv in Shortcuts.OrderBy(x => x.Key, StringComparer.OrdinalIgnoreCase))
                lines.Add("Shortcut." + kv.Key + "=" + ShortcutManager.NormalizeGestureText(kv.Value));
            // Writing goes through a temporary file next to the target; nothing in Save catches
            // exceptions, so a failed write reaches the caller.
            SaveLinesAtomic(lines);
        }

        /// <summary>
        /// The lower bound is applied last and wins: ClampInt(0, 3, 50) gives 3 and ClampInt(99, 3,
        /// 50) gives 50; if min exceeded max, the result would be min.
        /// </summary>
        private static int ClampInt(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        private static double ClampDouble(double value, double min, double max) => Math.Max(min, Math.Min(max, value));

        /// <summary>
        /// Writes every line to SettingsPath plus .tmp, overwriting any leftover temporary file,
        /// then puts that content in place. When the target exists it is overwritten by copy and
        /// the temporary file is deleted; otherwise the temporary file is moved into place. If
        /// WriteAllLines throws, the existing settings file has not been touched.
        /// </summary>
        private static void SaveLinesAtomic(System.Collections.Generic.IList<string> lines)
        {
            var folder = Path.GetDirectoryName(SettingsPath);
            if (!string.IsNullOrWhiteSpace(folder)) Directory.CreateDirectory(folder);
            var tempPath = SettingsPath + ".tmp";
            File.WriteAllLines(tempPath, lines);
            if (File.Exists(SettingsPath))
            {
                File.Copy(tempPath, SettingsPath, true);
                File.Delete(tempPath);
            }
            else
            {
                File.Move(tempPath, SettingsPath);
            }
        }


        /// <summary>
        /// Maps box or hull, in any case and with spaces trimmed, to lower-case canonical names;
        /// any other text, including null or empty, becomes gravity.
        /// </summary>
        public static string NormalizeDeepNestNextPlacementStrategy(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, "box", StringComparison.OrdinalIgnoreCase)) return "box";
            if (string.Equals(text, "hull", StringComparison.OrdinalIgnoreCase)) return "hull";
            return "gravity";
        }

        /// <summary>
        /// Trims and compares case-insensitively, returning the canonical spelling; for example '
        /// mm025 ' becomes Mm025. Unknown, null or empty text yields Auto.
        /// </summary>
        public static string NormalizeHpglImportScaleMode(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, "SameAsDefaultImport", StringComparison.OrdinalIgnoreCase)) return "SameAsDefaultImport";
            if (string.Equals(text, "Mm1", StringComparison.OrdinalIgnoreCase)) return "Mm1";
            if (string.Equals(text, "Mm01", StringComparison.OrdinalIgnoreCase)) return "Mm01";
            if (string.Equals(text, "Mm025", StringComparison.OrdinalIgnoreCase)) return "Mm025";
            if (string.Equals(text, "Mm0254", StringComparison.OrdinalIgnoreCase)) return "Mm0254";
            if (string.Equals(text, "Mm254", StringComparison.OrdinalIgnoreCase)) return "Mm254";
            if (string.Equals(text, "Inch", StringComparison.OrdinalIgnoreCase)) return "Inch";
            if (string.Equals(text, "Custom", StringComparison.OrdinalIgnoreCase)) return "Custom";
            return "Auto";
        }

        /// <summary>
        /// Trimmed, case-insensitive match on two modes; any other text, including null, becomes
        /// AutoWithFallback.
        /// </summary>
        public static string NormalizeIsoImportScaleMode(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, "ForceDefault", StringComparison.OrdinalIgnoreCase)) return "ForceDefault";
            if (string.Equals(text, "ChooseOnOpen", StringComparison.OrdinalIgnoreCase)) return "ChooseOnOpen";
            return "AutoWithFallback";
        }

        /// <summary>
        /// Six layout names are recognised after trimming, in any letter case; any other text,
        /// including null, becomes Original.
        /// </summary>
        public static string NormalizeInterfaceLayout(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, "ModernWorkshop", StringComparison.OrdinalIgnoreCase)) return "ModernWorkshop";
            if (string.Equals(text, "CanvasFocus", StringComparison.OrdinalIgnoreCase)) return "CanvasFocus";
            if (string.Equals(text, "GuidedFlow", StringComparison.OrdinalIgnoreCase)) return "GuidedFlow";
            if (string.Equals(text, "ClassicWindowsMenu", StringComparison.OrdinalIgnoreCase)) return "ClassicWindowsMenu";
            if (string.Equals(text, "ProfessionalCad", StringComparison.OrdinalIgnoreCase)) return "ProfessionalCad";
            return "Original";
        }

        /// <summary>
        /// Normalises the mode first, then maps it to millimetres per unit: Mm1 is 1, Mm01 0.1,
        /// Mm025 0.025, Mm0254 0.0254, Mm254 0.254 and Inch 25.4. SameAsDefaultImport and Auto
        /// return defaultImportScale, and Custom returns customScale, each floored at 0.000001.
        /// Example: ('custom', 0.5, 0.1) gives 0.5; ('xyz', 0.5, 0.1) normalises to Auto and gives
        /// 0.1.
        /// </summary>
        public static double ResolveHpglImportScaleMmPerUnit(string? scaleMode, double customScale, double defaultImportScale)
        {
            return NormalizeHpglImportScaleMode(scaleMode) switch
            {
                "SameAsDefaultImport" => Math.Max(0.000001d, defaultImportScale),
                "Mm1" => 1.0d,
                "Mm01" => 0.1d,
                "Mm025" => 0.025d,
                "Mm0254" => 0.0254d,
                "Mm254" => 0.254d,
                "Inch" => 25.4d,
                "Custom" => Math.Max(0.000001d, customScale),
                _ => Math.Max(0.000001d, defaultImportScale)
            };
        }        public static int NormalizePltPen(int value) => Math.Max(0, Math.Min(255, value));

        /// <summary>
        /// Cross is the fallback, so null, empty or unknown text all give Cross; NormalizePltPen
        /// just above limits pen numbers to 0..255.
        /// </summary>
        public static string NormalizePltHoleSymbol(string? value)
        {
            var text = value?.Trim() ?? string.Empty;
            if (string.Equals(text, "Circle", StringComparison.OrdinalIgnoreCase)) return "Circle";
            if (string.Equals(text, "Point", StringComparison.OrdinalIgnoreCase)) return "Point";
            return "Cross";
        }

        /// <summary>
        /// For null, value?.Trim() is null, which does not equal Label, so null yields Vector.
        /// </summary>
        public static string NormalizePltTextMode(string? value)
        {
            return string.Equals(value?.Trim(), "Label", StringComparison.OrdinalIgnoreCase) ? "Label" : "Vector";
        }

        /// <summary>
        /// Null or any text other than Custom, after trimming, yields SequentialIso.
        /// </summary>
        public static string NormalizePltDrawingOrderMode(string? value)
        {
            return string.Equals(value?.Trim(), "Custom", StringComparison.OrdinalIgnoreCase) ? "Custom" : "SequentialIso";
        }

        /// <summary>
        /// Null or any text other than Separate, after trimming, yields DuringContour.
        /// </summary>
        public static string NormalizePltNotchPlacement(string? value)
        {
            return string.Equals(value?.Trim(), "Separate", StringComparison.OrdinalIgnoreCase) ? "Separate" : "DuringContour";
        }

        /// <summary>
        /// Rebuilds the order so that each of the six canonical tokens appears exactly once. Tokens
        /// are split on commas, trimmed and emptied ones removed; each recognised token is kept at
        /// its first appearance in canonical casing, unknown or repeated tokens are dropped, and
        /// missing tokens are appended in canonical order. Example: 'labels, drill1, foo, Labels'
        /// gives Labels,Drill1,Contours,InternalLines,Drill2,Notches.
        /// </summary>
        public static string NormalizePltCustomDrawingOrder(string? value)
        {
            var canonical = new[] { "Contours", "InternalLines", "Drill1", "Drill2", "Notches", "Labels" };
            var result = new System.Collections.Generic.List<string>();
            var raw = (value ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var token in raw)
            {
                var match = canonical.FirstOrDefault(x => string.Equals(x, token, StringComparison.OrdinalIgnoreCase));
                // The duplicate check runs against canonical spellings with OrdinalIgnoreCase, so
                // a second LABELS after labels is recognised and skipped.
                if (match != null && !result.Contains(match, StringComparer.OrdinalIgnoreCase)) result.Add(match);
            }
            // The append pass walks the canonical array, so an empty or wholly unknown value
            // yields the full canonical order.
            foreach (var item in canonical)
                if (!result.Contains(item, StringComparer.OrdinalIgnoreCase)) result.Add(item);
            return string.Join(',', result);
        }

        /// <summary>
        /// Compares the raw value without trimming, so ' Compact' with a leading space gives
        /// Separate; Load's ReadString has trimmed the value before it gets here.
        /// </summary>
        public static string NormalizeM31ExportFormat(string? value)
        {
            return string.Equals(value, "Compact", StringComparison.OrdinalIgnoreCase) ? "Compact" : "Separate";
        }

        /// <summary>
        /// BottomLeft is both a recognised corner and the fallback for null or unknown text; the
        /// comparison does not trim.
        /// </summary>
        public static string NormalizeCutOrderStartCorner(string? value)
        {
            if (string.Equals(value, "TopLeft", StringComparison.OrdinalIgnoreCase)) return "TopLeft";
            if (string.Equals(value, "BottomRight", StringComparison.OrdinalIgnoreCase)) return "BottomRight";
            if (string.Equals(value, "TopRight", StringComparison.OrdinalIgnoreCase)) return "TopRight";
            return "BottomLeft";
        }
        /// <summary>
        /// Null or unknown text yields Both; the comparison does not trim.
        /// </summary>
        public static string NormalizeButterflyCutAllAxisMode(string? value)
        {
            if (string.Equals(value, "Vertical", StringComparison.OrdinalIgnoreCase)) return "Vertical";
            if (string.Equals(value, "Horizontal", StringComparison.OrdinalIgnoreCase)) return "Horizontal";
            return "Both";
        }



        /// <summary>
        /// Null or unknown text yields AllM43, which is not the property's Original default.
        /// </summary>
        public static string NormalizeExportHolesMode(string? value)
        {
            if (string.Equals(value, "None", StringComparison.OrdinalIgnoreCase)) return "None";
            if (string.Equals(value, "Original", StringComparison.OrdinalIgnoreCase)) return "Original";
            return "AllM43";
        }



        public static string NormalizeNotchType(string? value)
        {
            var raw = (value ?? "V").Trim();
            if (raw.Equals("I", StringComparison.OrdinalIgnoreCase) || raw.Equals("Slit", StringComparison.OrdinalIgnoreCase)) return "I";
            if (raw.Equals("T", StringComparison.OrdinalIgnoreCase)) return "T";
            if (raw.Equals("Triangle", StringComparison.OrdinalIgnoreCase) || raw.Equals("Triangolo", StringComparison.OrdinalIgnoreCase)) return "Triangle";
            return "V";
        }

        /// <summary>
        /// Null or whitespace gives it-IT. Two-letter codes and full tags map to one tag per
        /// language, with en-GB folded into en-US and cn accepted for zh-CN; any other tag, for
        /// example pt-BR, falls back to it-IT.
        /// </summary>
        private static string NormalizeLanguage(string? value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "it-IT";
            value = value.Trim();
            if (value.Equals("it", StringComparison.OrdinalIgnoreCase) || value.Equals("it-IT", StringComparison.OrdinalIgnoreCase)) return "it-IT";
            if (value.Equals("en", StringComparison.OrdinalIgnoreCase) || value.Equals("en-US", StringComparison.OrdinalIgnoreCase) || value.Equals("en-GB", StringComparison.OrdinalIgnoreCase)) return "en-US";
            if (value.Equals("fr", StringComparison.OrdinalIgnoreCase) || value.Equals("fr-FR", StringComparison.OrdinalIgnoreCase)) return "fr-FR";
            if (value.Equals("es", StringComparison.OrdinalIgnoreCase) || value.Equals("es-ES", StringComparison.OrdinalIgnoreCase)) return "es-ES";
            if (value.Equals("de", StringComparison.OrdinalIgnoreCase) || value.Equals("de-DE", StringComparison.OrdinalIgnoreCase)) return "de-DE";
            if (value.Equals("zh", StringComparison.OrdinalIgnoreCase) || value.Equals("zh-CN", StringComparison.OrdinalIgnoreCase) || value.Equals("cn", StringComparison.OrdinalIgnoreCase)) return "zh-CN";
            return "it-IT";
        }

        /// <summary>
        /// Returns the trimmed text after the first line that starts with key=, in any letter case.
        /// The key must begin the line: leading spaces or a space before '=' prevent a match, and
        /// the default is returned. Including '=' in the prefix keeps a key from matching a longer
        /// key that starts with it.
        /// </summary>
        private static string ReadString(string[] lines, string key, string defaultValue)
        {
            var prefix = key + "=";
            var line = lines.FirstOrDefault(l => l.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            return line == null ? defaultValue : line.Substring(prefix.Length).Trim();
        }

        /// <summary>
        /// A missing key arrives as an empty string, which fails both parses and returns the
        /// default.
        /// </summary>
        private static double ReadDouble(string[] lines, string key, double defaultValue)
        {
            var raw = ReadString(lines, key, "");
            // The invariant parse handles what Save writes, such as 0.025 or 2.5E-05;
            // NumberStyles.Float accepts a sign, a decimal point and an exponent but no thousands
            // separator.
            if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return value;
            // Text that fails the invariant parse is retried in the current culture with
            // NumberStyles.Any, which also allows group separators and currency symbols; under an
            // Italian culture 0,5 parses as 0.5.
            if (double.TryParse(raw, NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return value;
            return defaultValue;
        }


        /// <summary>
        /// Only integer text is accepted: 12.5 or an empty value fails both parses and returns the
        /// default, while +7 parses as 7.
        /// </summary>
        private static int ReadInt(string[] lines, string key, int defaultValue)
        {
            var raw = ReadString(lines, key, "");
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)) return value;
            if (int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out value)) return value;
            return defaultValue;
        }

        /// <summary>
        /// bool.TryParse accepts True or False in any letter case; values such as 1 or yes fail and
        /// yield the default, while the True and False that Save writes always read back.
        /// </summary>
        private static bool ReadBool(string[] lines, string key, bool defaultValue)
        {
            return bool.TryParse(ReadString(lines, key, ""), out var value) ? value : defaultValue;
        }
    }
}
