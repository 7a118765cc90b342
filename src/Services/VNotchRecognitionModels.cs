/*
 * Plain data holders for notch recognition: thresholds with init-only defaults, counters filled by
 * a recognition pass, and counters filled by a flatten pass.
 */
namespace PriveVia.Services
{
    /// <summary>
    /// Criteri del riconoscimento V. I valori iniziali sono quelli storici, gli stessi
    /// delle impostazioni predefinite di AppSettings.
    /// </summary>
    internal sealed class VNotchRecognitionCriteria
    {
        /// <summary>
        /// A fresh instance on each access, carrying the initial values below.
        /// </summary>
        public static VNotchRecognitionCriteria LegacyDefaults => new();

        public double MaximumDepthMm { get; init; } = 8.0;
        public double MaximumWidthMm { get; init; } = 8.0;
        public double MinimumDimensionMm { get; init; } = 0.2;
        public int MaximumSegmentsPerSide { get; init; } = 4;
        public double MaximumSideRatio { get; init; } = 2.35;
        public double MinimumDepthWidthRatio { get; init; } = 0.07;
        public double MaximumDepthWidthRatio { get; init; } = 6.0;
        public double WidthToleranceMultiplier { get; init; } = 1.0;
        public double DepthToleranceMultiplier { get; init; } = 1.25;
    }

    internal sealed class VNotchRecognitionResult
    {
        public int PieceCount { get; set; }
        public int ScannedVertexCount { get; set; }
        public int SizeCompatibleCount { get; set; }
        public int CandidateCount { get; set; }
        public int DuplicateCount { get; set; }
        public int InternalCount { get; set; }
        public int ExternalCount { get; set; }
        /// <summary>
        /// Derived on every read, e.g. 3 internal and 2 external give 5; duplicates are not
        /// counted.
        /// </summary>
        public int AddedCount => InternalCount + ExternalCount;
    }

    internal sealed class VNotchFlattenResult
    {
        public int FlattenedCount { get; set; }
        public int ConvertedToSlitCount { get; set; }
        public int FailedCount { get; set; }
    }
}
