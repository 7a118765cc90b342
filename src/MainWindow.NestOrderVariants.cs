/*
 * Builds a reordered copy of the pieces to nest, using `_nestingAttemptMode` to pick one of many
 * ordering strategies so that repeated nesting attempts start from different sequences. Most modes
 * sort by a weighted score made from piece measures such as area, side lengths, aspect ratio,
 * complexity and anchor or fill priority. Mode 17, mode 18 and modes 32–47 instead build a
 * sequence by hand in local helpers. All randomness comes from `seedBase`. When random exploration
 * is off, the same seed, mode and serial always give the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using PriveVia.Models;

namespace PriveVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Takes a snapshot of `source` once, so every strategy and every `AnchorPriority` call (which
    /// receives the whole list) see the same pieces. The result is a new list, and `source` is
    /// never reordered.
    /// </summary>
    private List<IsoPiece> BuildAlternativeNestOrder(IEnumerable<IsoPiece> source)
    {
        var base_ = source.ToList();
        // Spreads mode and serial over distinct seeds. Example: seed 1000, mode 17, serial 2 gives
        // 1000 + 1649 + 15838 = 18487. Int overflow wraps silently, which keeps the result
        // deterministic.
        var seedBase = (_autoNestExploreRandomVariants ? Environment.TickCount : _deterministicNestSeed)
            + _nestingAttemptMode * 97
            + _nestingAttemptSerial * 7919;

        // LINQ ordering is stable, so pieces with equal keys on every level keep their input
        // order. Mode 0 ends with a case-insensitive name comparison, so ties there do not depend
        // on input order. The large side-length multipliers let side terms outweigh area for small
        // pieces, while area dominates for large ones.
        var ordered = (_nestingAttemptMode) switch
        {
            0 => base_.OrderByDescending(p => PieceArea(p) * 1.00 + LongSide(p) * 2200.0 + ShortSide(p) * 1300.0 - AspectRatioScore(p) * 900.0)
                      .ThenByDescending(ShapeEfficiency)
                      .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase),
            1 => base_.OrderByDescending(LongSide)
                      .ThenByDescending(PieceArea)
                      .ThenByDescending(ShortSide),
            2 => base_.OrderByDescending(p => p.Bounds.Height)
                      .ThenByDescending(p => p.Bounds.Width)
                      .ThenByDescending(PieceArea),
            3 => base_.OrderByDescending(p => p.Bounds.Width)
                      .ThenByDescending(p => p.Bounds.Height)
                      .ThenByDescending(PieceArea),
            4 => base_.OrderByDescending(p => PieceArea(p) * 0.7 + EstimatePieceComplexity(p) * 1500.0)
                      .ThenByDescending(LongSide),
            5 => base_.OrderByDescending(AspectRatioScore)
                      .ThenByDescending(PieceArea)
                      .ThenByDescending(LongSide),
            6 => base_.OrderByDescending(p => PieceArea(p) * 1.00 + (StablePieceHash(p.Name) % 97))
                      .ThenByDescending(LongSide),
            7 => base_.OrderByDescending(p => AnchorPriority(p, base_))
                      .ThenByDescending(LongSide)
                      .ThenByDescending(PieceArea),
            8 => base_.OrderByDescending(FillPriority)
                      .ThenByDescending(PieceArea)
                      .ThenByDescending(LongSide),
            9 => base_.OrderByDescending(p => PieceArea(p) * 1.00 + p.Bounds.Height * 1200.0)
                      .ThenByDescending(p => p.Bounds.Width),
            10 => base_.OrderByDescending(p => PieceArea(p) * 1.00 + p.Bounds.Width * 1200.0)
                       .ThenByDescending(p => p.Bounds.Height),
            11 => base_.OrderByDescending(p => ShapeEfficiency(p) * 1_000_000.0 + PieceArea(p))
                       .ThenByDescending(LongSide),
            12 => base_.OrderByDescending(p => PieceArea(p) + EstimatePieceComplexity(p) * 2500.0 + AspectRatioScore(p) * 8000.0)
                       .ThenByDescending(LongSide),
            13 => base_.OrderByDescending(p => PieceArea(p) * 0.90 + p.Bounds.Height * 1800.0 + ShortSide(p) * 900.0)
                       .ThenByDescending(p => p.Bounds.Width),
            14 => base_.OrderByDescending(p => PieceArea(p) * 0.90 + p.Bounds.Width * 1800.0 + ShortSide(p) * 900.0)
                       .ThenByDescending(p => p.Bounds.Height),
            15 => base_.OrderByDescending(p => PieceArea(p) * 0.92 + LongSide(p) * 650.0 + (StablePieceHash(p.Name) % 389) * 180.0)
                       .ThenByDescending(EstimatePieceComplexity),
            16 => base_.OrderByDescending(p => AnchorPriority(p, base_) + FillPriority(p) * 0.35 + 1.0 / Math.Max(1.0, AspectRatioScore(p)) * 50000.0)
                       .ThenByDescending(PieceArea),
            17 => StealOrder(base_, seedBase),
            18 => OppositeOrder(base_),
            19 => base_.OrderByDescending(p => AnchorPriority(p, base_) + PieceArea(p) * 0.65 - ShortSide(p) * 900.0)
                       .ThenByDescending(AspectRatioScore),
            20 => base_.OrderByDescending(p => AnchorPriority(p, base_) + p.Bounds.Width * 2200.0 - p.Bounds.Height * 900.0 + PieceArea(p) * 0.45)
                       .ThenByDescending(PieceArea),
            21 => base_.OrderByDescending(p => AnchorPriority(p, base_) + PieceArea(p) * 0.55 + Math.Abs(p.Bounds.Width - p.Bounds.Height) * 1300.0 - ShapeEfficiency(p) * 0.25)
                       .ThenByDescending(ShortSide),
            22 => base_.OrderByDescending(p => AnchorPriority(p, base_) + ShapeEfficiency(p) * 0.85 + PieceArea(p) * 0.35 - AspectRatioScore(p) * 2200.0)
                       .ThenByDescending(PieceArea),
            23 => base_.OrderByDescending(p => AnchorPriority(p, base_) + PieceArea(p) * 0.50 + Math.Min(p.Bounds.Width, p.Bounds.Height) * 1600.0 - Math.Abs(p.Bounds.Width - p.Bounds.Height) * 450.0)
                       .ThenByDescending(ShapeEfficiency),
            24 => base_.OrderByDescending(p => AnchorPriority(p, base_) + p.Bounds.Width * 2600.0 + PieceArea(p) * 0.40 - p.Bounds.Height * 350.0)
                       .ThenByDescending(ShapeEfficiency),
            25 => base_.OrderByDescending(p => AnchorPriority(p, base_) + EstimatePieceComplexity(p) * 3200.0 + ShapeEfficiency(p) * 0.60 + PieceArea(p) * 0.35 - AspectRatioScore(p) * 4500.0)
                       .ThenByDescending(PieceArea),
            26 => base_.OrderByDescending(p => AnchorPriority(p, base_) + (1.0 / Math.Max(1.0, PieceArea(p) / 10_000.0)) * 180000.0 + ShapeEfficiency(p) * 0.55 - AspectRatioScore(p) * 1200.0)
                       .ThenByDescending(PieceArea),
            27 => base_.OrderByDescending(p => AnchorPriority(p, base_) + p.Bounds.Width * 2100.0 + PieceArea(p) * 0.45 - p.Bounds.Height * 1400.0)
                       .ThenByDescending(ShapeEfficiency),
            28 => base_.OrderByDescending(p => AnchorPriority(p, base_) + ShortSide(p) * 2400.0 + PieceArea(p) * 0.42 - AspectRatioScore(p) * 1800.0)
                       .ThenByDescending(ShapeEfficiency),
            29 => base_.OrderByDescending(p => AnchorPriority(p, base_) + ShapeEfficiency(p) * 1.10 + PieceArea(p) * 0.38 - EstimatePieceComplexity(p) * 450.0)
                       .ThenByDescending(ShortSide),
            30 => base_.OrderByDescending(p => AnchorPriority(p, base_) + p.Bounds.Width * 1900.0 + ShapeEfficiency(p) * 0.75 + PieceArea(p) * 0.34 - Math.Max(0.0, AspectRatioScore(p) - 2.2) * 6500.0)
                       .ThenByDescending(ShortSide),
            31 => base_.OrderByDescending(p => AnchorPriority(p, base_) + PieceArea(p) * 0.52 + ShortSide(p) * 1500.0 + ShapeEfficiency(p) * 0.65 - Math.Max(0.0, AspectRatioScore(p) - 2.8) * 3200.0)
                       .ThenByDescending(LongSide),
            // ── Variants 32-47: Loose nests ───────────────────────────────
            // Use a deliberate seeded shuffle so loose nests try orderings
            // that differ from the structured ones above.
            >= 32 and <= 47 => BuildLooseVariant(base_, _nestingAttemptMode - 32, seedBase),
            _ => base_.OrderByDescending(p => PieceArea(p) * 0.85 + LongSide(p) * 800.0 + (StablePieceHash(p.Name) % 211) * 250.0)
                      .ThenByDescending(ShortSide)
        };

        // The sort keys, including the `AnchorPriority` calls that scan `base_`, are only
        // evaluated here, when the chosen sequence is materialized.
        return ordered.ToList();

        // Keeps the three largest pieces first and the smallest last, and shuffles only the middle
        // band. Example with 10 pieces: 3 anchors, max(4, 5) = 5 middle, 2 tail. With 5 pieces: 3
        // anchors, the middle takes the remaining 2, and the tail is empty.
        IOrderedEnumerable<IsoPiece> StealOrder(List<IsoPiece> pieces, int seed)
        {
            var anchors = pieces.OrderByDescending(PieceArea).Take(3).ToList();
            var middle = pieces.Except(anchors).OrderByDescending(PieceArea).Take(Math.Max(4, pieces.Count / 2)).ToList();
            var tail = pieces.Except(anchors).Except(middle).OrderByDescending(PieceArea).ToList();
            // The seed is scaled by 17 so that this shuffle differs from the loose-variant
            // generator for nearby seeds.
            var rnd = new Random(seed * 17);
            middle = middle.OrderBy(_ => rnd.Next()).ToList();
            // A constant sort key under a stable sort leaves the built sequence unchanged. It only
            // gives the switch arm the `IOrderedEnumerable` type that the other arms return.
            return anchors.Concat(middle).Concat(tail).ToList().OrderByDescending(p => 1);
        }

        // Alternates the largest and smallest remaining pieces. Example with areas 9, 7, 5, 3, 1:
        // the result is 9, 1, 7, 3, 5.
        IOrderedEnumerable<IsoPiece> OppositeOrder(List<IsoPiece> pieces)
        {
            var remaining = pieces.OrderByDescending(PieceArea).ToList();
            var result = new List<IsoPiece>();
            while (remaining.Count > 0)
            {
                result.Add(remaining[0]);
                remaining.RemoveAt(0);
                // With an odd count, the last pass takes only the single middle piece.
                if (remaining.Count > 0)
                {
                    result.Add(remaining[remaining.Count - 1]);
                    remaining.RemoveAt(remaining.Count - 1);
                }
            }
            return result.OrderByDescending(p => 1);
        }

        // Here `variant` is `mode - 32`, so it ranges from 0 to 15. The serial is mixed in again,
        // so the same variant on a later attempt shuffles differently.
        IOrderedEnumerable<IsoPiece> BuildLooseVariant(List<IsoPiece> pieces, int variant, int seed)
        {
            var rnd = new Random(seed + variant * 1009 + _nestingAttemptSerial * 31337);
            var ranked = pieces.OrderByDescending(p => PieceArea(p) + LongSide(p) * 1400.0 + ShortSide(p) * 900.0 + EstimatePieceComplexity(p) * 700.0).ToList();
            // Splits the ranked list into bands. Example with 12 pieces: head 6, mid min(6, 4) =
            // 4, tail 2. With 4 pieces: head takes all 4, and mid and tail are empty.
            int headCount = Math.Min(ranked.Count, Math.Max(5, ranked.Count / 2));
            int midCount = Math.Min(ranked.Count - headCount, Math.Max(3, ranked.Count / 3));
            var head = ranked.Take(headCount).ToList();
            var mid = ranked.Skip(headCount).Take(midCount).ToList();
            var tail = ranked.Skip(headCount + midCount).ToList();

            // Each head piece gets a randomly weighted score: area is scaled by 0.55–1.10, long
            // side by 650–1550, plus noise of up to 0.75 times the area. `OrderBy` computes each
            // key once, so random draws are consumed in head order.
            head = head.OrderByDescending(p => PieceArea(p) * (0.55 + rnd.NextDouble() * 0.55) + LongSide(p) * (650.0 + rnd.NextDouble() * 900.0) + rnd.NextDouble() * Math.Max(1.0, PieceArea(p)) * 0.75).ToList();
            mid = mid.OrderBy(_ => rnd.Next()).ToList();
            tail = tail.OrderBy(_ => rnd.Next()).ToList();

            var result = new List<IsoPiece>();
            // `variant % 4` chooses how the bands are combined, so each of the four layouts is
            // used by four loose variants.
            switch (variant % 4)
            {
                case 0:
                    result.AddRange(head);
                    result.AddRange(mid);
                    result.AddRange(tail);
                    break;
                // Interleaves head and mid one by one until both are empty, then appends the tail
                // in its shuffled order.
                case 1:
                    while (head.Count > 0 || mid.Count > 0)
                    {
                        if (head.Count > 0) { result.Add(head[0]); head.RemoveAt(0); }
                        if (mid.Count > 0) { result.Add(mid[0]); mid.RemoveAt(0); }
                    }
                    result.AddRange(tail);
                    break;
                // Keeps up to four head pieces in front, then rotates mid, tail, head, so smaller
                // pieces are spread through the rest of the sequence.
                case 2:
                    result.AddRange(head.Take(Math.Min(4, head.Count)));
                    head = head.Skip(Math.Min(4, head.Count)).ToList();
                    while (head.Count > 0 || mid.Count > 0 || tail.Count > 0)
                    {
                        if (mid.Count > 0) { result.Add(mid[0]); mid.RemoveAt(0); }
                        if (tail.Count > 0) { result.Add(tail[0]); tail.RemoveAt(0); }
                        if (head.Count > 0) { result.Add(head[0]); head.RemoveAt(0); }
                    }
                    break;
                default:
                    // Uses the original ranking, not the shuffled bands. Each piece's bucket
                    // (index / 3) is jittered by up to 1.25, so a piece can move roughly one
                    // bucket. Example: index 4 is bucket 1, so its key lies in [1, 2.25) and it
                    // can land after a bucket-2 piece whose key is 2.1. `Noise` breaks ties.
                    result = ranked
                        .Select((piece, index) => new { Piece = piece, Bucket = index / 3, Noise = rnd.NextDouble() })
                        .OrderBy(x => x.Bucket + rnd.NextDouble() * 1.25)
                        .ThenBy(x => x.Noise)
                        .Select(x => x.Piece)
                        .ToList();
                    break;
            }

            // `Distinct` drops repeats according to `IsoPiece` equality. The constant-key sort
            // keeps the built order and only satisfies the return type.
            return result.Distinct().ToList().OrderByDescending(p => 1);
        }
    }
}
