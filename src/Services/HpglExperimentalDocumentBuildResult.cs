/*
 * Holds the outcome of an experimental HPGL build: the produced IsoDocument, enable flags and
 * settings echoed back, many tallies and text diagnostics, and a few working collections of paths,
 * point pairs and pieces. Every scalar member is a public get/set auto-property with no logic, so
 * a writer can fill values in any order and a reader takes them afterwards. Collection members are
 * get-only and created with the object, so they are filled in place, are non-null from
 * construction and cannot be reassigned. No member validates or synchronizes anything, and nothing
 * here ties one count to another.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
    /// <summary>
    /// Sealed, so no subclass can add state. A fresh instance has every int at 0, every bool false,
    /// every double 0, nullable members null, strings empty, rects Rect.Empty and collections
    /// empty.
    /// </summary>
    public sealed class HpglExperimentalDocumentBuildResult
    {
        /// <summary>
        /// Counts like this one are plain ints that start at 0, so a reader cannot tell a stage
        /// that ran and found nothing from one that never set the value.
        /// </summary>
        public int RawPathCount { get; set; }
        public int UsablePathCount { get; set; }
        public int StitchedChainCount { get; set; }
        public int StitchedJoinedLinkCount { get; set; }
        public int OrderedBranchNotchBypassCount1015P { get; set; }
        public int HpglNativeLabelsParsed1015Q { get; set; }
        public int HpglNativeLabelsAssigned1015Q { get; set; }
        public int HpglNativeLabelsSkipped1015Q { get; set; }
        public int ClosedChainCount { get; set; }
        public int OpenChainCount { get; set; }
        public int DegenerateClosedChainCount { get; set; }
        public int ClosedContourCandidateCount { get; set; }
        public int PieceCount { get; set; }
        public int InferredInsetStitchPathCount1017 { get; set; }
        public int InternalSegmentPathCount { get; set; }
        public int HoleCount { get; set; }
        public int HoleCrossCount { get; set; }
        public int HoleCircleCount { get; set; }
        public int HoleClosedPathCount { get; set; }
        public int NotchCount { get; set; }
        public int NotchIntegratedCount { get; set; }
        public int NotchSlotCount { get; set; }
        public int NotchSlitCount { get; set; }
        public int NotchVCount { get; set; }
        public int NotchDuplicateDiscardedCount { get; set; }
        public int NotchLinearCount { get; set; }
        public int NotchLinearContourCount { get; set; }
        public int NotchOpenLinearCount { get; set; }
        public int DebugPieceCount { get; set; }
        public int UnassignedPathCount { get; set; }
        /// <summary>
        /// Starts as a new empty IsoDocument, so readers get a non-null object even if nothing
        /// assigns it. The setter lets a writer replace it wholesale, and assigning null is not
        /// prevented.
        /// </summary>
        public IsoDocument Document { get; set; } = new IsoDocument();
        /// <summary>
        /// Flags like this default to false and only report what was set; nothing in this class
        /// acts on them.
        /// </summary>
        public bool PenMappingEnabled { get; set; }
        public int RoleContourPathCount { get; set; }
        public int RoleInternalLinePathCount { get; set; }
        public int RoleHolePathCount { get; set; }
        public int RoleNotchPathCount { get; set; }
        public int RoleLabelPathCount { get; set; }
        public int RoleIgnorePathCount { get; set; }
        public int RoleUnknownPathCount { get; set; }
        public int PenMappingSkippedByRoleCount { get; set; }
        /// <summary>
        /// String members start empty rather than null, so they can be shown or concatenated
        /// without a null check unless a writer assigns null.
        /// </summary>
        public string PenMappingDescription { get; set; } = string.Empty;
        public bool OuterFrameRemovalEnabled { get; set; }
        public bool OuterFrameDetected { get; set; }
        public int OuterFramePathCount { get; set; }
        public int OuterFrameInsidePathCount { get; set; }
        public int OuterFrameOutsidePathCount { get; set; }
        public int OuterFrameOutsideCandidatePathCount { get; set; }
        /// <summary>
        /// Rect.Empty, not a zero-size rect at the origin, marks bounds that were never set. Test
        /// IsEmpty, because its coordinates are infinities, and Union with it returns the other
        /// rectangle unchanged.
        /// </summary>
        public Rect OuterFrameBounds { get; set; } = Rect.Empty;
        public Rect OuterFrameNormalizedBounds { get; set; } = Rect.Empty;
        public string OuterFrameValidation { get; set; } = string.Empty;
        public bool OpenContourHealEnabled { get; set; }
        /// <summary>
        /// Defaults to 0 until set and is stored as given, with no check that it is positive.
        /// </summary>
        public double OpenContourHealGapMm { get; set; }
        public int OpenContourHealChainsBefore { get; set; }
        public int OpenContourHealChainsAfter { get; set; }
        public int OpenContourHealClosedBefore { get; set; }
        public int OpenContourHealClosedAfter { get; set; }
        public int OpenContourHealEndpointJoinCount { get; set; }
        public int OpenContourHealGapClosedCount { get; set; }
        public string OpenContourHealValidation { get; set; } = string.Empty;
        public int GraphUniqueJoinCount1000 { get; set; }
        public int GraphAmbiguousEndpointCount1000 { get; set; }
        public int AngularResolvedEndpointCount1022 { get; set; }
        /// <summary>
        /// Nullable, unlike the counts around it: null means no value was recorded, which stays
        /// distinct from an explicit 0.
        /// </summary>
        public int? DeclaredPieceCount1022 { get; set; }
        /// <summary>
        /// Follows the same nullable convention as the declared piece count; check HasValue first,
        /// since reading Value while it is null throws InvalidOperationException.
        /// </summary>
        public double? DeclaredWidthMm1022 { get; set; }
        public double? DeclaredHeightMm1022 { get; set; }
        public int OpenContourJoinDiagnosticCount1002 { get; set; }
        public int OpenContourGapDiagnosticCount1002 { get; set; }
        public int OpenContourSuspiciousCount1002 { get; set; }
        /// <summary>
        /// Diagnostic lists are get-only and created with the object, so entries are added with Add
        /// and the list can be cleared, but it can never be swapped for another list or set to
        /// null.
        /// </summary>
        public List<string> OpenContourDiagnostics1002 { get; } = new List<string>();
        public int FrameEdgeNotchGapClosedCount1003 { get; set; }
        public List<string> FrameEdgeNotchGapDiagnostics1003 { get; } = new List<string>();
        public int ContourOrderFoldbackCount1004 { get; set; }
        public int ContourOrderSelfIntersectionCount1004 { get; set; }
        public int ContourOrderSuspiciousCount1004 { get; set; }
        public List<string> ContourOrderDiagnostics1004 { get; } = new List<string>();
        public int DetachedNotchJoinBlockedCount1005 { get; set; }
        public List<string> DetachedNotchJoinDiagnostics1005 { get; } = new List<string>();
        public int StageSnapshotCount1006 { get; set; }
        public List<string> StageSnapshotDiagnostics1006 { get; } = new List<string>();
        public int ContourOrderTracePathCount1007 { get; set; }
        public int SquareRectangleLikeCount1007 { get; set; }
        public int SquareMissingFromCandidateCount1007 { get; set; }
        public List<string> ContourOrderTrace1007 { get; } = new List<string>();
        public List<string> SquareCandidateDiagnostics1007 { get; } = new List<string>();
        public int LargeFrameRectangleProbeCount1012A { get; set; }
        public int LargeFrameRectangleClusterCount1012A { get; set; }
        public int LargeFrameRectanglePlausibleCount1012A { get; set; }
        public int PreFrameDiscardedCount1012B { get; set; }
        public int PreFrameDiscardedLargeCount1012B { get; set; }
        public int PreFrameMostlyInsideCount1012B { get; set; }
        public int PreFrameRecoveryCandidateCount1012B { get; set; }
        public int ChainTraceEventCount1013 { get; set; }
        public int ChainTraceBreakCount1013 { get; set; }
        public int ChainTraceAppendCount1013 { get; set; }
        public int DoubleNotchFoldbackRepairCount1008 { get; set; }
        public int DoubleNotchRemovedPointCount1008 { get; set; }
        public int DoubleNotchRepairRejectedCount1008 { get; set; }
        public List<string> DoubleNotchRepairDiagnostics1008 { get; } = new List<string>();
        public int LargeOpenContourCount1009A { get; set; }
        public int LargeOpenNearbyPathCount1009A { get; set; }
        public List<string> LargeOpenContourDiagnostics1009A { get; } = new List<string>();
        public int LargeOpenBridgeCandidateCount1010 { get; set; }
        public int LargeOpenBridgeFitCount1010 { get; set; }
        public List<string> LargeOpenBridgeDiagnostics1010 { get; } = new List<string>();
        public int BridgePreviewCount1011A { get; set; }
        public int BridgePreviewValidCount1011A { get; set; }
        public int BridgePreviewRejectedCount1011A { get; set; }
        public List<string> BridgePreviewDiagnostics1011A { get; } = new List<string>();
        public int BridgeMergeCandidateCount1011B { get; set; }
        public int BridgeMergedCount1011B { get; set; }
        public int BridgeConsumedCount1011B { get; set; }
        public int BridgeMergeRejectedCount1011B { get; set; }
        public int BridgeMergeRollbackCount1011B { get; set; }
        public int DirectGapCloseSkippedCount1011B { get; set; }
        public int FrameGapCloseSkippedCount1011B { get; set; }
        public List<string> BridgeMergeDiagnostics1011B { get; } = new List<string>();
        public int BridgeFoldbackCandidates1015C { get; set; }
        public int BridgeFoldbackCleaned1015C { get; set; }
        public int BridgeFoldbacksRemoved1015C { get; set; }
        public int BridgeFoldbackPointsRemoved1015C { get; set; }
        public int BridgeFoldbackRejected1015C { get; set; }
        public List<string> BridgeFoldbackDiagnostics1015C { get; } = new List<string>();
        public int OpenRectangleNotchesCaptured1015I { get; set; }
        public int OpenRectangleComponentSidesProcessed1015I { get; set; }
        public int OpenRectangleNotchesScanned1015I { get; set; }
        public int OpenRectangleNotchesCandidate1015I { get; set; }
        public int OpenRectangleSegmentNotchesCaptured1015K { get; set; }
        public int OpenRectangleNotchesApplied1015I { get; set; }
        public int OpenRectangleNotchesDuplicate1015I { get; set; }
        public int OpenRectangleNotchesRejected1015I { get; set; }
        public int OpenRectangleEdgeNotchesScanned1015J { get; set; }
        public int OpenRectangleEdgeNotchesCandidate1015J { get; set; }
        public int OpenRectangleEdgeNotchesApplied1015J { get; set; }
        public int OpenRectangleEdgeNotchesDuplicate1015J { get; set; }
        public int OpenRectangleEdgeNotchesRejected1015J { get; set; }
        public int BridgeFoldbackNotchesCaptured1015G { get; set; }
        public int BridgeFoldbackNotchesApplied1015G { get; set; }
        public int BridgeFoldbackNotchesDuplicate1015G { get; set; }
        public int BridgeFoldbackNotchesRejected1015G { get; set; }
        /// <summary>
        /// Maps a raw path to a list of point pairs and starts empty. Lookups use the key type's
        /// Equals and GetHashCode. A second Add for the same key throws ArgumentException, so an
        /// existing list is extended through the indexer or TryGetValue.
        /// </summary>
        public Dictionary<HpglExperimentalRawPath, List<Tuple<Point, Point>>> PendingBridgeFoldbackNotches1015G { get; } = new Dictionary<HpglExperimentalRawPath, List<Tuple<Point, Point>>>();
        /// <summary>
        /// Has the same key and value shape as the dictionary above but is a separate instance, so
        /// one path may appear in both with different point pairs.
        /// </summary>
        public Dictionary<HpglExperimentalRawPath, List<Tuple<Point, Point>>> PendingOpenRectangleNotches1015I { get; } = new Dictionary<HpglExperimentalRawPath, List<Tuple<Point, Point>>>();
        /// <summary>
        /// As a set, adding a path that is already present leaves it unchanged and Add returns
        /// false; membership again follows the key type's equality.
        /// </summary>
        public HashSet<HpglExperimentalRawPath> OpenRectangleContourPaths1015J { get; } = new HashSet<HpglExperimentalRawPath>();
        /// <summary>
        /// Starts empty and holds IsoPiece objects apart from Document; nothing in this class adds
        /// them to Document.
        /// </summary>
        public List<IsoPiece> OpenRectanglePieces1015J { get; } = new List<IsoPiece>();
        public int BridgeReferenceSnapshotCount1014 { get; set; }
        /// <summary>
        /// Nothing in this class keeps this list and the index list below the same length or
        /// aligned; any pairing by position is left to the code that fills them.
        /// </summary>
        public List<HpglExperimentalRawPath> BridgeMergedTargets1014 { get; } = new List<HpglExperimentalRawPath>();
        /// <summary>
        /// Holds plain ints with no range check, so an index here only has meaning against the
        /// collection the writer took it from.
        /// </summary>
        public List<int> BridgeMergedTargetOriginalIndexes1014 { get; } = new List<int>();
        public int HoleCrossRejectedAsLabelCount1000 { get; set; }
        public int HoleAsteriskCount1001 { get; set; }
        public int HoleSymbolSegmentCount1001 { get; set; }
        public int HoleSymbolRejectedAsLabelCount1001 { get; set; }
        public int HoleDuplicateSymbolCount1001 { get; set; }
        public int FrameHoleTextPrunePieces1015L { get; set; }
        public int FrameHoleTextPruneRemoved1015L { get; set; }
        public int FrameHoleTextPruneRectangles1015L { get; set; }
        public int FrameHoleTextPruneCapped1015L { get; set; }
        /// <summary>
        /// This flag and the tolerance, count and validation members below only record values; the
        /// class performs no recovery itself.
        /// </summary>
        public bool FrameEdgeRectangleRecoveryEnabled { get; set; }
        public double FrameEdgeRectangleToleranceMm { get; set; }
        public int FrameEdgeRectanglesAddedCount { get; set; }
        public int FrameEdgeOpenLoopRectanglesAddedCount { get; set; }
        public string FrameEdgeRectangleValidation { get; set; } = string.Empty;
        /// <summary>
        /// Stored without checks. The before, after and filtered counts that follow are independent
        /// setters, so the filtered count is not derived from them: before 10 and after 7 give 3
        /// only if the writer stores that difference.
        /// </summary>
        public int ContourMinimumPoints { get; set; }
        public int ContourCandidateBeforePointFilterCount { get; set; }
        public int ContourCandidateAfterPointFilterCount { get; set; }
        public int ContourPointFilteredCount { get; set; }
        public double InternalMinimumSegmentLengthMm { get; set; }
        public int InternalShortSegmentDiscardedCount { get; set; }
        public int InternalPathDiscardedByLengthCount { get; set; }
        public int GrainlinePathCount1015Z { get; set; }
        public int StraightGrainlinePathCount1023 { get; set; }
        public int GrainlineSegmentCount1015Z { get; set; }
        public int GrainlineHiddenPathCount1015Z { get; set; }
        public int FoldbackLinearNotches1023 { get; set; }
        public int ContourTouchMicroNotches1023A { get; set; }
        /// <summary>
        /// The profile flag defaults to false, and the counters beside it stay 0 unless a writer
        /// sets them, whatever the flag holds.
        /// </summary>
        public bool AlgotexProfile1024 { get; set; }
        public int AlgotexTechnicalSuppressed1024 { get; set; }
        public int AlgotexGrainlineProbe1024 { get; set; }
        public int AlgotexNotchProbe1024 { get; set; }
        public int AlgotexVectorTextProbe1024 { get; set; }
        /// <summary>
        /// Holds free-form per-piece text, filled in place like the other diagnostic lists; entries
        /// keep the order of the Add calls.
        /// </summary>
        public List<string> PieceDiagnostics { get; } = new List<string>();
    }
}
