/*
 * Holds the settings for an experimental HPGL import: the scale, tolerances and size limits in
 * millimetres, recognition switches, and a mapping from pen numbers to path roles. FromSettings
 * builds an instance from AppSettings. It sets every property, so the initializer defaults here
 * apply only to instances created directly. ResolveScaleMmPerUnit works out the scale in
 * millimetres per unit from the chosen scale mode. GetRoleFromPen sorts a pen number into a path
 * role when pen mapping is enabled.
 */
namespace PriveVia.Services
{
    public sealed class HpglExperimentalImportOptions
    {
        public bool Enabled { get; set; }
        public string ScaleMode { get; set; } = "Auto";
        public double CustomScaleMmPerUnit { get; set; } = 0.0254;
        public bool ReverseYAxis { get; set; }
        public double CloseToleranceMm { get; set; } = 0.25;
        public double JoinToleranceMm { get; set; } = 0.20;
        public double CurveStepMm { get; set; } = 1.0;
        /// <summary>
        /// This has no initializer, so it starts at 0. IgnorePen below also starts at 0.
        /// </summary>
        public int MinimumContourPoints { get; set; }
        public double MinimumPieceAreaMm2 { get; set; } = 1000.0;
        public double MinimumInternalSegmentLengthMm { get; set; }
        public double MaximumHoleDiameterMm { get; set; } = 50.0;
        public double NotchMaximumLengthMm { get; set; } = 10.0;
        public bool UsePenMapping { get; set; }
        public int ContourPen { get; set; } = 1;
        public int InternalLinesPen { get; set; } = 2;
        public int HolesPen { get; set; } = 3;
        public int NotchesPen { get; set; } = 4;
        public int LabelsPen { get; set; } = 5;
        public int IgnorePen { get; set; }
        public bool RecognizeClosedContours { get; set; } = true;
        public bool RecognizeInternalLines { get; set; } = true;
        public bool RecognizeHoles { get; set; } = true;
        public bool RecognizeNotches { get; set; } = true;
        public bool RecognizeGrainline { get; set; } = true;
        public bool ShowGrainline { get; set; } = true;
        public bool LabelsAsInternalSegments { get; set; }
        public bool KeepRawDebugPaths { get; set; }
        /// <summary>
        /// This is the only cleanup switch here that defaults to off. Healing open contours and
        /// recovering frame-edge rectangles both default to on.
        /// </summary>
        public bool RemoveOuterFrameAndOutside { get; set; }
        public bool HealOpenContours { get; set; } = true;
        public double OpenContourCloseGapMm { get; set; } = 30.0;
        public bool RecoverFrameEdgeRectangles { get; set; } = true;
        public double FrameEdgeRectangleToleranceMm { get; set; } = 40.0;

