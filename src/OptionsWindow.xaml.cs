/*
 * Runs a modal options dialog that copies every field of a shared AppSettings object into named
 * controls, lets the user edit them, and writes them back. LoadSettingsToUi fills the controls.
 * That includes pen lists, drawing-order boxes and a shortcut editor built at run time. The reset
 * handlers change Settings first and then call LoadSettingsToUi again to refresh the view.
 * Save_Click checks text fields with parsing helpers that accept more than one culture. It hands
 * the PLT, HPGL, DXF and nesting groups to TryRead methods, which show a message and return false
 * on the first bad value. It then persists with Settings.Save and closes with DialogResult true.
 * Backup and restore work on zip files through BackupService.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveVia
{
    public partial class OptionsWindow : Window
    {
        /// <summary>
        /// The AppSettings instance passed to the constructor, kept by reference. Save_Click, the
        /// TryRead helpers and both reset handlers write straight into it, so the caller sees the
        /// edited values on this same object once the dialog returns. Settings.Save is what
        /// persists them.
        /// </summary>
        public Services.AppSettings Settings { get; }

        /// <summary>
        /// The six drawing-order combo boxes in position order: index 0 is the first step of the
        /// custom PLT order, and both LoadPltCustomOrder and TryReadPltSettings rely on this order.
        /// A new array is built on every access, but it always holds the same six controls.
        /// </summary>
        private ComboBox[] PltOrderBoxes => new[] { PltOrder1Box, PltOrder2Box, PltOrder3Box, PltOrder4Box, PltOrder5Box, PltOrder6Box };

        /// <summary>
        /// The six HPGL import pen selectors, grouped so PopulateHpglImportPenBoxes can fill them
        /// in one loop; SelectPltPen and ReadPltPen still address each box by its own name.
        /// </summary>
        private ComboBox[] HpglImportPenBoxes => new[] { HpglContourPenBox, HpglInternalLinesPenBox, HpglHolesPenBox, HpglNotchesPenBox, HpglLabelsPenBox, HpglIgnorePenBox };

        /// <summary>
        /// Maps each shortcut id to the TextBox built for it in PopulateShortcutEditor. Keys
        /// compare without regard to case, so two ids that differ only in case share one entry and
        /// the later box wins. SaveShortcutsFromEditor walks this map to write the gestures back.
        /// </summary>
        private readonly Dictionary<string, TextBox> _shortcutBoxes = new Dictionary<string, TextBox>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// InitializeComponent must run first because it creates the named controls that
        /// LoadSettingsToUi fills. The settings reference is stored before loading because every
        /// load step reads from it.
        /// </summary>
        public OptionsWindow(Services.AppSettings settings)
        {
            InitializeComponent();
            Settings = settings;
            LoadSettingsToUi();
        }

        /// <summary>
        /// Copies every setting into its control. Doubles are shown with invariant culture and the
        /// pattern 0.### (or 0.###### for the mm-per-unit scales), so 2.54321 becomes 2.543 and 3.0
        /// becomes 3, always with a dot as separator; the parse helpers accept that form back.
        /// Enumerated string settings pass through their AppSettings Normalize method and are then
        /// matched to a combo item's Tag. Both reset handlers run this method again, and it
        /// replaces whatever the controls held, including edits not yet saved.
        /// </summary>
        private void LoadSettingsToUi()
        {
            // SelectedItem is set by object, so the option returned by GetLanguageOption must be
            // one of the SupportedLanguages items for the box to show a selection.
            LanguageComboBox.ItemsSource = Services.LocalizationService.SupportedLanguages;
            LanguageComboBox.SelectedItem = Services.LocalizationService.GetLanguageOption(Settings.Language);

            // Normalizing before the lookup maps the stored value to a known tag. If no item's Tag
            // matches, SelectComboBoxByTag falls back to the first item.
            SelectComboBoxByTag(InterfaceLayoutBox, Services.AppSettings.NormalizeInterfaceLayout(Settings.InterfaceLayout));
            ImportScaleBox.Text = Settings.DefaultImportScale.ToString("0.###", CultureInfo.InvariantCulture);
            SelectComboBoxByTag(IsoImportScaleModeBox, Services.AppSettings.NormalizeIsoImportScaleMode(Settings.IsoImportScaleMode));
            ExportScaleBox.Text = Settings.DefaultExportScale.ToString("0.###", CultureInfo.InvariantCulture);
            // Pen and order lists are rebuilt before any SelectPltPen or LoadPltCustomOrder call,
            // because selection searches the items these methods add. On a reload they clear and
            // refill, so items never accumulate.
            PopulatePltPenBoxes();
            PopulatePltOrderBoxes();
            PltUnitsPerMmBox.Text = Settings.PltUnitsPerMm.ToString("0.###", CultureInfo.InvariantCulture);
            PltExportScaleBox.Text = Settings.PltExportScale.ToString("0.###", CultureInfo.InvariantCulture);
            PltIncludeCommentsBox.IsChecked = Settings.PltIncludeComments;
            PltDestinationFolderBox.Text = Settings.PltDestinationFolder;
            SelectPltPen(PltContourPenBox, Settings.PltContourPen);
            SelectPltPen(PltInternalLinesPenBox, Settings.PltInternalLinesPen);
            SelectPltPen(PltDrill1PenBox, Settings.PltDrill1Pen);
            SelectPltPen(PltDrill2PenBox, Settings.PltDrill2Pen);
            SelectPltPen(PltLabelsPenBox, Settings.PltLabelsPen);
            SelectPltPen(PltNotchesPenBox, Settings.PltNotchesPen);
            SelectComboBoxByTag(PltDrill1SymbolBox, Services.AppSettings.NormalizePltHoleSymbol(Settings.PltDrill1Symbol));
            PltDrill1DiameterBox.Text = Settings.PltDrill1DiameterMm.ToString("0.###", CultureInfo.InvariantCulture);
            SelectComboBoxByTag(PltDrill2SymbolBox, Services.AppSettings.NormalizePltHoleSymbol(Settings.PltDrill2Symbol));
            PltDrill2DiameterBox.Text = Settings.PltDrill2DiameterMm.ToString("0.###", CultureInfo.InvariantCulture);
            SelectComboBoxByTag(PltTextModeBox, Services.AppSettings.NormalizePltTextMode(Settings.PltTextMode));
            SelectComboBoxByTag(PltDrawingOrderModeBox, Services.AppSettings.NormalizePltDrawingOrderMode(Settings.PltDrawingOrderMode));
            SelectComboBoxByTag(PltNotchPlacementBox, Services.AppSettings.NormalizePltNotchPlacement(Settings.PltNotchPlacement));
            PltNotchLengthBox.Text = Settings.PltNotchLengthMm.ToString("0.###", CultureInfo.InvariantCulture);
            PltNotchWidthBox.Text = Settings.PltNotchWidthMm.ToString("0.###", CultureInfo.InvariantCulture);
            // Applies the stored custom drawing order to the six order boxes, one tag per box;
            // this has to follow PopulatePltOrderBoxes, since it selects among the items added
            // there.
            LoadPltCustomOrder(Settings.PltCustomDrawingOrder);

            // Same order rule as the PLT pens: the HPGL pen boxes get their SP0 to SP32 items
            // before the SelectPltPen calls below look for a match.
            PopulateHpglImportPenBoxes();
            HpglImportExperimentalEnabledBox.IsChecked = Settings.HpglImportExperimentalEnabled;
            SelectComboBoxByTag(HpglImportScaleModeBox, Services.AppSettings.NormalizeHpglImportScaleMode(Settings.HpglImportScaleMode));
            HpglImportCustomScaleBox.Text = Settings.HpglImportCustomScaleMmPerUnit.ToString("0.######", CultureInfo.InvariantCulture);
            HpglImportReverseYAxisBox.IsChecked = Settings.HpglImportReverseYAxis;
            HpglCloseToleranceBox.Text = Settings.HpglImportCloseToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglJoinToleranceBox.Text = Settings.HpglImportJoinToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglCurveStepBox.Text = Settings.HpglImportCurveStepMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglMinimumPieceAreaBox.Text = Settings.HpglImportMinimumPieceAreaMm2.ToString("0.###", CultureInfo.InvariantCulture);
            // Math.Max shows a negative stored count or length as 0. The box therefore never opens
            // with a negative value, which the HPGL check in Save_Click would reject.
            HpglMinimumContourPointsBox.Text = Math.Max(0, Settings.HpglImportMinimumContourPoints).ToString(CultureInfo.InvariantCulture);
            HpglMinimumInternalSegmentLengthBox.Text = Math.Max(0, Settings.HpglImportMinimumInternalSegmentLengthMm).ToString("0.###", CultureInfo.InvariantCulture);
            HpglOpenContourCloseGapBox.Text = Settings.HpglImportOpenContourCloseGapMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglFrameEdgeRectangleToleranceBox.Text = Settings.HpglImportFrameEdgeRectangleToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglMaximumHoleDiameterBox.Text = Settings.HpglImportMaximumHoleDiameterMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglNotchMaximumLengthBox.Text = Settings.HpglImportNotchMaximumLengthMm.ToString("0.###", CultureInfo.InvariantCulture);
            HpglUsePenMappingBox.IsChecked = Settings.HpglImportUsePenMapping;
            SelectPltPen(HpglContourPenBox, Settings.HpglImportContourPen);
            SelectPltPen(HpglInternalLinesPenBox, Settings.HpglImportInternalLinesPen);
            SelectPltPen(HpglHolesPenBox, Settings.HpglImportHolesPen);
            SelectPltPen(HpglNotchesPenBox, Settings.HpglImportNotchesPen);
            SelectPltPen(HpglLabelsPenBox, Settings.HpglImportLabelsPen);
            SelectPltPen(HpglIgnorePenBox, Settings.HpglImportIgnorePen);
            HpglRecognizeClosedContoursBox.IsChecked = Settings.HpglImportRecognizeClosedContours;
            HpglRecognizeInternalLinesBox.IsChecked = Settings.HpglImportRecognizeInternalLines;
            HpglRecognizeHolesBox.IsChecked = Settings.HpglImportRecognizeHoles;
            HpglRecognizeNotchesBox.IsChecked = Settings.HpglImportRecognizeNotches;
            HpglRecognizeGrainlineBox.IsChecked = Settings.HpglImportRecognizeGrainline;
            HpglShowGrainlineBox.IsChecked = Settings.HpglImportShowGrainline;
            HpglLabelsAsInternalSegmentsBox.IsChecked = Settings.HpglImportLabelsAsInternalSegments;
            HpglKeepRawDebugPathsBox.IsChecked = Settings.HpglImportKeepRawDebugPaths;
            HpglRemoveOuterFrameAndOutsideBox.IsChecked = Settings.HpglImportRemoveOuterFrameAndOutside;
            HpglHealOpenContoursBox.IsChecked = Settings.HpglImportHealOpenContours;
            HpglRecoverFrameEdgeRectanglesBox.IsChecked = Settings.HpglImportRecoverFrameEdgeRectangles;

            DxfImportEnabledBox.IsChecked = Settings.DxfImportEnabled;
            DxfFallbackScaleBox.Text = Settings.DxfImportFallbackMmPerUnit.ToString("0.######", CultureInfo.InvariantCulture);
            DxfJoinToleranceBox.Text = Settings.DxfImportJoinToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            DxfCurveStepBox.Text = Settings.DxfImportCurveStepMm.ToString("0.###", CultureInfo.InvariantCulture);
            DxfReverseYAxisBox.IsChecked = Settings.DxfImportReverseYAxis;
            DxfNestedClosedAsInternalBox.IsChecked = Settings.DxfImportNestedClosedAsInternal;
            DxfInternalPathsBox.IsChecked = Settings.DxfImportInternalPaths;
            DxfCirclesAsHolesBox.IsChecked = Settings.DxfImportCirclesAsHoles;
            DxfKeepOpenProfilesBox.IsChecked = Settings.DxfImportKeepOpenProfiles;

            // These two-item combo boxes stand for booleans: index 1 means true and index 0 false.
            // Save_Click reads them back with SelectedIndex == 1, so the false item must come
            // first and the true item second.
            ImportPenD1D2Box.SelectedIndex = Settings.ImportPenD1D2 ? 1 : 0;
            ExportPenD1D2Box.SelectedIndex = Settings.ExportPenD1D2 ? 1 : 0;
            ImportLabelsM31Box.SelectedIndex = Settings.ImportLabelsM31 ? 1 : 0;
            ExportLabelsM31Box.SelectedIndex = Settings.ExportLabelsM31 ? 1 : 0;
            // Only the text Compact, in any case, selects index 1. Any other stored value,
            // including null, shows index 0, which Save_Click writes back as Separate.
            M31ExportFormatBox.SelectedIndex = string.Equals(Settings.M31ExportFormat, "Compact", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            ExportSlitNotchesM19Box.SelectedIndex = Settings.ExportSlitNotchesM19 ? 1 : 0;
            // Maps the normalized holes mode to a combo index: None is 0, Original is 2 and every
            // other value is 1. Save_Click uses the reverse switch and writes AllM43 for index 1.
            // A value that normalizes to anything other than None or Original is therefore saved
            // back as AllM43.
            ExportHolesModeBox.SelectedIndex = Services.AppSettings.NormalizeExportHolesMode(Settings.ExportHolesMode) switch
            {
                "None" => 0,
                "Original" => 2,
                _ => 1,
            };
            SelectComboBoxByTag(CutOrderStartCornerBox, Services.AppSettings.NormalizeCutOrderStartCorner(Settings.CutOrderStartCorner));
            ShowButterflyAxisBox.IsChecked = Settings.ShowButterflyAxis;
            ShowButterflyIconBox.IsChecked = Settings.ShowButterflyIcon;
            ShowLockedPieceIconBox.IsChecked = Settings.ShowLockedPieceIcon;
            LockButterflyPairsMoveTogetherBox.IsChecked = Settings.LockButterflyPairsMoveTogether;
            SelectComboBoxByTag(ButterflyCutAllAxisModeBox, Services.AppSettings.NormalizeButterflyCutAllAxisMode(Settings.ButterflyCutAllAxisMode));
            ShrinkXBox.Text = Settings.DefaultShrinkXPercent.ToString("0.###", CultureInfo.InvariantCulture);
            ShrinkYBox.Text = Settings.DefaultShrinkYPercent.ToString("0.###", CultureInfo.InvariantCulture);
            ColorPiecesByDirectionBox.IsChecked = Settings.ColorPiecesByDirection;
            ShowProfilePointsBox.IsChecked = Settings.ShowProfilePoints;
            ShowNotchesBox.IsChecked = Settings.ShowNotches;
            ShowHolesBox.IsChecked = Settings.ShowHoles;
            ShowPieceNamesBox.IsChecked = Settings.ShowPieceNames;
            ShowLabelsM31Box.IsChecked = Settings.ShowLabelsM31;
            ShowDisabledSegmentsBox.IsChecked = Settings.ShowDisabledSegments;
            ShowCutDirectionArrowsBox.IsChecked = Settings.ShowCutDirectionArrows;
            LockPiecesOnOpenBox.IsChecked = Settings.LockPiecesOnOpen;
            CollisionToleranceBox.Text = Settings.CollisionToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            IndustrialNestingModeBox.IsChecked = Settings.IndustrialNestingMode;
            AutomaticSafetyGapBox.Text = Settings.AutomaticSafetyGapMm.ToString("0.###", CultureInfo.InvariantCulture);
            CollisionSegmentToleranceBox.Text = Settings.CollisionSegmentToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            CollisionFineSlideStepBox.Text = Settings.CollisionFineSlideStepMm.ToString("0.###", CultureInfo.InvariantCulture);
            CollisionBinarySearchMinStepBox.Text = Settings.CollisionBinarySearchMinStepMm.ToString("0.###", CultureInfo.InvariantCulture);
            EnableIndustrialTouchSkipBox.IsChecked = Settings.EnableIndustrialTouchSkip;
            ExportValidationHardModeBox.IsChecked = Settings.ExportValidationHardMode;
            EnableDebugDiagnosticsBox.IsChecked = Settings.EnableDebugDiagnostics;
            // Each detail diagnostic box is shown checked only when the master flag is also on, so
            // a stored sub-flag left true while diagnostics are off appears unchecked.
            // UpdateDebugDiagnosticsUi831, called at the end of loading, keeps the same rule on
            // the controls.
            ShowCollisionDebugOverlayBox.IsChecked = Settings.EnableDebugDiagnostics && Settings.ShowCollisionDebugOverlay;
            ShowCollisionDebugTextBox.IsChecked = Settings.EnableDebugDiagnostics && Settings.ShowCollisionDebugText;
            ShowNestingDiagnosticLogsBox.IsChecked = Settings.EnableDebugDiagnostics && Settings.ShowNestingDiagnosticLogs;

            // NFP and cluster budgets are written with invariant culture and no format pattern;
            // TryReadNestingSettings reads them back with inclusive range checks.
            NfpMaximumAppliedPiecesBox.Text = Settings.NfpMaximumAppliedPieces.ToString(CultureInfo.InvariantCulture);
            NfpLargeLayoutThresholdBox.Text = Settings.NfpLargeLayoutPieceThreshold.ToString(CultureInfo.InvariantCulture);
            NfpAllowCompletionOvertimeBox.IsChecked = Settings.NfpAllowCompletionOvertime;
            NfpCompletionOvertimeSecondsBox.Text = Settings.NfpCompletionOvertimeMaximumSeconds.ToString(CultureInfo.InvariantCulture);
            NfpControlledSecondsBox.Text = Settings.NfpControlledPlacementMaximumSeconds.ToString(CultureInfo.InvariantCulture);
            NfpPostCompactPassesBox.Text = Settings.NfpPostCompactMaximumPasses.ToString(CultureInfo.InvariantCulture);
            NfpPostCompactTestsBox.Text = Settings.NfpPostCompactMaximumTests.ToString(CultureInfo.InvariantCulture);
            NfpLanePassesBox.Text = Settings.NfpLaneMaximumPasses.ToString(CultureInfo.InvariantCulture);
            NfpLaneTestsBox.Text = Settings.NfpLaneMaximumTests.ToString(CultureInfo.InvariantCulture);
            NfpFuseLaneBox.IsChecked = Settings.NfpFuseLaneIntoRotation;
            NfpRotationPassesBox.Text = Settings.NfpRotationMaximumPasses.ToString(CultureInfo.InvariantCulture);
            NfpRotationTestsBox.Text = Settings.NfpRotationMaximumTests.ToString(CultureInfo.InvariantCulture);
            NfpRotationCurrentOnlyBox.IsChecked = Settings.NfpRotationCurrentOnlyFirstPass;
            NfpFocusedPolishBox.IsChecked = Settings.NfpRotationFocusedPolishEnabled;
            NfpFocusedStartPassBox.Text = Settings.NfpRotationFocusedPolishStartPass.ToString(CultureInfo.InvariantCulture);
            NfpFocusedPiecesBox.Text = Settings.NfpRotationFocusedPolishMaximumPieces.ToString(CultureInfo.InvariantCulture);
            NfpFocusedTestsBox.Text = Settings.NfpRotationFocusedPolishMaximumTests.ToString(CultureInfo.InvariantCulture);
            NfpClusterRoundsBox.Text = Settings.NfpClusterMaximumRounds.ToString(CultureInfo.InvariantCulture);
            NfpClusterTestsBox.Text = Settings.NfpClusterMaximumTests.ToString(CultureInfo.InvariantCulture);
            NfpClusterMillisecondsBox.Text = Settings.NfpClusterMaximumMilliseconds.ToString(CultureInfo.InvariantCulture);
            NfpClusterStageRotationBox.IsChecked = Settings.NfpClusterStageFirstPieceRotation;
            NfpClusterSeedsBox.Text = Settings.NfpClusterInitialMaximumSeeds.ToString(CultureInfo.InvariantCulture);
            NfpClusterPartnersBox.Text = Settings.NfpClusterInitialMaximumPartnersPerSeed.ToString(CultureInfo.InvariantCulture);
            NfpClusterPairBudgetBox.Text = Settings.NfpClusterInitialPairTestBudget.ToString(CultureInfo.InvariantCulture);
            NfpClusterFirstBudgetBox.Text = Settings.NfpClusterInitialFirstStageBudget.ToString(CultureInfo.InvariantCulture);
            NfpClusterSecondBudgetBox.Text = Settings.NfpClusterInitialSecondStageBudget.ToString(CultureInfo.InvariantCulture);
            NfpClusterFirstBeamBox.Text = Settings.NfpClusterInitialFirstBeam.ToString(CultureInfo.InvariantCulture);
            NfpClusterSecondBeamBox.Text = Settings.NfpClusterInitialSecondBeam.ToString(CultureInfo.InvariantCulture);
            NfpClusterRankedBox.Text = Settings.NfpClusterInitialRankedCandidates.ToString(CultureInfo.InvariantCulture);

            ExperimentalNestingLabBox.IsChecked = Settings.ExperimentalNestingLabEnabled;
            DeepNestNextMaterialOnlyBox.IsChecked = Settings.DeepNestNextMaterialOnly;
            SelectComboBoxByTag(DeepNestNextPlacementStrategyBox, Services.AppSettings.NormalizeDeepNestNextPlacementStrategy(Settings.DeepNestNextPlacementStrategy));
            DeepNestNextPopulationBox.Text = Settings.DeepNestNextPopulationSize.ToString(CultureInfo.InvariantCulture);
            DeepNestNextMutationBox.Text = Settings.DeepNestNextMutationRatePercent.ToString(CultureInfo.InvariantCulture);
            DeepNestNextFinalReserveBox.Text = Settings.DeepNestNextFinalValidationReserveSeconds.ToString("0.###", CultureInfo.InvariantCulture);
            ShowButterflyDiagnosticLogsBox.IsChecked = Settings.EnableDebugDiagnostics && Settings.ShowButterflyDiagnosticLogs;
            ShowTechnicalWindowLogsBox.IsChecked = Settings.EnableDebugDiagnostics && Settings.ShowTechnicalWindowLogs;
            DeepNestAutoCleanupBox.IsChecked = Settings.DeepNestAutoCleanupEnabled;
            DeepNestCleanupKeepDaysBox.Text = Settings.DeepNestCleanupKeepDays.ToString(CultureInfo.InvariantCulture);
            DeepNestCleanupKeepRecentResultsBox.Text = Settings.DeepNestCleanupKeepRecentResults.ToString(CultureInfo.InvariantCulture);
            SupportAutoCleanupBox.IsChecked = Settings.SupportAutoCleanupEnabled;
            SupportCleanupKeepDaysBox.Text = Settings.SupportCleanupKeepDays.ToString(CultureInfo.InvariantCulture);
            SupportCleanupKeepRecentReportsBox.Text = Settings.SupportCleanupKeepRecentReports.ToString(CultureInfo.InvariantCulture);
            KeyboardMoveStepBox.Text = Settings.KeyboardMoveStepMm.ToString("0.###", CultureInfo.InvariantCulture);
            ManualPlacementBufferBox.Text = Settings.ManualPlacementBufferMm.ToString("0.###", CultureInfo.InvariantCulture);
            // These two tolerances are written without a culture argument, and Save_Click parses
            // them the same way, so both directions follow the current culture.
            ButterflyMirrorToleranceMinBox.Text = Settings.ButterflyMirrorToleranceMin.ToString();
            ButterflyMirrorTolerancePercentBox.Text = Settings.ButterflyMirrorTolerancePercent.ToString();
            EnableRightMouseThrowCheckBox.IsChecked = Settings.EnableRightMouseThrow;
            KeyboardThrowMaxDistanceCmBox.Text = Settings.KeyboardThrowMaxDistanceCm.ToString(CultureInfo.InvariantCulture);
            MouseThrowMaxDistanceCmBox.Text = Settings.MouseThrowMaxDistanceCm.ToString(CultureInfo.InvariantCulture);
            // The color previews are painted from the stored strings right away; after that the
            // TextChanged handlers keep them in step with typing.
            PlacementFillColorBox.Text = Settings.PlacementFillColor;
            PlacementStrokeColorBox.Text = Settings.PlacementStrokeColor;
            UpdatePlacementColorPreview(Settings.PlacementFillColor, PlacementFillPreview);
            UpdatePlacementColorPreview(Settings.PlacementStrokeColor, PlacementStrokePreview);
            AllowPiecesOutsidePlacementAreaBox.IsChecked = Settings.AllowPiecesOutsidePlacementArea;
            EnableSnapBox.IsChecked = Settings.EnableSnap;
            SnapToVerticesBox.IsChecked = Settings.SnapToVertices;
            SnapToSegmentsBox.IsChecked = Settings.SnapToSegments;
            SnapToleranceBox.Text = Settings.SnapToleranceMm.ToString("0.###", CultureInfo.InvariantCulture);
            // Notch type is matched against item Content rather than Tag. That is why
            // SelectComboBoxValue is used here, and why Save_Click reads Content back.
            SelectComboBoxValue(DefaultNotchTypeBox, Services.AppSettings.NormalizeNotchType(Settings.DefaultNotchType));
            DefaultNotchSizeBox.Text = Settings.DefaultNotchSizeMm.ToString("0.###", CultureInfo.InvariantCulture);
            DefaultNotchWidthBox.Text = Settings.DefaultNotchWidthMm.ToString("0.###", CultureInfo.InvariantCulture);
            DefaultNotchAngleBox.Text = Settings.DefaultNotchAngleDeg.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMaximumDepthBox.Text = Settings.VNotchRecognitionMaximumDepthMm.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMaximumWidthBox.Text = Settings.VNotchRecognitionMaximumWidthMm.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMinimumDimensionBox.Text = Settings.VNotchRecognitionMinimumDimensionMm.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMaximumSegmentsPerSideBox.Text = Settings.VNotchRecognitionMaximumSegmentsPerSide.ToString(CultureInfo.InvariantCulture);
            VNotchRecognitionMaximumSideRatioBox.Text = Settings.VNotchRecognitionMaximumSideRatio.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMinimumDepthWidthRatioBox.Text = Settings.VNotchRecognitionMinimumDepthWidthRatio.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionMaximumDepthWidthRatioBox.Text = Settings.VNotchRecognitionMaximumDepthWidthRatio.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionWidthTolerancePercentBox.Text = Settings.VNotchRecognitionWidthTolerancePercent.ToString("0.###", CultureInfo.InvariantCulture);
            VNotchRecognitionDepthTolerancePercentBox.Text = Settings.VNotchRecognitionDepthTolerancePercent.ToString("0.###", CultureInfo.InvariantCulture);
                // Common line values are written with invariant culture. On save, an unreadable or
                // negative entry is replaced by 3.0 cm or 1.0 mm instead of stopping the save.
                EnableCommonLineCutCheck.IsChecked = Settings.EnableCommonLineCut;
                CommonLineMinLengthBox.Text = Settings.CommonLineMinLengthCm.ToString(CultureInfo.InvariantCulture);
                CommonLineToleranceBox.Text = Settings.CommonLineToleranceMm.ToString(CultureInfo.InvariantCulture);
                LicenseHolderNameBox.Text = Settings.LicenseHolderName;
                CompanyLogoPathBox.Text = Settings.CompanyLogoPath;
            // The shortcut editor is rebuilt from scratch and the diagnostics panel is synced to
            // the master checkbox. Localization is applied last, after all controls have been
            // filled.
            PopulateShortcutEditor();
            UpdateDebugDiagnosticsUi831();
            Services.LocalizationService.ApplyToWindow(this);
        }

        /// <summary>
        /// Resets the shared Settings object through ResetToFactoryDefaultsPreservingUserChoices
        /// and redraws every control from it. The object changes at once, while writing to storage
        /// still waits for Save_Click. Any unsaved edits in the controls are replaced by the
        /// reloaded values.
        /// </summary>
        private void Default_Click(object sender, RoutedEventArgs e)
        {
            Settings.ResetToFactoryDefaultsPreservingUserChoices();
            LoadSettingsToUi();
        }

        /// <summary>
        /// Reads, checks and stores the controls in a fixed sequence. Each failing check shows a
        /// localized message and returns, leaving the dialog open. Only when every check passes are
        /// the shortcuts written, Settings.Save called and the dialog closed with DialogResult
        /// true.
        /// </summary>
        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // The previous language is captured so that the final notice appears only for a real
            // change.
            var oldLanguage = Settings.Language;
            var languageChanged = false;

            // Import scale is checked first and must be strictly positive. Zero, a negative value,
            // or text that neither culture parses stops the save before anything is assigned.
            if (!TryReadDouble(ImportScaleBox.Text, out var importScale) || importScale <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Scala import non valida."));
                return;
            }

            if (LanguageComboBox.SelectedItem is Services.LanguageOption language)
            {
                // The comparison ignores case, so codes that differ only in case count as
                // unchanged. The culture switch happens right away, before the remaining fields
                // are checked.
                languageChanged = !string.Equals(oldLanguage, language.Code, StringComparison.OrdinalIgnoreCase);
                Settings.Language = language.Code;
                if (languageChanged)
                {
                    Services.LocalizationService.ApplyCulture(Settings.Language);
                }
            }

            // When nothing is selected the tag is null, and it is passed as is to
            // NormalizeInterfaceLayout.
            Settings.InterfaceLayout = Services.AppSettings.NormalizeInterfaceLayout((InterfaceLayoutBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.ShowButterflyAxis = ShowButterflyAxisBox.IsChecked == true;
            Settings.ShowButterflyIcon = ShowButterflyIconBox.IsChecked == true;
            Settings.ShowLockedPieceIcon = ShowLockedPieceIconBox.IsChecked == true;
            Settings.EnableRightMouseThrow = EnableRightMouseThrowCheckBox.IsChecked == true;
            // The is var pattern always matches, so this is a plain invariant parse of the text. A
            // readable value is clamped to at least 1 cm, so 0.4 becomes 1. Unreadable text keeps
            // the previous value without a message.
            if(KeyboardThrowMaxDistanceCmBox.Text is var _mt0 && double.TryParse(_mt0, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var throwDist))
            { 
                Settings.KeyboardThrowMaxDistanceCm = Math.Max(1, throwDist);
            }
            // Same clamp as the keyboard distance: for example -5 is stored as 1 cm, and
            // unparsable text leaves the setting as it was.
            if (MouseThrowMaxDistanceCmBox.Text is var _mt1 && double.TryParse(_mt1, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var mouseThrowDistance))
            { 
                Settings.MouseThrowMaxDistanceCm = Math.Max(1, mouseThrowDistance);
            }
            Settings.LockButterflyPairsMoveTogether = LockButterflyPairsMoveTogetherBox.IsChecked == true;
            Settings.ButterflyCutAllAxisMode = Services.AppSettings.NormalizeButterflyCutAllAxisMode((ButterflyCutAllAxisModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());

            // Export scale follows the same strictly positive rule as import scale, but it is only
            // assigned near the end, together with importScale.
            if (!TryReadDouble(ExportScaleBox.Text, out var exportScale) || exportScale <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Scala export non valida."));
                return;
            }

            // The PLT, HPGL and DXF groups each check all of their fields before assigning any.
            // Each shows its own message on failure and returns false, which stops the save here.
            if (!TryReadPltSettings())
            {
                return;
            }

            if (!TryReadHpglImportSettings())
            {
                return;
            }

            if (!TryReadDxfImportSettings())
            {
                return;
            }

            // The keyboard move step must be strictly positive; it is assigned only after the
            // mirror tolerances below.
            if (!TryReadDouble(KeyboardMoveStepBox.Text, out var keyboardMoveStep) || keyboardMoveStep <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Passo spostamento tastiera non valido."));
                return;
            }

            // This parse uses the overload without culture arguments, so it follows the current
            // culture. Readable values are stored unchanged with no range check, and unreadable
            // text keeps the previous value.
            if(ButterflyMirrorToleranceMinBox.Text is var _mt3 && double.TryParse(_mt3, out var mirrorToleranceMin))
            {
                Settings.ButterflyMirrorToleranceMin = mirrorToleranceMin;
            }
            if(ButterflyMirrorTolerancePercentBox.Text is var _mt4 && double.TryParse(_mt4, out var mirroPortTolerace))
            {
                Settings.ButterflyMirrorTolerancePercent = mirroPortTolerace;
            }

            Settings.KeyboardMoveStepMm = keyboardMoveStep;

            // A manual placement buffer of 0 is allowed; only negative values are rejected.
            if (!TryReadDouble(ManualPlacementBufferBox.Text, out var manualPlacementBuffer) || manualPlacementBuffer < 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Buffer piazzamento manuale non valido."));
                return;
            }

            Settings.ManualPlacementBufferMm = manualPlacementBuffer;

            // Collision tolerance has a floor of 0.01 mm, so 0.005 is rejected while 0.01 passes.
            if (!TryReadDouble(CollisionToleranceBox.Text, out var collisionTolerance) || collisionTolerance < 0.01)
            {
                MessageBox.Show(Services.LocalizationService.T("Tolleranza collisione non valida."));
                return;
            }

            Settings.CollisionToleranceMm = collisionTolerance;
            Settings.IndustrialNestingMode = IndustrialNestingModeBox.IsChecked == true;

            if (!TryReadDouble(AutomaticSafetyGapBox.Text, out var automaticSafetyGap) || automaticSafetyGap < 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Gap sicurezza automatico non valido."));
                return;
            }

            Settings.AutomaticSafetyGapMm = automaticSafetyGap;

            // The segment tolerance, the fine slide step and the binary search step share a floor
            // of 0.001 mm.
            if (!TryReadDouble(CollisionSegmentToleranceBox.Text, out var collisionSegmentTolerance) || collisionSegmentTolerance < 0.001)
            {
                MessageBox.Show(Services.LocalizationService.T("Tolleranza segmenti non valida."));
                return;
            }

            Settings.CollisionSegmentToleranceMm = collisionSegmentTolerance;

            if (!TryReadDouble(CollisionFineSlideStepBox.Text, out var collisionFineSlideStep) || collisionFineSlideStep < 0.001)
            {
                MessageBox.Show(Services.LocalizationService.T("Passo fine slide non valido."));
                return;
            }

            Settings.CollisionFineSlideStepMm = collisionFineSlideStep;

            if (!TryReadDouble(CollisionBinarySearchMinStepBox.Text, out var collisionBinarySearchMinStep) || collisionBinarySearchMinStep < 0.001)
            {
                MessageBox.Show(Services.LocalizationService.T("Passo minimo ricerca binaria non valido."));
                return;
            }

            Settings.CollisionBinarySearchMinStepMm = collisionBinarySearchMinStep;
            Settings.EnableIndustrialTouchSkip = EnableIndustrialTouchSkipBox.IsChecked == true;
            Settings.ExportValidationHardMode = ExportValidationHardModeBox.IsChecked == true;
            // The master flag is stored first because each detail flag below is combined with it
            // by AND. With diagnostics off, every detail flag is saved false whatever its checkbox
            // shows.
            Settings.EnableDebugDiagnostics = EnableDebugDiagnosticsBox.IsChecked == true;
            Settings.ShowCollisionDebugOverlay = Settings.EnableDebugDiagnostics && ShowCollisionDebugOverlayBox.IsChecked == true;
            Settings.ShowCollisionDebugText = Settings.EnableDebugDiagnostics && ShowCollisionDebugTextBox.IsChecked == true;
            Settings.ShowNestingDiagnosticLogs = Settings.EnableDebugDiagnostics && ShowNestingDiagnosticLogsBox.IsChecked == true;
            Settings.ShowButterflyDiagnosticLogs = Settings.EnableDebugDiagnostics && ShowButterflyDiagnosticLogsBox.IsChecked == true;
            Settings.ShowTechnicalWindowLogs = Settings.EnableDebugDiagnostics && ShowTechnicalWindowLogsBox.IsChecked == true;

            // Retention values are parsed with invariant culture only and checked inclusively.
            // Here the limits are 1 to 365 days and 5 to 500 recent results, so 0 or 366 days is
            // rejected.
            if (!int.TryParse(DeepNestCleanupKeepDaysBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var deepNestCleanupKeepDays)
                || deepNestCleanupKeepDays < 1 || deepNestCleanupKeepDays > 365)
            {
                MessageBox.Show(Services.LocalizationService.T("Giorni conservazione Norvirix non validi."));
                return;
            }

            if (!int.TryParse(DeepNestCleanupKeepRecentResultsBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var deepNestCleanupKeepRecent)
                || deepNestCleanupKeepRecent < 5 || deepNestCleanupKeepRecent > 500)
            {
                MessageBox.Show(Services.LocalizationService.T("Numero risultati recenti Norvirix non valido."));
                return;
            }

            // The cleanup flag and both counts are written together, only after both counts have
            // passed.
            Settings.DeepNestAutoCleanupEnabled = DeepNestAutoCleanupBox.IsChecked == true;
            Settings.DeepNestCleanupKeepDays = deepNestCleanupKeepDays;
            Settings.DeepNestCleanupKeepRecentResults = deepNestCleanupKeepRecent;

            // Support and crash report retention allows wider ranges: 1 to 3650 days and 5 to 1000
            // recent reports.
            if (!int.TryParse(SupportCleanupKeepDaysBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var supportCleanupKeepDays)
                || supportCleanupKeepDays < 1 || supportCleanupKeepDays > 3650)
            {
                MessageBox.Show(Services.LocalizationService.T("Giorni conservazione supporto/crash non validi."));
                return;
            }

            if (!int.TryParse(SupportCleanupKeepRecentReportsBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var supportCleanupKeepRecent)
                || supportCleanupKeepRecent < 5 || supportCleanupKeepRecent > 1000)
            {
                MessageBox.Show(Services.LocalizationService.T("Numero report recenti supporto/crash non valido."));
                return;
            }

            Settings.SupportAutoCleanupEnabled = SupportAutoCleanupBox.IsChecked == true;
            Settings.SupportCleanupKeepDays = supportCleanupKeepDays;
            Settings.SupportCleanupKeepRecentReports = supportCleanupKeepRecent;

            // Nesting budgets are checked and assigned as a group. A failure there has already
            // shown its own message naming the field.
            if (!TryReadNestingSettings())
            {
                return;
            }

            // Shrink percentages must be strictly positive, and both are read before either is
            // stored.
            if (!TryReadDouble(ShrinkXBox.Text, out var shrinkX) || shrinkX <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Ritiro X non valido."));
                return;
            }

            if (!TryReadDouble(ShrinkYBox.Text, out var shrinkY) || shrinkY <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Ritiro Y non valido."));
                return;
            }
            Settings.ColorPiecesByDirection = ColorPiecesByDirectionBox.IsChecked == true;
            Settings.ImportPenD1D2 = ImportPenD1D2Box.SelectedIndex == 1;
            Settings.ExportPenD1D2 = ExportPenD1D2Box.SelectedIndex == 1;
            Settings.ImportLabelsM31 = ImportLabelsM31Box.SelectedIndex == 1;
            Settings.ExportLabelsM31 = ExportLabelsM31Box.SelectedIndex == 1;
            // Any index other than 1, including -1 when nothing is selected, is saved as Separate.
            Settings.M31ExportFormat = M31ExportFormatBox.SelectedIndex == 1 ? "Compact" : "Separate";
            Settings.ExportSlitNotchesM19 = ExportSlitNotchesM19Box.SelectedIndex == 1;
            // Index 0 is None and 2 is Original. Index 1, or any other index including -1, becomes
            // AllM43. This is the reverse of the mapping used when loading.
            Settings.ExportHolesMode = ExportHolesModeBox.SelectedIndex switch
            {
                0 => "None",
                2 => "Original",
                _ => "AllM43"
            };
            Settings.CutOrderStartCorner = Services.AppSettings.NormalizeCutOrderStartCorner((CutOrderStartCornerBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.DefaultImportScale = importScale;
            Settings.IsoImportScaleMode = Services.AppSettings.NormalizeIsoImportScaleMode((IsoImportScaleModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.DefaultExportScale = exportScale;
            Settings.LockPiecesOnOpen = LockPiecesOnOpenBox.IsChecked == true;
            Settings.DefaultShrinkXPercent = shrinkX;
            Settings.DefaultShrinkYPercent = shrinkY;
            Settings.ShowProfilePoints = ShowProfilePointsBox.IsChecked == true;
            Settings.ShowNotches = ShowNotchesBox.IsChecked == true;
            Settings.ShowHoles = ShowHolesBox.IsChecked == true;
            Settings.ShowPieceNames = ShowPieceNamesBox.IsChecked == true;
            Settings.ShowLabelsM31 = ShowLabelsM31Box.IsChecked == true;
            Settings.ShowDisabledSegments = ShowDisabledSegmentsBox.IsChecked == true;
            Settings.ShowCutDirectionArrows = ShowCutDirectionArrowsBox.IsChecked == true;
            // Color strings are stored trimmed and without checking; a color that cannot be read
            // only shows up as a transparent preview.
            Settings.PlacementFillColor = PlacementFillColorBox.Text.Trim();
            Settings.PlacementStrokeColor = PlacementStrokeColorBox.Text.Trim();
            Settings.AllowPiecesOutsidePlacementArea = AllowPiecesOutsidePlacementAreaBox.IsChecked == true;
            Settings.EnableSnap = EnableSnapBox.IsChecked == true;
            Settings.SnapToVertices = SnapToVerticesBox.IsChecked == true;
            Settings.SnapToSegments = SnapToSegmentsBox.IsChecked == true;

            // Snap tolerance must be strictly positive.
            if (!TryReadDouble(SnapToleranceBox.Text, out var snapTolerance) || snapTolerance <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Tolleranza snap non valida."));
                return;
            }

            Settings.SnapToleranceMm = snapTolerance;

            // Notch size and width must be strictly positive. The notch angle below accepts any
            // readable number, including zero or negative values.
            if (!TryReadDouble(DefaultNotchSizeBox.Text, out var notchSize) || notchSize <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Misura tacca standard non valida."));
                return;
            }

            if (!TryReadDouble(DefaultNotchWidthBox.Text, out var notchWidth) || notchWidth <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Larghezza tacca standard non valida."));
                return;
            }

            if (!TryReadDouble(DefaultNotchAngleBox.Text, out var notchAngle))
            {
                MessageBox.Show(Services.LocalizationService.T("Angolo tacca standard non valido."));
                return;
            }

            // Both V-notch recognition maxima need at least 0.2 mm. They are read before the
            // minimum dimension because its upper bound depends on them.
            if (!TryReadDouble(VNotchRecognitionMaximumDepthBox.Text, out var vNotchRecognitionMaximumDepth) || vNotchRecognitionMaximumDepth < 0.2)
            {
                MessageBox.Show(Services.LocalizationService.T("Profondità massima riconoscimento V non valida. Inserire un valore di almeno 0,2 mm."));
                return;
            }

            if (!TryReadDouble(VNotchRecognitionMaximumWidthBox.Text, out var vNotchRecognitionMaximumWidth) || vNotchRecognitionMaximumWidth < 0.2)
            {
                MessageBox.Show(Services.LocalizationService.T("Larghezza massima riconoscimento V non valida. Inserire un valore di almeno 0,2 mm."));
                return;
            }

            // The minimum dimension must lie between 0.01 and the smaller of the two maxima. With
            // maximum depth 1.5 and maximum width 0.8, a value of 0.8 passes and 0.9 is rejected.
            if (!TryReadDouble(VNotchRecognitionMinimumDimensionBox.Text, out var vNotchRecognitionMinimumDimension) || vNotchRecognitionMinimumDimension < 0.01 || vNotchRecognitionMinimumDimension > Math.Min(vNotchRecognitionMaximumDepth, vNotchRecognitionMaximumWidth))
            {
                MessageBox.Show(Services.LocalizationService.T("Dimensione minima riconoscimento V non valida."));
                return;
            }

            // Segments per side is an integer from 1 to 20 inclusive, read by the integer parser
            // that tries both cultures.
            if (!TryReadInt(VNotchRecognitionMaximumSegmentsPerSideBox.Text, out var vNotchRecognitionMaximumSegmentsPerSide) || vNotchRecognitionMaximumSegmentsPerSide < 1 || vNotchRecognitionMaximumSegmentsPerSide > 20)
            {
                MessageBox.Show(Services.LocalizationService.T("Segmenti massimi per lato non validi. Inserire un valore da 1 a 20."));
                return;
            }

            if (!TryReadDouble(VNotchRecognitionMaximumSideRatioBox.Text, out var vNotchRecognitionMaximumSideRatio) || vNotchRecognitionMaximumSideRatio < 1 || vNotchRecognitionMaximumSideRatio > 20)
            {
                MessageBox.Show(Services.LocalizationService.T("Rapporto massimo fra i lati non valido. Inserire un valore da 1 a 20."));
                return;
            }

            // Both depth-to-width ratios are read in one condition that relies on short-circuit
            // evaluation. The minimum must be above 0 and the maximum may not be below it, so 0.5
            // to 0.5 passes while 0.5 to 0.4 fails.
            if (!TryReadDouble(VNotchRecognitionMinimumDepthWidthRatioBox.Text, out var vNotchRecognitionMinimumDepthWidthRatio) || vNotchRecognitionMinimumDepthWidthRatio <= 0 || !TryReadDouble(VNotchRecognitionMaximumDepthWidthRatioBox.Text, out var vNotchRecognitionMaximumDepthWidthRatio) || vNotchRecognitionMaximumDepthWidthRatio < vNotchRecognitionMinimumDepthWidthRatio)
            {
                MessageBox.Show(Services.LocalizationService.T("Intervallo del rapporto profondità/larghezza non valido."));
                return;
            }

            // Width and depth tolerance percentages share one message and must each lie between 0
            // and 1000 inclusive.
            if (!TryReadDouble(VNotchRecognitionWidthTolerancePercentBox.Text, out var vNotchRecognitionWidthTolerancePercent) || vNotchRecognitionWidthTolerancePercent < 0 || vNotchRecognitionWidthTolerancePercent > 1000 || !TryReadDouble(VNotchRecognitionDepthTolerancePercentBox.Text, out var vNotchRecognitionDepthTolerancePercent) || vNotchRecognitionDepthTolerancePercent < 0 || vNotchRecognitionDepthTolerancePercent > 1000)
            {
                MessageBox.Show(Services.LocalizationService.T("Tolleranza dimensionale riconoscimento V non valida. Inserire una percentuale da 0 a 1000."));
                return;
            }

            // Notch type is taken from the selected item's Content text, matching how
            // SelectComboBoxValue selected it on load.
            Settings.DefaultNotchType = Services.AppSettings.NormalizeNotchType((DefaultNotchTypeBox.SelectedItem as ComboBoxItem)?.Content?.ToString());
            Settings.DefaultNotchSizeMm = notchSize;
            Settings.DefaultNotchWidthMm = notchWidth;
            Settings.DefaultNotchAngleDeg = notchAngle;
            Settings.VNotchRecognitionMaximumDepthMm = vNotchRecognitionMaximumDepth;
            Settings.VNotchRecognitionMaximumWidthMm = vNotchRecognitionMaximumWidth;
            Settings.VNotchRecognitionMinimumDimensionMm = vNotchRecognitionMinimumDimension;
            Settings.VNotchRecognitionMaximumSegmentsPerSide = vNotchRecognitionMaximumSegmentsPerSide;
            Settings.VNotchRecognitionMaximumSideRatio = vNotchRecognitionMaximumSideRatio;
            Settings.VNotchRecognitionMinimumDepthWidthRatio = vNotchRecognitionMinimumDepthWidthRatio;
            Settings.VNotchRecognitionMaximumDepthWidthRatio = vNotchRecognitionMaximumDepthWidthRatio;
            Settings.VNotchRecognitionWidthTolerancePercent = vNotchRecognitionWidthTolerancePercent;
            Settings.VNotchRecognitionDepthTolerancePercent = vNotchRecognitionDepthTolerancePercent;
                // The is var patterns always match, so the license holder name and logo path are
                // simply stored trimmed.
                if(LicenseHolderNameBox.Text is var _lic0) Settings.LicenseHolderName = _lic0.Trim();
                if(CompanyLogoPathBox.Text is var _lic1) Settings.CompanyLogoPath = _lic1.Trim();
                // An indeterminate checkbox state counts as off.
                Settings.EnableCommonLineCut = EnableCommonLineCutCheck.IsChecked ?? false;
                // Unlike the checks above, bad common line values do not stop the save. Unreadable
                // or negative text becomes 3.0 cm for the minimum length and 1.0 mm for the
                // tolerance, while 0 is kept.
                if(!TryReadDouble(CommonLineMinLengthBox.Text, out double commonLineMinLength) || commonLineMinLength < 0) commonLineMinLength = 3.0;
                Settings.CommonLineMinLengthCm = commonLineMinLength;
                if(!TryReadDouble(CommonLineToleranceBox.Text, out double commonLineTolerance) || commonLineTolerance < 0) commonLineTolerance = 1.0;
                Settings.CommonLineToleranceMm = commonLineTolerance;

            // Shortcuts are written only once every check has passed; Settings.Save then persists
            // the whole object.
            SaveShortcutsFromEditor();
            Settings.Save();
            // The language notice comes after saving, so it appears only for a change that was
            // actually stored.
            if (languageChanged)
            {
                MessageBox.Show(Services.LocalizationService.T("Lingua aggiornata. Alcune parti dell'interfaccia saranno tradotte al prossimo riavvio o alla riapertura della finestra."), "PriveVia");
            }
            DialogResult = true;
            Close();
        }

        /// <summary>
        /// Parses every nesting field in one condition joined by ||, so evaluation stops at the
        /// first field that fails, and that field has shown its own message naming it. Nothing is
        /// assigned unless all pass. Ranges are inclusive, for example population 3 to 50 and
        /// cluster timebox 100 to 3600000 milliseconds. The controlled placement seconds use the
        /// string parser with an inline range of 1 to 3600.
        /// </summary>
        private bool TryReadNestingSettings()
        {
            if (!TryReadInt(NfpMaximumAppliedPiecesBox, "Limite pezzi applicabili", 0, 1000, out var maximumApplied) ||
                !TryReadInt(NfpLargeLayoutThresholdBox, "Soglia modalità piazzati grandi", 0, 1000, out var largeThreshold) ||
                !TryReadInt(NfpCompletionOvertimeSecondsBox, "Limite overtime", 0, 24 * 60 * 60, out var overtime) ||
                !TryReadDouble(NfpControlledSecondsBox.Text, out var controlledSeconds) || controlledSeconds < 1 || controlledSeconds > 3600 ||
                !TryReadInt(NfpPostCompactPassesBox, "Pass post-compattazione", 0, 50, out var postPasses) ||
                !TryReadInt(NfpPostCompactTestsBox, "Test post-compattazione", 0, 1000000, out var postTests) ||
                !TryReadInt(NfpLanePassesBox, "Pass corsie", 0, 50, out var lanePasses) ||
                !TryReadInt(NfpLaneTestsBox, "Test corsie", 0, 1000000, out var laneTests) ||
                !TryReadInt(NfpRotationPassesBox, "Numero massimo pass rotation", 0, 50, out var rotationPasses) ||
                !TryReadInt(NfpRotationTestsBox, "Budget test rotation", 0, 1000000, out var rotationTests) ||
                !TryReadInt(NfpFocusedStartPassBox, "Pass iniziale polish focalizzato", 1, 50, out var focusedStart) ||
                !TryReadInt(NfpFocusedPiecesBox, "Pezzi massimi polish focalizzato", 1, 1000, out var focusedPieces) ||
                !TryReadInt(NfpFocusedTestsBox, "Test massimi polish focalizzato", 0, 1000000, out var focusedTests) ||
                !TryReadInt(NfpClusterRoundsBox, "Round massimi cluster", 0, 100, out var clusterRounds) ||
                !TryReadInt(NfpClusterTestsBox, "Test massimi cluster", 0, 1000000, out var clusterTests) ||
                !TryReadInt(NfpClusterMillisecondsBox, "Timebox cluster", 100, 3600000, out var clusterMilliseconds) ||
                !TryReadInt(NfpClusterSeedsBox, "Seed iniziali massimi", 1, 100, out var clusterSeeds) ||
                !TryReadInt(NfpClusterPartnersBox, "Partner massimi per seed", 1, 100, out var clusterPartners) ||
                !TryReadInt(NfpClusterPairBudgetBox, "Budget test per coppia", 1, 1000000, out var clusterPairBudget) ||
                !TryReadInt(NfpClusterFirstBudgetBox, "Budget primo stadio", 1, 1000000, out var clusterFirstBudget) ||
                !TryReadInt(NfpClusterSecondBudgetBox, "Budget secondo stadio", 1, 1000000, out var clusterSecondBudget) ||
                !TryReadInt(NfpClusterFirstBeamBox, "Beam primo stadio", 1, 100, out var clusterFirstBeam) ||
                !TryReadInt(NfpClusterSecondBeamBox, "Beam secondo stadio", 1, 100, out var clusterSecondBeam) ||
                !TryReadInt(NfpClusterRankedBox, "Candidati classificati massimi", 1, 10000, out var clusterRanked) ||
                !TryReadInt(DeepNestNextPopulationBox, "Popolazione genetica DeepNest Next", 3, 50, out var deepNestPopulation) ||
                !TryReadInt(DeepNestNextMutationBox, "Mutazione genetica DeepNest Next", 1, 50, out var deepNestMutation) ||
                !TryReadDouble(DeepNestNextFinalReserveBox, "Riserva controlli finali DeepNest Next", 1, 30, out var deepNestFinalReserve))
            {
                return false;
            }

            // Every out variable is definitely assigned here, because the condition above was
            // false only if every parse succeeded.
            Settings.NfpMaximumAppliedPieces = maximumApplied;
            Settings.NfpLargeLayoutPieceThreshold = largeThreshold;
            Settings.NfpAllowCompletionOvertime = NfpAllowCompletionOvertimeBox.IsChecked == true;
            Settings.NfpCompletionOvertimeMaximumSeconds = overtime;
            Settings.NfpControlledPlacementMaximumSeconds = controlledSeconds;
            Settings.NfpPostCompactMaximumPasses = postPasses;
            Settings.NfpPostCompactMaximumTests = postTests;
            Settings.NfpLaneMaximumPasses = lanePasses;
            Settings.NfpLaneMaximumTests = laneTests;
            Settings.NfpFuseLaneIntoRotation = NfpFuseLaneBox.IsChecked == true;
            Settings.NfpRotationMaximumPasses = rotationPasses;
            Settings.NfpRotationMaximumTests = rotationTests;
            Settings.NfpRotationCurrentOnlyFirstPass = NfpRotationCurrentOnlyBox.IsChecked == true;
            Settings.NfpRotationFocusedPolishEnabled = NfpFocusedPolishBox.IsChecked == true;
            Settings.NfpRotationFocusedPolishStartPass = focusedStart;
            Settings.NfpRotationFocusedPolishMaximumPieces = focusedPieces;
            Settings.NfpRotationFocusedPolishMaximumTests = focusedTests;
            Settings.NfpClusterMaximumRounds = clusterRounds;
            Settings.NfpClusterMaximumTests = clusterTests;
            Settings.NfpClusterMaximumMilliseconds = clusterMilliseconds;
            Settings.NfpClusterStageFirstPieceRotation = NfpClusterStageRotationBox.IsChecked == true;
            Settings.NfpClusterInitialMaximumSeeds = clusterSeeds;
            Settings.NfpClusterInitialMaximumPartnersPerSeed = clusterPartners;
            Settings.NfpClusterInitialPairTestBudget = clusterPairBudget;
            Settings.NfpClusterInitialFirstStageBudget = clusterFirstBudget;
            Settings.NfpClusterInitialSecondStageBudget = clusterSecondBudget;
            Settings.NfpClusterInitialFirstBeam = clusterFirstBeam;
            Settings.NfpClusterInitialSecondBeam = clusterSecondBeam;
            Settings.NfpClusterInitialRankedCandidates = clusterRanked;
            Settings.ExperimentalNestingLabEnabled = ExperimentalNestingLabBox.IsChecked == true;
            Settings.DeepNestNextMaterialOnly = DeepNestNextMaterialOnlyBox.IsChecked == true;
            Settings.DeepNestNextPlacementStrategy = Services.AppSettings.NormalizeDeepNestNextPlacementStrategy((DeepNestNextPlacementStrategyBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.DeepNestNextPopulationSize = deepNestPopulation;
            Settings.DeepNestNextMutationRatePercent = deepNestMutation;
            Settings.DeepNestNextFinalValidationReserveSeconds = deepNestFinalReserve;
            // These DeepNest external result fields are not read from any control here. Each save
            // sets them to the same fixed values: import on, empty folder and filter, and a 2.0 mm
            // border tolerance.
            Settings.DeepNestExternalImportEnabled = true;
            Settings.DeepNestDisableInternalWhenExternalCandidate = true;
            Settings.DeepNestDeleteExternalResultAfterSuccessfulImport = false;
            Settings.DeepNestExternalResultsFolder = System.String.Empty;
            Settings.DeepNestExternalResultFileFilter = System.String.Empty;
            Settings.DeepNestBorderToleranceMm = 2.0;
            return true;
        }

        /// <summary>
        /// Copies nesting, DeepNest, cleanup and diagnostic values from a fresh factory default
        /// instance into the shared Settings, then reloads the controls. The external result fields
        /// get the same fixed values that TryReadNestingSettings writes. Fields outside this list
        /// keep their current Settings values, but the reload replaces any unsaved edits in the
        /// controls with what Settings holds.
        /// </summary>
        private void ResetNestingDefaults_Click(object sender, RoutedEventArgs e)
        {
            var defaults = Services.AppSettings.CreateFactoryDefault();
            Settings.NfpMaximumAppliedPieces = defaults.NfpMaximumAppliedPieces;
            Settings.NfpLargeLayoutPieceThreshold = defaults.NfpLargeLayoutPieceThreshold;
            Settings.NfpAllowCompletionOvertime = defaults.NfpAllowCompletionOvertime;
            Settings.NfpCompletionOvertimeMaximumSeconds = defaults.NfpCompletionOvertimeMaximumSeconds;
            Settings.NfpControlledPlacementMaximumSeconds = defaults.NfpControlledPlacementMaximumSeconds;
            Settings.NfpPostCompactMaximumPasses = defaults.NfpPostCompactMaximumPasses;
            Settings.NfpPostCompactMaximumTests = defaults.NfpPostCompactMaximumTests;
            Settings.NfpLaneMaximumPasses = defaults.NfpLaneMaximumPasses;
            Settings.NfpLaneMaximumTests = defaults.NfpLaneMaximumTests;
            Settings.NfpFuseLaneIntoRotation = defaults.NfpFuseLaneIntoRotation;
            Settings.NfpRotationMaximumPasses = defaults.NfpRotationMaximumPasses;
            Settings.NfpRotationMaximumTests = defaults.NfpRotationMaximumTests;
            Settings.NfpRotationCurrentOnlyFirstPass = defaults.NfpRotationCurrentOnlyFirstPass;
            Settings.NfpRotationFocusedPolishEnabled = defaults.NfpRotationFocusedPolishEnabled;
            Settings.NfpRotationFocusedPolishStartPass = defaults.NfpRotationFocusedPolishStartPass;
            Settings.NfpRotationFocusedPolishMaximumPieces = defaults.NfpRotationFocusedPolishMaximumPieces;
            Settings.NfpRotationFocusedPolishMaximumTests = defaults.NfpRotationFocusedPolishMaximumTests;
            Settings.NfpClusterMaximumRounds = defaults.NfpClusterMaximumRounds;
            Settings.NfpClusterMaximumTests = defaults.NfpClusterMaximumTests;
            Settings.NfpClusterMaximumMilliseconds = defaults.NfpClusterMaximumMilliseconds;
            Settings.NfpClusterStageFirstPieceRotation = defaults.NfpClusterStageFirstPieceRotation;
            Settings.NfpClusterInitialMaximumSeeds = defaults.NfpClusterInitialMaximumSeeds;
            Settings.NfpClusterInitialMaximumPartnersPerSeed = defaults.NfpClusterInitialMaximumPartnersPerSeed;
            Settings.NfpClusterInitialPairTestBudget = defaults.NfpClusterInitialPairTestBudget;
            Settings.NfpClusterInitialFirstStageBudget = defaults.NfpClusterInitialFirstStageBudget;
            Settings.NfpClusterInitialSecondStageBudget = defaults.NfpClusterInitialSecondStageBudget;
            Settings.NfpClusterInitialFirstBeam = defaults.NfpClusterInitialFirstBeam;
            Settings.NfpClusterInitialSecondBeam = defaults.NfpClusterInitialSecondBeam;
            Settings.NfpClusterInitialRankedCandidates = defaults.NfpClusterInitialRankedCandidates;
            Settings.ExperimentalNestingLabEnabled = defaults.ExperimentalNestingLabEnabled;
            Settings.DeepNestNextMaterialOnly = defaults.DeepNestNextMaterialOnly;
            Settings.DeepNestNextPlacementStrategy = defaults.DeepNestNextPlacementStrategy;
            Settings.DeepNestNextPopulationSize = defaults.DeepNestNextPopulationSize;
            Settings.DeepNestNextMutationRatePercent = defaults.DeepNestNextMutationRatePercent;
            Settings.DeepNestNextFinalValidationReserveSeconds = defaults.DeepNestNextFinalValidationReserveSeconds;
            Settings.DeepNestExternalImportEnabled = true;
            Settings.DeepNestDisableInternalWhenExternalCandidate = true;
            Settings.DeepNestDeleteExternalResultAfterSuccessfulImport = false;
            Settings.DeepNestExternalResultsFolder = System.String.Empty;
            Settings.DeepNestExternalResultFileFilter = System.String.Empty;
            Settings.DeepNestBorderToleranceMm = 2.0;
            Settings.DeepNestAutoCleanupEnabled = defaults.DeepNestAutoCleanupEnabled;
            Settings.DeepNestCleanupKeepDays = defaults.DeepNestCleanupKeepDays;
            Settings.DeepNestCleanupKeepRecentResults = defaults.DeepNestCleanupKeepRecentResults;
            Settings.SupportAutoCleanupEnabled = defaults.SupportAutoCleanupEnabled;
            Settings.SupportCleanupKeepDays = defaults.SupportCleanupKeepDays;
            Settings.SupportCleanupKeepRecentReports = defaults.SupportCleanupKeepRecentReports;
            Settings.EnableDebugDiagnostics = defaults.EnableDebugDiagnostics;
            Settings.ShowCollisionDebugOverlay = defaults.ShowCollisionDebugOverlay;
            Settings.ShowCollisionDebugText = defaults.ShowCollisionDebugText;
            Settings.ShowNestingDiagnosticLogs = defaults.ShowNestingDiagnosticLogs;
            Settings.ShowButterflyDiagnosticLogs = defaults.ShowButterflyDiagnosticLogs;
            LoadSettingsToUi();
        }

        /// <summary>
        /// Handler for the master diagnostics checkbox; it delegates so that loading and user
        /// clicks go through the same show, hide and clear logic.
        /// </summary>
        private void DebugDiagnosticsMasterBox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateDebugDiagnosticsUi831();
        }

        /// <summary>
        /// Shows and enables the detail panel only while the master box is checked. When the master
        /// box is off, each detail checkbox is cleared, so turning the master back on shows them
        /// all unchecked. The null checks let the method run even when some named controls are not
        /// yet assigned.
        /// </summary>
        private void UpdateDebugDiagnosticsUi831()
        {
            bool enabled = EnableDebugDiagnosticsBox?.IsChecked == true;
            if (DebugDiagnosticsDetailsPanel != null)
            {
                DebugDiagnosticsDetailsPanel.Visibility = enabled ? Visibility.Visible : Visibility.Collapsed;
                DebugDiagnosticsDetailsPanel.IsEnabled = enabled;
            }

            if (!enabled)
            {
                if (ShowCollisionDebugOverlayBox != null) ShowCollisionDebugOverlayBox.IsChecked = false;
                if (ShowCollisionDebugTextBox != null) ShowCollisionDebugTextBox.IsChecked = false;
                if (ShowNestingDiagnosticLogsBox != null) ShowNestingDiagnosticLogsBox.IsChecked = false;
                if (ShowButterflyDiagnosticLogsBox != null) ShowButterflyDiagnosticLogsBox.IsChecked = false;
                if (ShowTechnicalWindowLogsBox != null) ShowTechnicalWindowLogsBox.IsChecked = false;
            }
        }



        /// <summary>
        /// Lets the user pick an image file for the company logo. Only a confirmed choice replaces
        /// the path text, and nothing reaches Settings until Save_Click trims and copies it.
        /// </summary>
        private void BrowseCompanyLogo_Click(object sender, RoutedEventArgs e)
        {
            // The filter is built from two localized labels and fixed pattern lists, joined by the
            // pipe separators the dialog expects between description and pattern.
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = Services.LocalizationService.T("Seleziona logo azienda"),
                Filter = Services.LocalizationService.T("File immagine") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif|" + Services.LocalizationService.T("Tutti i file") + "|*.*",
                CheckFileExists = true
            };

            if (dialog.ShowDialog(this) == true)
            {
                CompanyLogoPathBox.Text = dialog.FileName;
            }
        }

        /// <summary>
        /// Selects the first ComboBoxItem whose Tag string equals value, ignoring case; items of
        /// other types are skipped. With no match, the first item is selected. An empty box is left
        /// unchanged.
        /// </summary>
        private static void SelectComboBoxByTag(ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Tag?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }


        /// <summary>
        /// Same search as SelectComboBoxByTag, but it compares each item's Content text, for boxes
        /// whose items carry no tag.
        /// </summary>
        private static void SelectComboBoxValue(ComboBox comboBox, string value)
        {
            foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
            {
                if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedItem = item;
                    return;
                }
            }

            if (comboBox.Items.Count > 0)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Builds the shortcut editor at run time. Each Section gets one bold heading, in the order
        /// sections first appear in ShortcutRegistry.All. Under it, each shortcut gets a row with
        /// its localized name, an editable gesture box and its default gesture in gray. The map and
        /// panel are cleared first so a reload does not duplicate rows, and EnsureDefaults runs
        /// before any GetGesture lookup.
        /// </summary>
        private void PopulateShortcutEditor()
        {
            _shortcutBoxes.Clear();
            ShortcutPanel.Children.Clear();
            Services.ShortcutRegistry.EnsureDefaults(Settings);

            foreach (var group in Services.ShortcutRegistry.All.GroupBy(x => x.Section))
            {
                var title = new TextBlock
                {
                    Text = Services.LocalizationService.T(group.Key),
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 12, 0, 6)
                };
                ShortcutPanel.Children.Add(title);

                foreach (var shortcut in group)
                {
                    var row = new Grid { Margin = new Thickness(0, 3, 0, 3) };
                    // Fixed widths of 280 and 150 keep the name and gesture columns aligned across
                    // rows, since each row is its own Grid; the star column takes the remaining
                    // width.
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
                    row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                    var name = new TextBlock
                    {
                        Text = Services.LocalizationService.T(shortcut.Name),
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(0, 0, 12, 0)
                    };
                    // The box starts with the current gesture for this id and carries the id in
                    // its Tag; the map entry added below is what SaveShortcutsFromEditor actually
                    // uses.
                    var box = new TextBox
                    {
                        Text = Services.ShortcutRegistry.GetGesture(Settings, shortcut.Id),
                        Width = 130,
                        Margin = new Thickness(0, 0, 10, 0),
                        Tag = shortcut.Id
                    };
                    var defaultText = new TextBlock
                    {
                        Text = Services.LocalizationService.T("Default") + ": " + shortcut.DefaultGesture,
                        VerticalAlignment = VerticalAlignment.Center,
                        Foreground = Brushes.Gray
                    };

                    Grid.SetColumn(name, 0);
                    Grid.SetColumn(box, 1);
                    Grid.SetColumn(defaultText, 2);
                    row.Children.Add(name);
                    row.Children.Add(box);
                    row.Children.Add(defaultText);
                    ShortcutPanel.Children.Add(row);
                    _shortcutBoxes[shortcut.Id] = box;
                }
            }
        }

        /// <summary>
        /// Writes the normalized text of every editor box into Settings.Shortcuts under its id,
        /// overwriting existing entries. EnsureDefaults is called first, as in
        /// PopulateShortcutEditor.
        /// </summary>
        private void SaveShortcutsFromEditor()
        {
            Services.ShortcutRegistry.EnsureDefaults(Settings);
            foreach (var pair in _shortcutBoxes)
            {
                Settings.Shortcuts[pair.Key] = Services.ShortcutManager.NormalizeGestureText(pair.Value.Text);
            }
        }

        /// <summary>
        /// Repaints the fill preview on every text change so the swatch follows typing.
        /// </summary>
        private void PlacementFillColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlacementColorPreview(PlacementFillColorBox.Text, PlacementFillPreview);
        }

        private void PlacementStrokeColorBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdatePlacementColorPreview(PlacementStrokeColorBox.Text, PlacementStrokePreview);
        }

        /// <summary>
        /// Parses the text with BrushConverter, which accepts forms such as a named color or a hex
        /// value like #FF0000. Any failure, including null text, leaves the preview transparent
        /// instead of throwing.
        /// </summary>
        private void UpdatePlacementColorPreview(string colorText, Border preview)
        {
            try
            {
                preview.Background = (Brush)new BrushConverter().ConvertFromString(colorText.Trim());
            }
            catch
            {
                preview.Background = Brushes.Transparent;
            }
        }

        /// <summary>
        /// Fills each PLT pen box with 33 items, SP0 through SP32. Each item's Tag is the int pen
        /// number that SelectPltPen compares and ReadPltPen returns. Clearing first keeps repeated
        /// loads from stacking items.
        /// </summary>
        private void PopulatePltPenBoxes()
        {
            foreach (var box in new[] { PltContourPenBox, PltInternalLinesPenBox, PltDrill1PenBox, PltDrill2PenBox, PltLabelsPenBox, PltNotchesPenBox })
            {
                box.Items.Clear();
                for (int pen = 0; pen <= 32; pen++)
                {
                    box.Items.Add(new ComboBoxItem { Tag = pen, Content = "SP" + pen });
                }
            }
        }

        /// <summary>
        /// Same SP0 to SP32 list as the PLT boxes, for the six HPGL import pen selectors.
        /// </summary>
        private void PopulateHpglImportPenBoxes()
        {
            foreach (var box in HpglImportPenBoxes)
            {
                box.Items.Clear();
                for (int pen = 0; pen <= 32; pen++)
                {
                    box.Items.Add(new ComboBoxItem { Tag = pen, Content = "SP" + pen });
                }
            }
        }

        /// <summary>
        /// Normalizes the pen through AppSettings and selects the item whose int Tag equals the
        /// result. When no item matches, the first item, SP0, is selected. The foreach casts every
        /// item to ComboBoxItem, so the box must hold only such items, as the populate methods
        /// ensure.
        /// </summary>
        private static void SelectPltPen(ComboBox box, int pen)
        {
            int normalized = Services.AppSettings.NormalizePltPen(pen);
            foreach (ComboBoxItem item in box.Items)
            {
                if (item.Tag is int current && current == normalized)
                {
                    box.SelectedItem = item;
                    return;
                }
            }

            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected item's int Tag, or 0 when nothing is selected or the Tag is not an
        /// int.
        /// </summary>
        private static int ReadPltPen(ComboBox box)
        {
            return box.SelectedItem is ComboBoxItem { Tag: int pen } ? pen : 0;
        }

        /// <summary>
        /// Gives each of the six order boxes the same six entries, each pairing a fixed tag with a
        /// localized label. The tag is what gets stored, so translations can change without
        /// altering saved orders.
        /// </summary>
        private void PopulatePltOrderBoxes()
        {
            var labels = new[]
            {
                ("Contours", "Contorni"),
                ("InternalLines", "Linee interne"),
                ("Drill1", "Fori primo trapano"),
                ("Drill2", "Fori secondo trapano / punzonatore"),
                ("Notches", "Tacche"),
                ("Labels", "Scritte / label")
            };
            foreach (var box in PltOrderBoxes)
            {
                box.Items.Clear();
                foreach (var label in labels)
                {
                    box.Items.Add(new ComboBoxItem { Tag = label.Item1, Content = Services.LocalizationService.T(label.Item2) });
                }
            }
        }

        /// <summary>
        /// Normalizes the stored order, splits it on commas and selects the i-th tag in the i-th
        /// box. A value such as Contours,InternalLines,Drill1,Drill2,Notches,Labels therefore
        /// selects one category per position. The normalized string must have at least six entries,
        /// and a tag with no match selects the first item.
        /// </summary>
        private void LoadPltCustomOrder(string value)
        {
            var tags = Services.AppSettings.NormalizePltCustomDrawingOrder(value).Split(',');
            for (int i = 0; i < PltOrderBoxes.Length; i++)
            {
                SelectComboBoxByTag(PltOrderBoxes[i], tags[i]);
            }
        }

        /// <summary>
        /// Checks all PLT numbers before assigning any. Units per mm and export scale must be
        /// strictly positive, while the drill diameters and the notch length and width may be 0 but
        /// not negative. The selected tags of the six order boxes are joined with commas, with a
        /// missing selection giving an empty entry, and the result is normalized before it is
        /// stored.
        /// </summary>
        private bool TryReadPltSettings()
        {
            if (!TryReadDouble(PltUnitsPerMmBox.Text, out double unitsPerMm) || unitsPerMm <= 0 ||
                !TryReadDouble(PltExportScaleBox.Text, out double exportScale) || exportScale <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Scala export PLT non valida."));
                return false;
            }

            if (!TryReadDouble(PltDrill1DiameterBox.Text, out double drill1Diameter) || drill1Diameter < 0 ||
                !TryReadDouble(PltDrill2DiameterBox.Text, out double drill2Diameter) || drill2Diameter < 0 ||
                !TryReadDouble(PltNotchLengthBox.Text, out double notchLength) || notchLength < 0 ||
                !TryReadDouble(PltNotchWidthBox.Text, out double notchWidth) || notchWidth < 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Parametri export PLT non validi."));
                return false;
            }

            Settings.PltUnitsPerMm = unitsPerMm;
            Settings.PltExportScale = exportScale;
            Settings.PltIncludeComments = PltIncludeCommentsBox.IsChecked == true;
            Settings.PltDestinationFolder = PltDestinationFolderBox.Text.Trim();
            Settings.PltContourPen = ReadPltPen(PltContourPenBox);
            Settings.PltInternalLinesPen = ReadPltPen(PltInternalLinesPenBox);
            Settings.PltDrill1Pen = ReadPltPen(PltDrill1PenBox);
            Settings.PltDrill2Pen = ReadPltPen(PltDrill2PenBox);
            Settings.PltLabelsPen = ReadPltPen(PltLabelsPenBox);
            Settings.PltNotchesPen = ReadPltPen(PltNotchesPenBox);
            Settings.PltDrill1Symbol = Services.AppSettings.NormalizePltHoleSymbol((PltDrill1SymbolBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.PltDrill1DiameterMm = drill1Diameter;
            Settings.PltDrill2Symbol = Services.AppSettings.NormalizePltHoleSymbol((PltDrill2SymbolBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.PltDrill2DiameterMm = drill2Diameter;
            Settings.PltTextMode = Services.AppSettings.NormalizePltTextMode((PltTextModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.PltDrawingOrderMode = Services.AppSettings.NormalizePltDrawingOrderMode((PltDrawingOrderModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.PltNotchPlacement = Services.AppSettings.NormalizePltNotchPlacement((PltNotchPlacementBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            Settings.PltNotchLengthMm = notchLength;
            Settings.PltNotchWidthMm = notchWidth;
            Settings.PltCustomDrawingOrder = Services.AppSettings.NormalizePltCustomDrawingOrder(
                string.Join(",", PltOrderBoxes.Select(box => (box.SelectedItem as ComboBoxItem)?.Tag?.ToString())));
            return true;
        }

        /// <summary>
        /// Reads the scale mode first, then checks the numbers. The custom mm-per-unit scale must
        /// be positive even when another mode is selected. Close tolerance, join tolerance and
        /// curve step must be positive. The recognition limits may be 0 but not negative. Only
        /// after all checks pass is any HPGL setting assigned.
        /// </summary>
        private bool TryReadHpglImportSettings()
        {
            string scaleMode = Services.AppSettings.NormalizeHpglImportScaleMode((HpglImportScaleModeBox.SelectedItem as ComboBoxItem)?.Tag?.ToString());
            if (!TryReadDouble(HpglImportCustomScaleBox.Text, out double custom) || custom <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Scala personalizzata HPGL non valida."));
                return false;
            }

            if (!TryReadDouble(HpglCloseToleranceBox.Text, out double close) || close <= 0 ||
                !TryReadDouble(HpglJoinToleranceBox.Text, out double join) || join <= 0 ||
                !TryReadDouble(HpglCurveStepBox.Text, out double curve) || curve <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Tolleranze import HPGL non valide."));
                return false;
            }

            if (!TryReadDouble(HpglMinimumPieceAreaBox.Text, out double minimumArea) || minimumArea < 0 ||
                !TryReadInt(HpglMinimumContourPointsBox.Text, out int minimumContourPoints) || minimumContourPoints < 0 ||
                !TryReadDouble(HpglMinimumInternalSegmentLengthBox.Text, out double minimumInternalSegment) || minimumInternalSegment < 0 ||
                !TryReadDouble(HpglOpenContourCloseGapBox.Text, out double openContourCloseGap) || openContourCloseGap < 0 ||
                !TryReadDouble(HpglFrameEdgeRectangleToleranceBox.Text, out double frameEdgeTolerance) || frameEdgeTolerance < 0 ||
                !TryReadDouble(HpglMaximumHoleDiameterBox.Text, out double maximumHoleDiameter) || maximumHoleDiameter < 0 ||
                !TryReadDouble(HpglNotchMaximumLengthBox.Text, out double maximumNotchLength) || maximumNotchLength < 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Parametri riconoscimento HPGL non validi."));
                return false;
            }

            Settings.HpglImportExperimentalEnabled = HpglImportExperimentalEnabledBox.IsChecked == true;
            Settings.HpglImportScaleMode = scaleMode;
            Settings.HpglImportCustomScaleMmPerUnit = custom;
            Settings.HpglImportReverseYAxis = HpglImportReverseYAxisBox.IsChecked == true;
            Settings.HpglImportCloseToleranceMm = close;
            Settings.HpglImportJoinToleranceMm = join;
            Settings.HpglImportCurveStepMm = curve;
            Settings.HpglImportMinimumPieceAreaMm2 = minimumArea;
            Settings.HpglImportMinimumContourPoints = Math.Max(0, minimumContourPoints);
            Settings.HpglImportMinimumInternalSegmentLengthMm = Math.Max(0, minimumInternalSegment);
            Settings.HpglImportOpenContourCloseGapMm = Math.Max(0, openContourCloseGap);
            Settings.HpglImportFrameEdgeRectangleToleranceMm = Math.Max(0, frameEdgeTolerance);
            Settings.HpglImportMaximumHoleDiameterMm = maximumHoleDiameter;
            Settings.HpglImportNotchMaximumLengthMm = maximumNotchLength;
            Settings.HpglImportUsePenMapping = HpglUsePenMappingBox.IsChecked == true;
            Settings.HpglImportContourPen = ReadPltPen(HpglContourPenBox);
            Settings.HpglImportInternalLinesPen = ReadPltPen(HpglInternalLinesPenBox);
            Settings.HpglImportHolesPen = ReadPltPen(HpglHolesPenBox);
            Settings.HpglImportNotchesPen = ReadPltPen(HpglNotchesPenBox);
            Settings.HpglImportLabelsPen = ReadPltPen(HpglLabelsPenBox);
            Settings.HpglImportIgnorePen = ReadPltPen(HpglIgnorePenBox);
            Settings.HpglImportRecognizeClosedContours = HpglRecognizeClosedContoursBox.IsChecked == true;
            Settings.HpglImportRecognizeInternalLines = HpglRecognizeInternalLinesBox.IsChecked == true;
            Settings.HpglImportRecognizeHoles = HpglRecognizeHolesBox.IsChecked == true;
            Settings.HpglImportRecognizeNotches = HpglRecognizeNotchesBox.IsChecked == true;
            Settings.HpglImportRecognizeGrainline = HpglRecognizeGrainlineBox.IsChecked == true;
            Settings.HpglImportShowGrainline = HpglShowGrainlineBox.IsChecked == true;
            Settings.HpglImportLabelsAsInternalSegments = HpglLabelsAsInternalSegmentsBox.IsChecked == true;
            Settings.HpglImportKeepRawDebugPaths = HpglKeepRawDebugPathsBox.IsChecked == true;
            Settings.HpglImportRemoveOuterFrameAndOutside = HpglRemoveOuterFrameAndOutsideBox.IsChecked == true;
            Settings.HpglImportHealOpenContours = HpglHealOpenContoursBox.IsChecked == true;
            Settings.HpglImportRecoverFrameEdgeRectangles = HpglRecoverFrameEdgeRectanglesBox.IsChecked == true;
            return true;
        }

        /// <summary>
        /// DXF fallback scale, join tolerance and curve step must all be strictly positive; the
        /// checkboxes are copied only after these pass.
        /// </summary>
        private bool TryReadDxfImportSettings()
        {
            if (!TryReadDouble(DxfFallbackScaleBox.Text, out var fallback) || fallback <= 0 ||
                !TryReadDouble(DxfJoinToleranceBox.Text, out var join) || join <= 0 ||
                !TryReadDouble(DxfCurveStepBox.Text, out var curve) || curve <= 0)
            {
                MessageBox.Show(Services.LocalizationService.T("Parametri import DXF non validi."));
                return false;
            }

            Settings.DxfImportEnabled = DxfImportEnabledBox.IsChecked == true;
            Settings.DxfImportFallbackMmPerUnit = fallback;
            Settings.DxfImportJoinToleranceMm = join;
            Settings.DxfImportCurveStepMm = curve;
            Settings.DxfImportReverseYAxis = DxfReverseYAxisBox.IsChecked == true;
            Settings.DxfImportNestedClosedAsInternal = DxfNestedClosedAsInternalBox.IsChecked == true;
            Settings.DxfImportInternalPaths = DxfInternalPathsBox.IsChecked == true;
            Settings.DxfImportCirclesAsHoles = DxfCirclesAsHolesBox.IsChecked == true;
            Settings.DxfImportKeepOpenProfiles = DxfKeepOpenProfilesBox.IsChecked == true;
            return true;
        }

        /// <summary>
        /// Opens a folder picker that starts in the current PLT folder when that text names an
        /// existing directory; otherwise the dialog uses its own start location. A cancelled dialog
        /// leaves the text unchanged.
        /// </summary>
        private void BrowsePltFolder_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog
            {
                Title = Services.LocalizationService.T("Seleziona cartella destinazione PLT"),
                Multiselect = false
            };

            var current = PltDestinationFolderBox.Text.Trim();
            if (!string.IsNullOrWhiteSpace(current) && Directory.Exists(current))
            {
                dialog.InitialDirectory = current;
            }

            if (dialog.ShowDialog(this) == true)
            {
                PltDestinationFolderBox.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Suggests a file name stamped with today's date in yyyyMMdd form and passes the chosen
        /// path to BackupService.CreateBackup. The filter text goes through localization, so a
        /// translation must keep its description|pattern form. Any exception, from the dialog or
        /// from the backup, is shown in an error box rather than passed on.
        /// </summary>
        private void BackupOptions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = Services.LocalizationService.T("Backup MelteLor (*.zip)|*.zip"),
                    FileName = $"MelteLorBackup_{DateTime.Now:yyyyMMdd}.zip"
                };

                if (dialog.ShowDialog(this) == true)
                {
                    Services.BackupService.CreateBackup(dialog.FileName);
                    MessageBox.Show(this, Services.LocalizationService.T("Backup creato correttamente."), "PriveVia", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Services.LocalizationService.T("Errore backup"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Asks for a zip file, then for a Yes/No confirmation, and only Yes runs
        /// BackupService.RestoreBackup. This window's Settings object and controls are not reloaded
        /// here; the message asks for a restart instead. Exceptions end in an error box.
        /// </summary>
        private void RestoreOptions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var dialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = Services.LocalizationService.T("Backup MelteLor (*.zip)|*.zip")
                };

                if (dialog.ShowDialog(this) != true)
                {
                    return;
                }

                var result = MessageBox.Show(
                    this,
                    Services.LocalizationService.T("Ripristinare il backup selezionato? Le impostazioni correnti verranno sostituite. Dopo il ripristino riavviare il programma."),
                    "PriveVia",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                if (result != MessageBoxResult.Yes)
                {
                    return;
                }

                Services.BackupService.RestoreBackup(dialog.FileName);
                MessageBox.Show(this, Services.LocalizationService.T("Ripristino completato. Riavviare il programma."), "PriveVia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Services.LocalizationService.T("Errore ripristino"), MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Closes with DialogResult false and saves nothing, though Settings may already hold
        /// values written by the reset handlers.
        /// </summary>
        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Tries invariant culture first and then the current culture, with integer style only, so
        /// a plain number such as 12 reads the same everywhere.
        /// </summary>
        private static bool TryReadInt(string text, out int value)
            => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ||
               int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);

        /// <summary>
        /// First tries invariant culture with the Float style, which accepts a dot decimal and an
        /// exponent but no thousands separator. Then it tries the current culture with any style.
        /// So 2.5 is read as 2.5 at once, while 2,5 fails the first attempt and, under a culture
        /// whose decimal separator is a comma, is read as 2.5.
        /// </summary>
        private static bool TryReadDouble(string text, out double value)
            => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
               double.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value);

        /// <summary>
        /// Integer reader for the nesting fields: invariant culture only, with inclusive bounds. On
        /// failure it shows a message made of a localized prefix and the localized label, then
        /// returns false. It is internal and static, so it uses no state of this window.
        /// </summary>
        internal static bool TryReadInt(TextBox box, string label, int min, int max, out int value)
        {
            if (!int.TryParse(box.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) || value < min || value > max)
            {
                MessageBox.Show(Services.LocalizationService.T("Valore nesting non valido: ") + Services.LocalizationService.T(label));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Double version of the nesting reader. It uses the string parser that tries both
        /// cultures, so a comma decimal is also accepted, and applies the same inclusive bounds and
        /// message.
        /// </summary>
        internal static bool TryReadDouble(TextBox box, string label, double min, double max, out double value)
        {
            if (!TryReadDouble(box.Text, out value) || value < min || value > max)
            {
                MessageBox.Show(Services.LocalizationService.T("Valore nesting non valido: ") + Services.LocalizationService.T(label));
                return false;
            }
            return true;
        }
    }
}
