/*
 * Turns a parsed HPGL result into an IsoDocument with pieces, holes and notches. The path list
 * runs through a fixed sequence of stages, each passed by ref so it can replace the list the next
 * stage sees. Closed contour candidates are then taken in order of descending area. Each becomes a
 * piece unless a suppression rule matches or it lies inside an already accepted contour.
 * Recognizers and a final loop then assign leftover paths to pieces, with per-recognizer sets
 * keeping a path from being claimed twice. Counters and comma-joined diagnostic markers accumulate
 * in the result, and profiler lines bracket most stages.
 */
using System.Globalization;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
    /// <summary>
    /// Requires a non-null parse, while null options fall back to defaults. Returns the result with
    /// Document set to the normalized document.
    /// </summary>
    public HpglExperimentalDocumentBuildResult Build(
        HpglExperimentalParseResult parse,
        HpglExperimentalImportOptions options)
    {
        // The null check comes before profiling starts, so a null parse never creates or resets a
        // log file.
        if (parse == null) throw new ArgumentNullException(nameof(parse));
        // Begin must precede the first profile line so the log file is reset and the stopwatch
        // restarted for this build.
        BeginBuilderProfile1018A(parse);
        BuilderProfile1018A("BUILD ENTER");
        if (options == null) options = new HpglExperimentalImportOptions();

        // The declared piece count and size come straight from the parse and are not checked
        // against the built geometry.
        HpglExperimentalDocumentBuildResult result = new()
        {
            DeclaredPieceCount1022 = parse.DeclaredPieceCount1022,
            DeclaredWidthMm1022 = parse.DeclaredWidthMm1022,
            DeclaredHeightMm1022 = parse.DeclaredHeightMm1022
        };

        IsoDocument document = new() { SourcePath = parse.SourceName ?? string.Empty };
        // Fixed marker lines, followed by the source name and scale, are written into the document
        // header as ';'-prefixed comment lines.
        document.HeaderLines.Add("; PATCH 1034 HPGL IPSC OVERLAP EDGE NOTCH RECOVERY");
        document.HeaderLines.Add("; PATCH 1027 HPGL CREA MULTI-TOOL CONTOUR PENS");
        document.HeaderLines.Add("; PATCH 1024 HPGL ALGOTEX PROFILE SCALE + TECHNICAL PIECE FILTER");
        document.HeaderLines.Add("; PATCH 1023A HPGL CONTOUR-TOUCH MICRO NOTCH RECOVERY");
        document.HeaderLines.Add("; PATCH 1022 HPGL CAD HEADER + AMBIGUOUS CONTOUR ROUTING");
        document.HeaderLines.Add("; PATCH 1021 HPGL GEOMETRY CLASSIFIER");
        document.HeaderLines.Add("; PATCH 1018B HPGL OPEN HEAL INTERNAL PROFILER");
        document.HeaderLines.Add("; PATCH 1018A HPGL BUILDER INTERNAL PROFILER");
        document.HeaderLines.Add("; PATCH 1017 HPGL NESTED INSET SEAM CLASSIFICATION");
        document.HeaderLines.Add("; PATCH 1016A HPGL GRAINLINE SEPARATE COUNTS/VISIBILITY");
        document.HeaderLines.Add("; PATCH 1015Y HPGL FOLDBACK HOLE ARTIFACT SAFE PRUNE");
        document.HeaderLines.Add("; PATCH 1015X HPGL SAFE ROLLBACK 1015W CONTOUR RESTORE");
        document.HeaderLines.Add("; PATCH 1015V HPGL LARGE PANEL INTERIOR RESIDUAL NOTCH PRUNE");
        document.HeaderLines.Add("; PATCH 1015Q HPGL JACKET HOLE PRUNE GUARD + LB LABEL M31 IMPORT");
        document.HeaderLines.Add("; PATCH 1015P HPGL ORDERED BRANCH NOTCH BYPASS");
        document.HeaderLines.Add("; PATCH 1015O HPGL DEBUG TXT WITHOUT RAW DOCUMENT PIECES");
        document.HeaderLines.Add("; PATCH 1015K HPGL RECTANGLE COMPONENT SEGMENT NOTCH RECOVERY");
        document.HeaderLines.Add("; PATCH 1015J HPGL RECTANGLE EDGE NOTCH RECOVERY");
        document.HeaderLines.Add("; PATCH 1015H HPGL STRICT NOTCH RESTORE + 1015E FALSE OPEN NOTCH OFF");
        document.HeaderLines.Add("; PATCH 1015D HPGL OPEN 5MM RECTANGLE COMPONENT REBUILD APPLY");
        document.HeaderLines.Add("; PATCH 1015C HPGL BRIDGE FOLDBACK CLEANUP APPLY");
        document.HeaderLines.Add("; PATCH 1015B HPGL CREA 5MM GAP RECTANGLE REBUILD APPLY");
        document.HeaderLines.Add("; Source=" + (parse.SourceName ?? string.Empty));
        // Uses up to eight decimals in invariant culture, e.g. 0.02500 is written as "0.025".
        document.HeaderLines.Add("; ScaleMmPerUnit=" + parse.ScaleMmPerUnit.ToString("0.########", CultureInfo.InvariantCulture));

        // Drops null paths, paths with the Ignore role, and paths with fewer than two points,
        // which cannot form a segment.
        var usablePaths = parse.Paths
            .Where(p => p != null && p.Role != HpglExperimentalPathRole.Ignore && p.Points.Count > 1)
            .ToList();
        // RawPathCount counts every parsed path, including nulls and ignored ones, while
        // UsablePathCount counts only the filtered list.
        result.RawPathCount = parse.Paths.Count;
        result.UsablePathCount = usablePaths.Count;
        BuilderProfile1018A("USABLE PATHS ready count=" + usablePaths.Count.ToString(CultureInfo.InvariantCulture));

        // Normalization runs only when the multi-tool profile is detected, otherwise the count is
        // 0. It works on usablePaths before stitching, so the stitcher sees the adjusted pens.
        bool creaMultiTool = IsLikelyCreaMultiToolProfile1027(parse, usablePaths);
        int creaNormalized = creaMultiTool ? NormalizeCreaMultiToolContourPens1027(usablePaths) : 0;
        if (creaMultiTool)
        {
            AppendFrameValidation1015Q(result,
                "creaMultiTool1027=si,normalized=" + creaNormalized.ToString(CultureInfo.InvariantCulture) +
                ",labels=" + parse.Labels.Count.ToString(CultureInfo.InvariantCulture) +
                ",scaleSource=" + (parse.ScaleSource ?? string.Empty));
        }

        result.PenMappingEnabled = options.UsePenMapping;
        result.PenMappingDescription = BuildPenMappingDescription959(options);
        // Role counts are taken over all raw paths, not just the usable ones.
        CountRawPathRoles959(parse.Paths, result);
        BuilderProfile1018A("STITCH 949 START");
        // Stitching produces the ordered list that every later stage rewrites in turn, so moving a
        // stage changes what its successors receive.
        var ordered = BuildOrderedStitchedPaths949(usablePaths, options, result);
        BuilderProfile1018A("STITCH 949 END chains=" + ordered.Count.ToString(CultureInfo.InvariantCulture));
        BuilderProfile1018A("GAP REBUILD 1015B START");
        ApplyCreaFiveMillimeterGapRectangleRebuild1015B(ref ordered, options, result);
        BuilderProfile1018A("GAP REBUILD 1015B END paths=" + ordered.Count.ToString(CultureInfo.InvariantCulture));
        BuilderProfile1018A("SNAPSHOT STITCHED_949 CALL");
        // Snapshots and order traces record the list between stages for diagnostics and do not
        // change it.
        CaptureStageSnapshot1006("STITCHED_949", ordered, result);
        BuilderProfile1018A("SNAPSHOT STITCHED_949 RETURN");
        BuilderProfile1018A("OUTER FRAME 960 START");
        ApplyOuterFrameClip960(ref ordered, options, result);
        BuilderProfile1018A("OUTER FRAME 960 END paths=" + ordered.Count.ToString(CultureInfo.InvariantCulture));
        BuilderProfile1018A("SNAPSHOT AFTER_FRAME_960 CALL");
        CaptureStageSnapshot1006("AFTER_FRAME_960", ordered, result);
        BuilderProfile1018A("SNAPSHOT AFTER_FRAME_960 RETURN");
        BuilderProfile1018A("OPEN HEAL 962 START");
        ApplyOpenContourHeal962(ref ordered, options, result);
        BuilderProfile1018A("OPEN HEAL 962 END paths=" + ordered.Count.ToString(CultureInfo.InvariantCulture));
        BuilderProfile1018A("SNAPSHOT AFTER_HEAL_962 CALL");
        CaptureStageSnapshot1006("AFTER_HEAL_962", ordered, result);
        BuilderProfile1018A("SNAPSHOT AFTER_HEAL_962 RETURN");
        BuilderProfile1018A("ORDER TRACE AFTER_HEAL START");
        CaptureContourOrderTrace1007("AFTER_HEAL_962", ordered, result);
        BuilderProfile1018A("ORDER TRACE AFTER_HEAL END");
        // Exactly one of the two frame strategies runs: the raw container probe or the frame-edge
        // rectangle recovery.
        if (ShouldUseFrameContainerRawProbe983(options, result))
        {
            // 983 COND DISPATCH
            ApplyFrameContainerRawProbe983(ref ordered, options, result);
        }
        else
        {
            ApplyFrameEdgeRectangleRecovery964(ref ordered, options, result);
        }
        // True only when an outer frame was detected and the options ask to remove it. This flag
        // gates many later steps: some stages and recognizers run only when it is false, others
        // only when it is true.
        bool frameRectangularContainer = result.OuterFrameDetected == true && options?.RemoveOuterFrameAndOutside == true;
        if (!frameRectangularContainer)
        {
            // Synthetic container split and minimal-cell recovery run only without a frame
            // container. Otherwise a marker is appended, comma-separated unless the string is
            // still empty.
            ApplyRectangularContainerSplit974(ref ordered, options, result);
            ApplyRectangularMinimalCellRecovery975(ref ordered, options, result);
        }
        else if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
            result.FrameEdgeRectangleValidation = "safe979-synthetic974975-off";
        else
            result.FrameEdgeRectangleValidation += ",safe979-synthetic974975-off";
        // Runs for every input. Whether it acts is decided inside the call from the parse.
        ApplyGenericIpScComponentContourRecovery1033(ref ordered, parse, options, result);
        BuilderProfile1018A("SNAPSHOT PRE_CANDIDATES CALL");
        CaptureStageSnapshot1006("PRE_CANDIDATES", ordered, result);
        BuilderProfile1018A("SNAPSHOT PRE_CANDIDATES RETURN");
        BuilderProfile1018A("ORDER TRACE PRE_CANDIDATES START");
        CaptureContourOrderTrace1007("PRE_CANDIDATES", ordered, result);
        BuilderProfile1018A("ORDER TRACE PRE_CANDIDATES END");
        BuilderProfile1018A("CONTOUR CANDIDATES START paths=" + ordered.Count.ToString(CultureInfo.InvariantCulture));

        // Each candidate keeps its index in ordered, its signed area and its bounds.
        // Frame-generated rectangles are sorted last, then by absolute area descending. The parent
        // test below sees only contours accepted earlier, so outer outlines must come first. For
        // example, a 400×300 outline (area 120000) precedes a 20×20 square inside it (area 400),
        // so the square already finds its parent.
        var candidates = ordered
            .Select((p, idx) => new PathInfo(p, idx, SignedArea(p.Points), GetBounds(p.Points)))
            .Where(x => IsContourCandidate(x, options))
            .OrderBy(x => IsGeneratedFrameEdgeRectangle973(x.Path) ? 1 : 0)
            .ThenByDescending(x => Math.Abs(x.Area))
            .ToList();
        BuilderProfile1018A("CONTOUR CANDIDATES END count=" + candidates.Count.ToString(CultureInfo.InvariantCulture));
        // May remove candidates through the ref list, so the count recorded below is taken after
        // this filter.
        ApplyMinimumContourPointsFilter961(ref candidates, options, result);
        // No contours are accepted yet, so the accepted list and the document are passed as null.
        CaptureBridgeReferenceFlow1014(
            "AFTER_CANDIDATE_FILTER",
            ordered,
            candidates,
            acceptedContours: null,
            document: null,
            result);
        CaptureSquareCandidateOverview1007("AFTER_POINT_FILTER", ordered, candidates, result);
        CaptureLargeFrameRectangleClusters1012A(ordered, candidates, result);
        result.ClosedContourCandidateCount = candidates.Count;
        // Decided after candidate filtering, because the check also receives the result and the
        // ordered paths.
        bool algotexProfile = IsLikelyAlgotexProfile1024(parse, result, ordered, options);
        result.AlgotexProfile1024 = algotexProfile;

        int technicalSuppressed = 0;
        var accepted = new List<PathInfo>();
        int childRectanglesPromoted = 0;
        int childRectanglesBlocked = 0;
        int nestedTechnicalBoxes = 0;
        int compactNestedTechnicalBoxes = 0;
        int descriptorRectanglesScanned1026 = 0;
        int descriptorRectanglesSuppressed1026 = 0;
        int descriptorRectangleChildren1026 = 0;
        int candidateProgress = 0;
        foreach (var candidate in candidates)
        {
            candidateProgress++;
            // Logs the first candidate and then every 100th (1, 100, 200, …) to keep the log short
            // on large inputs.
            if (candidateProgress == 1 || candidateProgress % 100 == 0)
                BuilderProfile1018A("PARENT FILTER progress=" + candidateProgress.ToString(CultureInfo.InvariantCulture) + "/" + candidates.Count.ToString(CultureInfo.InvariantCulture) + ", accepted=" + accepted.Count.ToString(CultureInfo.InvariantCulture));
            // The containment test uses the centre of the bounding box, or the first point when
            // the bounds are empty.
            Point candidatePoint = candidate.Bounds.IsEmpty
                ? candidate.Path.Points[0]
                : new Point(candidate.Bounds.Left + candidate.Bounds.Width / 2d, candidate.Bounds.Top + candidate.Bounds.Height / 2d);
            bool candidateGeneratedFromFrame = IsGeneratedFrameEdgeRectangle973(candidate.Path);
            // Takes the first accepted contour that contains the test point. A frame-generated
            // rectangle can act as parent only for a candidate that is itself frame-generated.
            PathInfo? parentContour = accepted.FirstOrDefault(parent => (candidateGeneratedFromFrame || !IsGeneratedFrameEdgeRectangle973(parent.Path)) && PointInPolygon(candidatePoint, parent.Path.Points));
            bool hasParentContour = parentContour != null;
            // Rectangle-like candidates get diagnostic lines at the parent test and at each
            // decision; these do not affect the outcome.
            if (IsRectangleLike1007(candidate.Path.Points))
            {
                result.SquareCandidateDiagnostics1007.Add("phase=PARENT_TEST, path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) +
                    ", points=" + candidate.Path.Points.Count.ToString(CultureInfo.InvariantCulture) +
                    ", bbox=" + FormatRect1007(candidate.Bounds) +
                    ", area=" + Math.Abs(candidate.Area).ToString("0.###", CultureInfo.InvariantCulture) +
                    ", insideAccepted=" + (hasParentContour ? "si" : "no") +
                    ", generatedFrame=" + (candidateGeneratedFromFrame ? "si" : "no"));
            }
            // Checked before any parent or profile rule, so a descriptor container is dropped even
            // when it has no parent. Scanned and suppressed are incremented together here.
            if (IsLikelyNarrowDescriptorContainer1026(
                candidate,
                candidates,
                ordered,
                out int descriptorChildren,
                out int descriptorInnerPaths))
            {
                descriptorRectanglesScanned1026++;
                descriptorRectanglesSuppressed1026++;
                descriptorRectangleChildren1026 += descriptorChildren;
                if (IsRectangleLike1007(candidate.Path.Points))
                    result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=descriptor-container-1026,children=" + descriptorChildren.ToString(CultureInfo.InvariantCulture) + ",innerPaths=" + descriptorInnerPaths.ToString(CultureInfo.InvariantCulture));
                continue;
            }
            // Applies only when the Algotex profile was detected. Suppressed contours are skipped
            // without becoming pieces.
            if (algotexProfile && IsLikelyAlgotexTechnicalClosedContour1024(candidate, ordered, options))
            {
                technicalSuppressed++;
                result.AlgotexTechnicalSuppressed1024++;
                if (IsRectangleLike1007(candidate.Path.Points))
                    result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=algotex-technical-1024");
                continue;
            }

            // A nested candidate becomes a piece only when it lies in a frame container and is
            // promoted. Without a frame container every nested candidate is blocked, but the
            // blocked counter counts only in the frame case.
            if (hasParentContour)
            {
                if (parentContour != null && IsLikelyNestedInsetSeam1017(candidate, parentContour))
                {
                    // Marks the path itself as an inferred stitch line. It is not added to
                    // piecePaths, so it still reaches the leftover loop below.
                    candidate.Path.LineType1016M = "INFERRED_1017";
                    result.InferredInsetStitchPathCount1017++;
                    if (IsRectangleLike1007(candidate.Path.Points))
                        result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=inferred-inset-stitch-1017");
                    continue;
                }
                if (frameRectangularContainer && IsLikelyNestedTechnicalBox1017A(candidate, ordered))
                {
                    nestedTechnicalBoxes++;
                    if (IsRectangleLike1007(candidate.Path.Points))
                        result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=nested-technical-box-1017A");
                    continue;
                }
                if (frameRectangularContainer && IsLikelyCompactNestedTechnicalBox1017B(candidate, options))
                {
                    compactNestedTechnicalBoxes++;
                    if (IsRectangleLike1007(candidate.Path.Points))
                        result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=compact-nested-technical-box-1017B");
                    continue;
                }
                // A promoted child falls through to the overlap check and can then be accepted
                // like a top-level contour.
                if (frameRectangularContainer && ShouldPromoteFrameChildRectangle997(candidate, options))
                {
                    childRectanglesPromoted++;
                }
                else
                {
                    if (frameRectangularContainer) childRectanglesBlocked++;
                    if (IsRectangleLike1007(candidate.Path.Points))
                        result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=blocked-parent-child");
                    continue;
                }
            }
            // A frame-generated rectangle whose bounds overlap any accepted real contour is
            // discarded to avoid a duplicate piece.
            if (candidateGeneratedFromFrame && OverlapsAcceptedRealContour973(candidate.Bounds, accepted))
            {
                if (IsRectangleLike1007(candidate.Path.Points))
                    result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=blocked-overlap-generated");
                continue;
            }

            accepted.Add(candidate);
            if (IsRectangleLike1007(candidate.Path.Points))
                result.SquareCandidateDiagnostics1007.Add("phase=DECISION,path=" + candidate.Index.ToString(CultureInfo.InvariantCulture) + ",decision=accepted-piece");
            // Piece numbers start at 1 and follow acceptance order, so they match document.Pieces
            // positions.
            var piece = CreatePieceFromContour(candidate.Path, document.Pieces.Count + 1, options);
            // Pending notches captured during earlier rebuild stages are attached right after
            // piece creation, keyed by the candidate path.
            ApplyPendingBridgeFoldbackNotches1015G(piece, candidate.Path, options, result);
            ApplyPendingOpenRectangleNotches1015I(piece, candidate.Path, options, result);
            // Pieces rebuilt from open rectangles are recorded so the open-rectangle edge
            // recognizer can find them later.
            if (result.OpenRectangleContourPaths1015J.Contains(candidate.Path))
                result.OpenRectanglePieces1015J.Add(piece);
            document.Pieces.Add(piece);
            result.PieceCount++;
        }
        CaptureBridgeReferenceFlow1014(
            "AFTER_ACCEPTED_CONTOURS",
            ordered,
            candidates,
            accepted,
            document,
            result);
        BuilderProfile1018A("PARENT FILTER END accepted=" + accepted.Count.ToString(CultureInfo.InvariantCulture));
        BuilderProfile1018A("SNAPSHOT ACCEPTED_CONTOURS CALL");
        CaptureStageSnapshot1006("ACCEPTED_CONTOURS", accepted.Select(x => x.Path).ToList(), result);
        BuilderProfile1018A("SNAPSHOT ACCEPTED_CONTOURS RETURN");
        CaptureContourOrderTrace1007("ACCEPTED_CONTOURS", accepted.Select(x => x.Path).ToList(), result);
        // Adds a comma only when text already exists, so the summary never starts with a
        // separator.
        if (frameRectangularContainer)
        {
            if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
                result.FrameEdgeRectangleValidation = string.Empty;
            else
                result.FrameEdgeRectangleValidation += ",";
            result.FrameEdgeRectangleValidation += "childRect997:promoted=" + childRectanglesPromoted.ToString(CultureInfo.InvariantCulture) + ",blocked=" + childRectanglesBlocked.ToString(CultureInfo.InvariantCulture) + ",insetStitch1017=" + result.InferredInsetStitchPathCount1017.ToString(CultureInfo.InvariantCulture) + ",technicalBox1017A=" + nestedTechnicalBoxes.ToString(CultureInfo.InvariantCulture) + ",compactBox1017B=" + compactNestedTechnicalBoxes.ToString(CultureInfo.InvariantCulture) + ",gapCloseRestored995";
        }
        if (algotexProfile)
            AppendFrameValidation1015Q(result, "algotex1024=si,technicalSuppressed=" + technicalSuppressed.ToString(CultureInfo.InvariantCulture));
        // Written only when a descriptor container was suppressed; in this method the two counters
        // are always equal.
        if (descriptorRectanglesScanned1026 > 0 || descriptorRectanglesSuppressed1026 > 0)
            AppendFrameValidation1015Q(result,
                "descriptorContainer1026:scan=" + descriptorRectanglesScanned1026.ToString(CultureInfo.InvariantCulture) +
                ",suppressed=" + descriptorRectanglesSuppressed1026.ToString(CultureInfo.InvariantCulture) +
                ",children=" + descriptorRectangleChildren1026.ToString(CultureInfo.InvariantCulture));

        // The set of contour paths lets recognizers and the leftover loop skip paths already used
        // as piece outlines.
        var piecePaths = new HashSet<HpglExperimentalRawPath>(accepted.Select(x => x.Path));
        // Contour-integrated notch recognition always runs. The two V-notch recognizers run only
        // without a frame container, and the other case records both as off.
        RecognizeIntegratedContourNotches951(document, options, result);
        if (!frameRectangularContainer)
        {
            RecognizeIntegratedVNotches991(document, options, result);
            RecognizeSegmentedIntegratedVNotches992(document, options, result);
            if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
                result.FrameEdgeRectangleValidation = "vnotch993=off994";
            else
                result.FrameEdgeRectangleValidation += ",vnotch993=off994";
        }
        else if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
            result.FrameEdgeRectangleValidation = "vnotch991992=off995,vnotch993=off995";
        else
            result.FrameEdgeRectangleValidation += ",vnotch991992=off995,vnotch993=off995";
        // Linear and foldback-linear notch recognition run in both cases.
        RecognizeLinearContourNotches953(document, options, result);
        RecognizeFoldbackLinearContourNotches1023(document, options, result);
        // Cross drill holes claim paths into this set. Every later recognizer and the leftover
        // loop receive it and skip those paths, so this recognizer must run first.
        var crossHoleAssigned = new HashSet<HpglExperimentalRawPath>();
        RecognizeCrossDrillHoles950(document, ordered, piecePaths, options, result, crossHoleAssigned);
        var frameNearAssigned = new HashSet<HpglExperimentalRawPath>();
        if (!frameRectangularContainer)
            RecognizeFrameNearContourNotches989(document, ordered, piecePaths, crossHoleAssigned, options, result, frameNearAssigned);
        // Each assigned set stays empty unless its recognizer runs, so skipping a recognizer
        // leaves its paths for the leftover loop.
        var openRectangleEdgeAssigned = new HashSet<HpglExperimentalRawPath>();
        if (frameRectangularContainer)
        {
            RecognizeOpenRectangleEdgeNotches1015J(
                document,
                ordered,
                piecePaths,
                crossHoleAssigned,
                options,
                result,
                openRectangleEdgeAssigned);
        }
        var ipScOpenUAssigned = new HashSet<HpglExperimentalRawPath>();
        // Open-U notches run before overlap-edge notches and share one assigned set, so the
        // overlap recognizer skips paths already claimed as open-U.
        if (IsGenericIpScProfile1033(parse))
        {
            RecognizeGenericIpScOpenUEdgeNotches1036(
                document,
                ordered,
                piecePaths,
                crossHoleAssigned,
                options,
                result,
                ipScOpenUAssigned,
                "ipscOpenUNotch1036");
            RecognizeGenericIpScOverlapEdgeNotches1034(
                document,
                ordered,
                piecePaths,
                crossHoleAssigned,
                options,
                result,
                ipScOpenUAssigned);
        }
        var algotexRawEdgeAssigned = new HashSet<HpglExperimentalRawPath>();
        if (algotexProfile)
        {
            // False notches are pruned before the new edge recognizers run, so the removal count
            // covers only previously recognized notches.
            int prunedFalseNotches = PruneAlgotexImportedNotches1025F(document, result);
            // The same open-U recognizer is reused with its own tag and set for Algotex input. Raw
            // edge ticks then share that set.
            RecognizeGenericIpScOpenUEdgeNotches1036(
                document,
                ordered,
                piecePaths,
                crossHoleAssigned,
                options,
                result,
                algotexRawEdgeAssigned,
                "algotexOpenUNotch1036A");
            RecognizeAlgotexRawEdgeTickPaths1025F(
                document,
                ordered,
                piecePaths,
                crossHoleAssigned,
                options,
                result,
                algotexRawEdgeAssigned);
            RecognizeAlgotexIntegratedEdgeTicks1025E(document, options, result);
            AppendFrameValidation1015Q(result, "algotexDetached1025=disabled1025E,algotexPruneFalseNotches1025F=" + prunedFalseNotches.ToString(CultureInfo.InvariantCulture));
        }
        // Summarizes the bridge-foldback and open-rectangle notch counters that earlier stages
        // left in the result.
        if (frameRectangularContainer)
        {
            if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
                result.FrameEdgeRectangleValidation = "surface989990=off1015H";
            else
                result.FrameEdgeRectangleValidation += ",surface989990=off1015H";

            result.FrameEdgeRectangleValidation +=
                ",openSurfaceNotch1015E=disabled1015H,foldbackNotch1015G:capture=" +
                result.BridgeFoldbackNotchesCaptured1015G.ToString(CultureInfo.InvariantCulture) +
                ",applied=" + result.BridgeFoldbackNotchesApplied1015G.ToString(CultureInfo.InvariantCulture) +
                ",dup=" + result.BridgeFoldbackNotchesDuplicate1015G.ToString(CultureInfo.InvariantCulture) +
                ",rejected=" + result.BridgeFoldbackNotchesRejected1015G.ToString(CultureInfo.InvariantCulture) +
                ",rectNotch1015I:capture=" + result.OpenRectangleNotchesCaptured1015I.ToString(CultureInfo.InvariantCulture) +
                ",rectSegNotch1015K:capture=" + result.OpenRectangleSegmentNotchesCaptured1015K.ToString(CultureInfo.InvariantCulture) +
                ",applied=" + result.OpenRectangleNotchesApplied1015I.ToString(CultureInfo.InvariantCulture) +
                ",dup=" + result.OpenRectangleNotchesDuplicate1015I.ToString(CultureInfo.InvariantCulture) +
                ",rejected=" + result.OpenRectangleNotchesRejected1015I.ToString(CultureInfo.InvariantCulture) +
                ",rectEdgeNotch1015J:scan=" + result.OpenRectangleEdgeNotchesScanned1015J.ToString(CultureInfo.InvariantCulture) +
                ",candidate=" + result.OpenRectangleEdgeNotchesCandidate1015J.ToString(CultureInfo.InvariantCulture) +
                ",applied=" + result.OpenRectangleEdgeNotchesApplied1015J.ToString(CultureInfo.InvariantCulture) +
                ",dup=" + result.OpenRectangleEdgeNotchesDuplicate1015J.ToString(CultureInfo.InvariantCulture) +
                ",rejected=" + result.OpenRectangleEdgeNotchesRejected1015J.ToString(CultureInfo.InvariantCulture) +
                ",relaxed1015F=disabled1015G";
        }

        // Counts leftover paths that find no owner while raw debug paths are kept; no debug piece
        // is created for them.
        int unassignedDebugPieces = 0;
        // Each path not used as a contour or claimed by a recognizer is tried as a hole, then a
        // notch, then internal segments. The first success wins, and otherwise the path counts as
        // unassigned.
        foreach (var path in ordered)
        {
            if (piecePaths.Contains(path))
                continue;
            if (crossHoleAssigned.Contains(path))
                continue;
            if (frameNearAssigned.Contains(path))
                continue;
            if (openRectangleEdgeAssigned.Contains(path))
                continue;
            if (ipScOpenUAssigned.Contains(path))
                continue;
            if (algotexRawEdgeAssigned.Contains(path))
                continue;

            // Paths rejected by role, such as under pen mapping, are counted separately from
            // unassigned paths.
            if (!ShouldProcessPostContourPath959(path, options))
            {
                result.PenMappingSkippedByRoleCount++;
                continue;
            }

            // The contour-touch fallback runs only when notches are enabled, and only when pen
            // mapping is off or the path has the Notch role.
            var owner = FindOwnerPiece(document, path);

            if (owner == null && options.RecognizeNotches && (!options.UsePenMapping || path.Role == HpglExperimentalPathRole.Notch))
                owner = FindLinearNotchOwnerByContourTouch953(document, path, options);

            if (owner == null)
            {
                if (options.KeepRawDebugPaths)
                    unassignedDebugPieces++;
                result.UnassignedPathCount++;
                continue;
            }
            // A hole is counted once in total and once as either circle-generated or a closed
            // path.
            if (TryAddHole(owner, path, options))
            {
                result.HoleCount++;
                if (path.IsGeneratedFromCircle)
                    result.HoleCircleCount++;
                else
                    result.HoleClosedPathCount++;
                continue;
            }
            // A single accepted notch raises all four notch counters at once, so they move in step
            // for this loop.
            if (TryAddNotch(owner, path, options, result))
            {
                result.NotchCount++;
                result.NotchSlitCount++;
                result.NotchLinearCount++;
                result.NotchOpenLinearCount++;
                continue;
            }
            if (TryAddInternalSegments(document, owner, path, options, result))
            {
                result.InternalSegmentPathCount++;
                continue;
            }
            result.UnassignedPathCount++;
        }

        if (algotexProfile)
        {
            // The probe runs after all assignment so it can measure the signals left on the final
            // pieces.
            ProbeAlgotexInternalSignals1024(document, ordered, piecePaths, options, result);
            AppendFrameValidation1015Q(result,
                "algotexProbe1024:grain=" + result.AlgotexGrainlineProbe1024.ToString(CultureInfo.InvariantCulture) +
                ",notch=" + result.AlgotexNotchProbe1024.ToString(CultureInfo.InvariantCulture) +
                ",text=" + result.AlgotexVectorTextProbe1024.ToString(CultureInfo.InvariantCulture));
        }

        if (options.KeepRawDebugPaths)
        {
            if (string.IsNullOrWhiteSpace(result.FrameEdgeRectangleValidation))
                result.FrameEdgeRectangleValidation = string.Empty;
            else
                result.FrameEdgeRectangleValidation += ",";
            result.FrameEdgeRectangleValidation +=
                "branchBypass1015P=" + result.OrderedBranchNotchBypassCount1015P.ToString(CultureInfo.InvariantCulture) +
                ",rawDebugPieces1015O=off,suppressed=" + unassignedDebugPieces.ToString(CultureInfo.InvariantCulture);
        }

        // Vector-text holes are pruned before hole-like notches are promoted, so pruned holes
        // cannot be promoted.
        if (frameRectangularContainer)
            PruneFrameContainerVectorTextHoles1015L(document, ordered, options, result);

        if (frameRectangularContainer)
            PromoteInternalHoleLikeNotches1015S(document, options, result);

        if (IsGenericIpScProfile1033(parse))
        {
            // Tiny-component false notches are removed before deduplication and spike collapse run
            // on the remaining notches.
            int ipScTinyNotchesRemoved = PruneGenericIpScTinyComponentFalseNotches1035(document, result);
            AppendFrameValidation1015Q(result, "ipscTinyComponentNotchPrune1035=" + ipScTinyNotchesRemoved.ToString(CultureInfo.InvariantCulture));
        }
        // Deduplication runs before spike collapse, so collapse works on unique notches.
        DeduplicateNotches952(document, options, result);
        int hpglSpikesCollapsed1087 = CollapseRecognizedHpglNotchSpikes1087(document);
        AppendFrameValidation1015Q(result, "integratedNotchSpikes1087=" + hpglSpikesCollapsed1087.ToString(CultureInfo.InvariantCulture));
        CaptureDocumentPieceSnapshot1006("AFTER_NOTCH", document, result);
        CaptureDocumentPieceOrderTrace1007("AFTER_NOTCH", document, result);
        // The frame flag is passed in. Container pruning then runs only without a frame container,
        // so the reference piece added here is not pruned in the frame case.
        AddOuterFrameReferencePiece995(document, options, result, frameRectangularContainer);
        if (!frameRectangularContainer)
            PruneRectangularContainerPieces977(document, result);
        else
            result.FrameEdgeRectangleValidation += ",prune977=skip979";

        // Labels are assigned after all pieces exist and before coordinates are normalized.
        AssignHpglNativeLabels1015Q(parse, document, result);

        CaptureDocumentPieceSnapshot1006("FINAL_PRE_NORMALIZE", document, result);
        CaptureDocumentPieceOrderTrace1007("FINAL_PRE_NORMALIZE", document, result);

        // Bounds are read before normalization, so frame bounds become offsets from the document's
        // top-left. For example, a frame at Left 120 with document Left 100 gives a normalized
        // Left of 20; width and height are clamped at zero.
        var isoBounds = GeometryTransformEngine.GetRealDocumentBounds(document);
        if (result.OuterFrameDetected && !result.OuterFrameBounds.IsEmpty && !isoBounds.IsEmpty)
            result.OuterFrameNormalizedBounds = new Rect(result.OuterFrameBounds.Left - isoBounds.Left, result.OuterFrameBounds.Top - isoBounds.Top, Math.Max(0, result.OuterFrameBounds.Width), Math.Max(0, result.OuterFrameBounds.Height));
        // Bounds are refreshed after normalizing so the document reflects its moved geometry.
        NormalizeDocumentToZero(document);
        GeometryTransformEngine.UpdateDocumentBoundsFromRealGeometry(document);
        // The placement area takes the frame only when the normalized frame has positive width and
        // height; otherwise it is left unchanged.
        if (result.OuterFrameDetected && !result.OuterFrameNormalizedBounds.IsEmpty && result.OuterFrameNormalizedBounds.Width > 0 && result.OuterFrameNormalizedBounds.Height > 0)
        {
            document.PlacementArea.OriginX = result.OuterFrameNormalizedBounds.Left;
            document.PlacementArea.OriginY = result.OuterFrameNormalizedBounds.Top;
            document.PlacementArea.WidthMm = result.OuterFrameNormalizedBounds.Width;
            document.PlacementArea.HeightMm = result.OuterFrameNormalizedBounds.Height;
        }

        // Validation diagnostics are gathered last, on the final normalized pieces.
        CollectPieceValidationDiagnostics952(document, result);
        result.Document = document;
        return result;
    }
}