        /// <summary>
        /// Throws ArgumentNullException for a null settings object. Numeric values get lower bounds
        /// only, never upper ones. The custom scale is floored at 0.000001 and the three tolerances
        /// at 0.001, so they stay positive: a saved 0 close tolerance becomes 0.001. Limits and
        /// counts are floored at 0, so a saved -5 notch length becomes 0. Pen numbers and the scale
        /// mode go through AppSettings normalizers.
        /// </summary>
        public static HpglExperimentalImportOptions FromSettings(AppSettings settings)
        {
            if (settings == null)
            {
                throw new System.ArgumentNullException(nameof(settings));
            }

            return new HpglExperimentalImportOptions
            {
                Enabled = settings.HpglImportExperimentalEnabled,
                ScaleMode = AppSettings.NormalizeHpglImportScaleMode(settings.HpglImportScaleMode),
                CustomScaleMmPerUnit = System.Math.Max(0.000001, settings.HpglImportCustomScaleMmPerUnit),
                ReverseYAxis = settings.HpglImportReverseYAxis,
                CloseToleranceMm = System.Math.Max(0.001, settings.HpglImportCloseToleranceMm),
                JoinToleranceMm = System.Math.Max(0.001, settings.HpglImportJoinToleranceMm),
                CurveStepMm = System.Math.Max(0.001, settings.HpglImportCurveStepMm),
                MinimumPieceAreaMm2 = System.Math.Max(0.0, settings.HpglImportMinimumPieceAreaMm2),
                MinimumContourPoints = System.Math.Max(0, settings.HpglImportMinimumContourPoints),
                MinimumInternalSegmentLengthMm = System.Math.Max(0.0, settings.HpglImportMinimumInternalSegmentLengthMm),
                MaximumHoleDiameterMm = System.Math.Max(0.0, settings.HpglImportMaximumHoleDiameterMm),
                NotchMaximumLengthMm = System.Math.Max(0.0, settings.HpglImportNotchMaximumLengthMm),
                UsePenMapping = settings.HpglImportUsePenMapping,
                ContourPen = AppSettings.NormalizePltPen(settings.HpglImportContourPen),
                InternalLinesPen = AppSettings.NormalizePltPen(settings.HpglImportInternalLinesPen),
                HolesPen = AppSettings.NormalizePltPen(settings.HpglImportHolesPen),
                NotchesPen = AppSettings.NormalizePltPen(settings.HpglImportNotchesPen),
                LabelsPen = AppSettings.NormalizePltPen(settings.HpglImportLabelsPen),
                IgnorePen = AppSettings.NormalizePltPen(settings.HpglImportIgnorePen),
                RecognizeClosedContours = settings.HpglImportRecognizeClosedContours,
                RecognizeInternalLines = settings.HpglImportRecognizeInternalLines,
                RecognizeHoles = settings.HpglImportRecognizeHoles,
                RecognizeNotches = settings.HpglImportRecognizeNotches,
                RecognizeGrainline = settings.HpglImportRecognizeGrainline,
                ShowGrainline = settings.HpglImportShowGrainline,
                LabelsAsInternalSegments = settings.HpglImportLabelsAsInternalSegments,
                KeepRawDebugPaths = settings.HpglImportKeepRawDebugPaths,
                RemoveOuterFrameAndOutside = settings.HpglImportRemoveOuterFrameAndOutside,
                HealOpenContours = settings.HpglImportHealOpenContours,
                OpenContourCloseGapMm = System.Math.Max(0.0, settings.HpglImportOpenContourCloseGapMm),
                RecoverFrameEdgeRectangles = settings.HpglImportRecoverFrameEdgeRectangles,
                FrameEdgeRectangleToleranceMm = System.Math.Max(0.0, settings.HpglImportFrameEdgeRectangleToleranceMm)
            };
        }

        /// <summary>
        /// Settings may be null. In that case 0.1 is passed as the default scale. The scale mode,
        /// custom scale and that default are combined by
        /// AppSettings.ResolveHpglImportScaleMmPerUnit.
        /// </summary>
        public double ResolveScaleMmPerUnit(AppSettings? settings)
        {
            var defaultScale = settings?.DefaultImportScale ?? 0.1;
            return AppSettings.ResolveHpglImportScaleMmPerUnit(ScaleMode, CustomScaleMmPerUnit, defaultScale);
        }

        /// <summary>
        /// The incoming pen is normalized, but the stored pen fields are compared as they are.
        /// FromSettings normalizes them, but values set directly on the properties are not.
        /// </summary>
        public HpglExperimentalPathRole GetRoleFromPen(int pen)
        {
            var normalizedPen = AppSettings.NormalizePltPen(pen);
            // With mapping disabled, every pen returns Unknown, even one that equals a configured
            // pen.
            if (!UsePenMapping)
            {
                return HpglExperimentalPathRole.Unknown;
            }

            // The checks run in a fixed order and the first match wins. Ignore is tested before
            // every other role. If IgnorePen and ContourPen are both 1, pen 1 returns Ignore. If
            // ContourPen and HolesPen are both 3, pen 3 returns Contour.
            if (normalizedPen == IgnorePen)
            {
                return HpglExperimentalPathRole.Ignore;
            }

            if (normalizedPen == ContourPen)
            {
                return HpglExperimentalPathRole.Contour;
            }

            if (normalizedPen == InternalLinesPen)
            {
                return HpglExperimentalPathRole.InternalLine;
            }

            if (normalizedPen == HolesPen)
            {
                return HpglExperimentalPathRole.Hole;
            }

            if (normalizedPen == NotchesPen)
            {
                return HpglExperimentalPathRole.Notch;
            }

            if (normalizedPen == LabelsPen)
            {
                return HpglExperimentalPathRole.Label;
            }

            // A pen that matches none of the six configured pens returns Unknown, the same result
            // as when mapping is switched off.
            return HpglExperimentalPathRole.Unknown;
        }
    }
}
