/*
 * Mutable bag of diagnostic totals plus two lists of detail records; nothing here computes or
 * checks the values, so whoever fills it must keep them consistent.
 */
using System.Collections.Generic;

namespace PriveVia.Services;

internal sealed class DeepNestNfpDiagnostic684
{
    public int ValidPieceCount { get; set; }
    public int ValidVariantCount { get; set; }
    public int IfpValidCount { get; set; }
    public int IfpInvalidCount { get; set; }
    public long TotalPairVariantCount { get; set; }
    public int PairVariantSamples { get; set; }
    public int BBoxNfpCount { get; set; }
    public int OffsetCloudPairs { get; set; }
    public long OffsetCloudRawCount { get; set; }
    public int OffsetCloudDistinctCount { get; set; }
    public double AverageForbiddenAreaMm2 { get; set; }
    /// <summary>
    /// Getter-only and created empty with the object, so callers add records in place and cannot
    /// swap the list itself.
    /// </summary>
    public List<DeepNestIfpRecord684> Ifps { get; } = new();
    public List<DeepNestPairRecord684> PairRecords { get; } = new();
}
