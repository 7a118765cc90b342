/*
 * Reads an SVG nesting result from disk, links its path elements to the expected pieces, rebuilds
 * one kernel placement per piece, and decides whether the layout can be imported. The result is an
 * ExternalImportPreview660 holding counts, envelope figures, a trace and a Problem text. The
 * builder passes a fixed sequence of gates: matching, timebox, pose reconstruction, envelope
 * comparison against the SVG's own extent, locked-obstacle clearance, kernel hard validation, a
 * boundary re-check, and two repair passes. A repair result is kept only if its envelope still
 * fits. The helpers decide buffered envelope acceptance, measure rectangle gaps to locked
 * obstacles, and format an SVG-versus-kernel bounds diagnostic.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml.Linq;
using PriveVia.Models;

namespace PriveVia.Services
{
    public sealed partial class ExperimentalOpenSourceNestingEngine
    {
            /// <summary>
            /// previewStopwatch660G and previewTimeboxMs660G are handed unchanged to every timebox
            /// check and timeboxed validation, so a single budget covers the whole preview.
            /// lockedObstacleBufferMm792 is used in three places: candidate pose building, buffered
            /// envelope acceptance and obstacle clearance.
            /// </summary>
            private static ExternalImportPreview660 BuildExternalImportPreview660(
                string filePath,
                IReadOnlyList<ExternalExpectedPiece659> expected,
                IReadOnlyList<double> rotations,
                double stripHeightMm,
                Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult>? kernelValidator,
                Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
                Stopwatch? previewStopwatch660G = null,
                int previewTimeboxMs660G = 0,
                IReadOnlyList<DeepNestLockedObstacleRecord790>? lockedObstacles792 = null,
                double lockedObstacleBufferMm792 = 0)
            {
                // FileName falls back to the full path when Path.GetFileName returns null, so the
                // preview always has a displayable name.
                var preview = new ExternalImportPreview660 { FilePath = filePath, FileName = Path.GetFileName(filePath) ?? filePath };
                try
                {
                    // A missing file or malformed XML throws here and is reported through the
                    // catch at the end as the Problem text.
                    XDocument document = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
                    // The scale is computed once from the root and applied to every parsed path,
                    // so all BoundsMm values share one unit and can be unioned and compared.
                    SvgScale659 scale = ComputeSvgScale659(document.Root);
                    var paths = new List<ExternalSvgPath659>();
                    if (document.Root != null)
                    {
                        // Descendants finds path elements at any depth, and the local-name match
                        // ignores case and namespace prefix. Other SVG shape elements are not
                        // read.
                        foreach (XElement element in document.Root.Descendants().Where(e => e.Name.LocalName.Equals("path", StringComparison.OrdinalIgnoreCase)))
                        {
                            ExternalSvgPath659? path = TryParseExternalPath659(element, scale);
                            // Elements the parser rejects are dropped silently, so they count
                            // neither as matched nor as unknown paths.
                            if (path != null) paths.Add(path);
                        }
                    }
                    preview.PathCount = paths.Count;
                    if (paths.Count == 0)
                    {
                        preview.Problem = "nessun path SVG rilevato";
                        return preview;
                    }

                    Rect total = Rect.Empty;
                    // The union of all path bounds is the SVG's own extent; repaired layouts are
                    // later compared against it. Example: paths spanning x 0..100 and 150..300
                    // give a width of 300.
                    foreach (ExternalSvgPath659 path in paths) total = total.IsEmpty ? path.BoundsMm : Rect.Union(total, path.BoundsMm);
                    preview.ExternalEnvelopeWidthMm = total.IsEmpty ? 0 : total.Width;
                    preview.ExternalEnvelopeHeightMm = total.IsEmpty ? 0 : total.Height;

                    List<ExternalPathMatch660> matches = MatchExternalPathsForPreview660(paths, expected, preview);
                    preview.MatchedCount = matches.Count;
                    // An expected piece is missing when no match carries its Id, compared ignoring
                    // case. The ids are then ordered with NaturalPieceKey659.
                    preview.MissingIds = expected.Where(e => !matches.Any(m => string.Equals(m.Expected.Id, e.Id, StringComparison.OrdinalIgnoreCase)))
                        .Select(e => e.Id)
                        .OrderBy(NaturalPieceKey659)
                        .ToList();
                    preview.MissingCount = preview.MissingIds.Count;
                    // Unknown paths are simply the parsed paths minus the number of matches.
                    preview.UnknownPathCount = paths.Count - matches.Count;

                    // Both conditions are needed. If one id were matched twice while another had
                    // no match, MatchedCount could still equal expected.Count, but MissingCount
                    // would be 1.
                    if (preview.MatchedCount != expected.Count || preview.MissingCount != 0)
                    {
                        preview.Problem = $"matching incompleto: matched={preview.MatchedCount}/{expected.Count}, missing={preview.MissingCount}, unknown={preview.UnknownPathCount}";
                        return preview;
                    }

                    // First timebox gate, placed after parsing and matching and before any kernel
                    // work.
                    if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
                    {
                        preview.Problem = $"preview-timebox-after-matching elapsed={previewStopwatch660G?.ElapsedMilliseconds ?? 0}ms limit={previewTimeboxMs660G}ms";
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, preview.Problem);
                        preview.Importable = false;
                        return preview;
                    }

                    // Without both delegates the layout cannot be hard-validated, so the preview
                    // is refused rather than reported as an unchecked layout.
                    if (kernelValidator == null || boundsProvider == null)
                    {
                        preview.Problem = "kernel non disponibile: preview geometrica senza hard validation";
                        preview.Importable = false;
                        return preview;
                    }

                    var placements = new List<ExperimentalKernelPlacement>();
                    int rot0 = 0, rot180 = 0, other = 0, ambiguous = 0;
                    double maxShape = 0;
                    int bufferPoseCorrections = 0;
                    string lastReadback = "-";
                    // Matches are processed by SVG bounds, left edge first and then top edge. This
                    // order fixes the order of placements that validators and repairs receive.
                    foreach (ExternalPathMatch660 match in matches.OrderBy(m => m.Path.BoundsMm.Left).ThenBy(m => m.Path.BoundsMm.Top))
                    {
                        // The timebox is checked again for every piece, so a long reconstruction
                        // stops partway with a precise reason.
                        if (IsDeepNestPreviewTimeboxExpired660G(previewStopwatch660G, previewTimeboxMs660G))
                        {
                            preview.Problem = $"preview-timebox-during-pose-reconstruction elapsed={previewStopwatch660G?.ElapsedMilliseconds ?? 0}ms limit={previewTimeboxMs660G}ms";
                            preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, preview.Problem);
                            preview.Importable = false;
                            return preview;
                        }

                        // Candidate poses are built from the allowed rotations and the obstacle
                        // buffer. One piece with no candidate ends the whole preview.
                        List<ExternalPlacementCandidate660> candidates = BuildPlacementCandidates660(match, rotations, boundsProvider, lockedObstacleBufferMm792);
                        if (candidates.Count == 0)
                        {
                            lastReadback = "nessuna posa candidata per " + match.Expected.Id;
                            preview.Problem = lastReadback;
                            return preview;
                        }

                        // The lowest shape score wins; on a tie, the pose with the smallest
                        // normalized rotation magnitude wins. Example: two candidates scoring 0.4
                        // mm at 0° and 180° keep the 0° pose.
                        ExternalPlacementCandidate660 best = candidates
                            .OrderBy(c => c.ShapeScoreMm)
                            .ThenBy(c => Math.Abs(NormalizeRotationForReport660(c.Placement.RotationDeg)))
                            .First();
                        placements.Add(best.Placement);
                        // maxShape holds the worst best-pose score across all pieces. It is tested
                        // against 30 mm at the end and is not recomputed after repairs.
                        maxShape = Math.Max(maxShape, best.ShapeScoreMm);
                        if (best.BufferPoseCorrectionApplied826) bufferPoseCorrections++;
                        // Rotations are bucketed with a 0.1° tolerance after normalization: 0.05
                        // counts as 0, 179.95 as 180, and 90 as other.
                        double rot = NormalizeRotationForReport660(best.Placement.RotationDeg);
                        if (Math.Abs(rot) < 0.1) rot0++;
                        else if (Math.Abs(rot - 180) < 0.1) rot180++;
                        else other++;
                        // Ambiguity is counted independently of the rotation bucket, so one piece
                        // can add to both counts.
                        if (best.AmbiguousRotation) ambiguous++;
                    }

                    preview.Rotation0Count = rot0;
                    preview.Rotation180Count = rot180;
                    preview.RotationOtherCount = other;
                    preview.AmbiguousRotationCount = ambiguous;
                    preview.MaxShapeScoreMm = maxShape;
                    preview.BufferPoseCorrectionCount826 = bufferPoseCorrections;
                    // Fills the envelope fields of preview (width, height, MinX, MinY) from the
                    // chosen placements. The status below judges those fields.
                    ComputePreviewEnvelope660C(preview, placements, boundsProvider);
                    string originalReconEnvelopeStatus = ValidatePreviewEnvelope660D(preview);
                    bool originalReconEnvelopeAccepted = IsDeepNestPreviewEnvelopeAccepted793(originalReconEnvelopeStatus);
                    string acceptedEnvelopeStatus = originalReconEnvelopeStatus;
                    // A rejected comparison gets a second chance only when a positive buffer is in
                    // use. On success, the helper has already written the ok-buffer-margin-793
                    // status into preview.EnvelopeStatus and into acceptedEnvelopeStatus.
                    if (!originalReconEnvelopeAccepted && TryAcceptDeepNestBufferedEnvelope793(preview, lockedObstacleBufferMm792, out acceptedEnvelopeStatus))
                    {
                        originalReconEnvelopeAccepted = true;
                    }
                    // The trace always records the original status, so a buffered acceptance stays
                    // visible next to the reconstructed size.
                    preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, $"original-envelope:{originalReconEnvelopeStatus};accepted793={(originalReconEnvelopeAccepted ? "si" : "no")};recon={preview.EnvelopeWidthMm:0.###}x{preview.EnvelopeHeightMm:0.###}");
                    if (bufferPoseCorrections > 0)
                    {
                        // The buffer is clamped at zero for the trace, in line with how the buffer
                        // helpers clamp it.
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, $"PATCH826-buffer-pose-neutralized={bufferPoseCorrections}/{placements.Count};buffer={Math.Max(0, lockedObstacleBufferMm792):0.###}mm");
                    }
                    if (!originalReconEnvelopeAccepted)
                    {
                        preview.HardValid = false;
                        preview.Importable = false;
                        // The original status, not the buffered attempt, is appended to the
                        // mismatch reason.
                        preview.Problem = AppendTrace660C("pose-reconstruction-envelope-mismatch", originalReconEnvelopeStatus);
                        return preview;
                    }
                    // Any accepted status other than plain ok is stored again and traced. The
                    // final acceptance test therefore sees the buffer-margin status.
                    if (!string.Equals(originalReconEnvelopeStatus, "ok", StringComparison.OrdinalIgnoreCase))
                    {
                        preview.EnvelopeStatus = acceptedEnvelopeStatus;
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, acceptedEnvelopeStatus);
                    }

                    // Snapshot of the reconstructed envelope. Every repair rollback restores it,
                    // so the preview never reports the envelope of a discarded layout.
                    double reconWidth = preview.EnvelopeWidthMm;
                    double reconHeight = preview.EnvelopeHeightMm;
                    double reconMinX = preview.MinX;
                    double reconMinY = preview.MinY;
                    // CandidatePlacements gets its own clone and is refreshed whenever a repair is
                    // adopted. Repairs below work on separate clones.
                    preview.CandidatePlacements = ClonePlacements660E(placements);
                    // Clearance is checked before kernel validation. Any hit is final, because
                    // neither repair pass below looks at locked obstacles.
                    string lockedClearance792 = ValidateDeepNestLockedObstacleClearance792(placements, boundsProvider, lockedObstacles792, lockedObstacleBufferMm792, out int lockedObstacleHitCount792, out double lockedObstacleMinGap792);
                    preview.LockedObstacleHitCount = lockedObstacleHitCount792;
                    preview.LockedObstacleMinGapMm = lockedObstacleMinGap792;
                    if (lockedObstacleHitCount792 > 0)
                    {
                        preview.HardValid = false;
                        preview.Importable = false;
                        preview.Problem = lockedClearance792;
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, lockedClearance792);
                        return preview;
                    }
                    // The timeboxed validation also returns the residual problem text.
                    // Diagnostics, repairs and the final Problem reuse it.
                    preview.HardValid = ValidateFastPhysical653FinalTimeboxed660G(placements, kernelValidator, previewStopwatch660G, previewTimeboxMs660G, out string problem, out bool localValidationTimedOut660G);
                    if (localValidationTimedOut660G)
                    {
                        preview.HardValid = false;
                        preview.Importable = false;
                        preview.Problem = problem;
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "hard-validation-timeboxed=" + problem);
                        return preview;
                    }
                    string localOutsideProblem771 = "-";
                    bool localOutsideTimedOut771 = false;
                    string localOutsideResult771 = "-";
                    // When the first validation fails, a second pass gets the strip height and the
                    // reconstructed envelope and may accept the layout. There are three outcomes:
                    // it accepts (HardValid set, problem cleared), it times out (refused), or it
                    // only adds its result to the trace and repairs follow.
                    if (!preview.HardValid && TryValidateExternalPreviewIgnoringDynamicOutside771(
                        placements,
                        kernelValidator,
                        boundsProvider,
                        stripHeightMm,
                        preview.MinX,
                        preview.MinY,
                        preview.EnvelopeWidthMm,
                        preview.EnvelopeHeightMm,
                        previewStopwatch660G,
                        previewTimeboxMs660G,
                        out localOutsideProblem771,
                        out localOutsideTimedOut771,
                        out localOutsideResult771))
                    {
                        preview.HardValid = true;
                        problem = "-";
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "PATCH771-boundary-zero-tolerated:" + localOutsideResult771);
                    }
                    else if (!preview.HardValid && localOutsideTimedOut771)
                    {
                        preview.HardValid = false;
                        preview.Importable = false;
                        preview.Problem = localOutsideProblem771;
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "PATCH771-boundary-validation-timeboxed=" + localOutsideProblem771);
                        return preview;
                    }
                    else if (!preview.HardValid && !string.IsNullOrWhiteSpace(localOutsideResult771) && localOutsideResult771 != "-")
                    {
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "PATCH771-boundary-check:" + localOutsideResult771);
                    }

                    // Repair phase, entered only when every validation so far has rejected the
                    // layout.
                    if (!preview.HardValid)
                    {
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "residual-before=" + problem);
                        // The roundtrip diagnostic only feeds the trace and never changes
                        // placements.
                        string roundtripDiag660K = BuildDeepNestRoundtripDiagnostic660K(matches, placements, boundsProvider, problem);
                        preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "roundtrip-660K=" + roundtripDiag660K);

                        // PATCH 660M: prima riparazione locale di micro-separazione; dopo di essa, 660J resta disponibile.
                        List<ExperimentalKernelPlacement> microPlacements = ClonePlacements660E(placements);
                        // Micro-separation works on a clone, so a failed or envelope-breaking
                        // attempt leaves placements as reconstructed.
                        if (TryDeepNestMicroSeparationRepair660M(
                            microPlacements,
                            kernelValidator,
                            boundsProvider,
                            stripHeightMm,
                            preview.ExternalEnvelopeWidthMm,
                            preview.ExternalEnvelopeHeightMm,
                            problem,
                            previewStopwatch660G,
                            previewTimeboxMs660G,
                            out int microRepairCount,
                            out string microReadback))
                        {
                            // The repaired layout is measured and compared with the SVG's own
                            // envelope. Only an ok status lets it replace placements.
                            ComputePlacementEnvelope660E(microPlacements, boundsProvider, out double mWidth, out double mHeight, out double mMinX, out double mMinY);
                            string microEnvelopeStatus = CheckTargetedRepairEnvelope660F(preview.ExternalEnvelopeWidthMm, preview.ExternalEnvelopeHeightMm, mWidth, mHeight, out double mdw, out double mdh);
                            preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, $"local-first-micro-separation-repair-660M:{microReadback};recon={mWidth:0.###}x{mHeight:0.###};env={microEnvelopeStatus}");
                            if (string.Equals(microEnvelopeStatus, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                placements = microPlacements;
                                preview.CandidatePlacements = ClonePlacements660E(placements);
                                preview.MicroRepairCount += microRepairCount;
                                preview.EnvelopeWidthMm = mWidth;
                                preview.EnvelopeHeightMm = mHeight;
                                preview.MinX = mMinX;
                                preview.MinY = mMinY;
                                preview.EnvelopeDeltaWidthMm = mdw;
                                preview.EnvelopeDeltaHeightMm = mdh;
                                preview.EnvelopeStatus = microEnvelopeStatus;
                                // The adopted layout is re-validated with the final check that
                                // takes no stopwatch, so this call is not cut short by the
                                // timebox.
                                preview.HardValid = ValidateFastPhysical653Final(placements, kernelValidator, out problem);
                            }
                            else
                            {
                                // Rollback restores the envelope snapshot.
                                // ValidatePreviewEnvelope660D is called only for its effect on
                                // preview, since its return value is discarded.
                                preview.EnvelopeWidthMm = reconWidth;
                                preview.EnvelopeHeightMm = reconHeight;
                                preview.MinX = reconMinX;
                                preview.MinY = reconMinY;
                                ValidatePreviewEnvelope660D(preview);
                                preview.HardValid = false;
                                // The rollback reason is appended to problem, so the final Problem
                                // explains both the residual fault and the rejected repair.
                                problem = AppendTrace660C(problem, "local-first-micro-separation-rollback-envelope=" + microEnvelopeStatus);
                            }
                        }
                        else
                        {
                            preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "local-first-micro-separation-failed-660M:" + microReadback);
                        }

                        // PATCH 660M/660N: riparazione globale di rilassamento angolo scelta per severità.
                        if (!preview.HardValid)
                        {
                            // The clone is needed because a micro attempt that failed or was
                            // rolled back may have changed microPlacements. If the micro result
                            // was adopted but is still invalid, this clone starts from the adopted
                            // layout.
                            microPlacements = ClonePlacements660E(placements);
                        }
                        if (!preview.HardValid)
                        {
                            // The global relax repair runs on that fresh clone with the same
                            // envelope targets and timebox as the micro pass.
                            if (TryGlobalDeepNestRelaxRepair660I(
                            microPlacements,
                            kernelValidator,
                            boundsProvider,
                            stripHeightMm,
                            preview.ExternalEnvelopeWidthMm,
                            preview.ExternalEnvelopeHeightMm,
                            previewStopwatch660G,
                            previewTimeboxMs660G,
                            out microRepairCount,
                            out microReadback))
                        {
                            ComputePlacementEnvelope660E(microPlacements, boundsProvider, out double mWidth, out double mHeight, out double mMinX, out double mMinY);
                            string microEnvelopeStatus = CheckTargetedRepairEnvelope660F(preview.ExternalEnvelopeWidthMm, preview.ExternalEnvelopeHeightMm, mWidth, mHeight, out double mdw, out double mdh);
                            preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, $"severity-guided-relax-repair-660J:{microReadback};recon={mWidth:0.###}x{mHeight:0.###};env={microEnvelopeStatus}");
                            if (string.Equals(microEnvelopeStatus, "ok", StringComparison.OrdinalIgnoreCase))
                            {
                                placements = microPlacements;
                                preview.CandidatePlacements = ClonePlacements660E(placements);
                                preview.MicroRepairCount += microRepairCount;
                                preview.EnvelopeWidthMm = mWidth;
                                preview.EnvelopeHeightMm = mHeight;
                                preview.MinX = mMinX;
                                preview.MinY = mMinY;
                                preview.EnvelopeDeltaWidthMm = mdw;
                                preview.EnvelopeDeltaHeightMm = mdh;
                                preview.EnvelopeStatus = microEnvelopeStatus;
                                // As with the micro pass, adoption is followed by an untimed final
                                // validation that decides HardValid.
                                preview.HardValid = ValidateFastPhysical653Final(placements, kernelValidator, out problem);
                            }
                            else
                            {
                                preview.EnvelopeWidthMm = reconWidth;
                                preview.EnvelopeHeightMm = reconHeight;
                                preview.MinX = reconMinX;
                                preview.MinY = reconMinY;
                                ValidatePreviewEnvelope660D(preview);
                                preview.HardValid = false;
                                // The rollback reason is added to problem in the same way as the
                                // micro rollback.
                                problem = AppendTrace660C(problem, "global-relax-rollback-envelope=" + microEnvelopeStatus);
                            }
                        }
                        else
                        {
                            // When the relax repair fails, the envelope fields go back to the
                            // reconstruction snapshot before the refusal below.
                            preview.MicroRepairTrace = AppendTrace660C(preview.MicroRepairTrace, "severity-guided-relax-failed-660J:" + microReadback);
                            preview.EnvelopeWidthMm = reconWidth;
                            preview.EnvelopeHeightMm = reconHeight;
                            preview.MinX = reconMinX;
                            preview.MinY = reconMinY;
                            ValidatePreviewEnvelope660D(preview);
                        }
                        }
                        // A layout still invalid after both passes is refused with the accumulated
                        // problem text.
                        if (!preview.HardValid)
                        {
                            preview.Problem = problem;
                            preview.Importable = false;
                            return preview;
                        }
                    }

                    // From here, EnvelopeStatus is either the status accepted before repairs or
                    // the ok written by an adopted repair.
                    preview.Problem = preview.HardValid ? "-" : problem;
                    // Last envelope gate: a status that is neither ok nor a buffer-margin status
                    // clears both flags and is appended to Problem.
                    if (!IsDeepNestPreviewEnvelopeAccepted793(preview.EnvelopeStatus))
                    {
                        preview.Importable = false;
                        preview.HardValid = false;
                        preview.Problem = AppendTrace660C(preview.Problem, preview.EnvelopeStatus);
                    }
                    // Every condition must hold. The height tolerance is 1 mm: with a 1600 mm
                    // strip, 1600.8 passes and 1601.2 fails. The shape score limit is 30 mm.
                    preview.Importable = preview.HardValid
                        && preview.MatchedCount == expected.Count
                        && preview.MissingCount == 0
                        && preview.EnvelopeHeightMm <= stripHeightMm + 1.0
                        && IsDeepNestPreviewEnvelopeAccepted793(preview.EnvelopeStatus)
                        && maxShape <= 30.0;
                    // Replaces Problem whenever the layout is hard-valid but the shape score
                    // exceeds 30 mm, even if the height limit failed too.
                    if (!preview.Importable && preview.HardValid && maxShape > 30.0)
                    {
                        preview.Problem = $"shape-score alto={maxShape:0.###}mm: probabile rotazione/scala non ricostruita con sicurezza";
                    }
                }
                catch (Exception ex)
                {
                    // An exception anywhere in the try, including in delegates and helpers,
                    // becomes the sanitized type name and message. Fields set before the throw
                    // keep their values.
                    preview.Problem = SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message);
                }

                return preview;
            }

        /// <summary>
        /// Accepts plain ok or any status carrying the ok-buffer-margin-793 prefix, ignoring case.
        /// Null or blank is rejected.
        /// </summary>
        private static bool IsDeepNestPreviewEnvelopeAccepted793(string status)
        {
            if (string.IsNullOrWhiteSpace(status)) return false;
            return string.Equals(status, "ok", StringComparison.OrdinalIgnoreCase) ||
                   status.StartsWith("ok-buffer-margin-793", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tolerates an envelope mismatch only when a positive buffer is in use and both deltas
        /// stay within buffer + 2.5 mm. On success the status is written back into preview.
        /// </summary>
        private static bool TryAcceptDeepNestBufferedEnvelope793(ExternalImportPreview660 preview, double bufferMm, out string acceptedStatus)
        {
            // acceptedStatus is always assigned: the current status on rejection, or not-computed
            // when preview is null.
            acceptedStatus = preview?.EnvelopeStatus ?? "not-computed";
            if (preview == null) return false;
            double requestedBuffer = Math.Max(0, bufferMm);
            // A zero or negative buffer (clamped to 0) disables the margin, so a plain mismatch
            // stays rejected.
            if (requestedBuffer <= 0.0001) return false;

            double dw = Math.Abs(preview.EnvelopeDeltaWidthMm);
            double dh = Math.Abs(preview.EnvelopeDeltaHeightMm);
            // Il buffer tecnico può dilatare l'inviluppo: si accetta un margine controllato buffer+2.5mm.
            double allowedDelta = requestedBuffer + 2.5;
            // NaN or infinite deltas are rejected. Example: buffer 2 gives a limit of 4.5; dW 3.1
            // with dH 0.4 is accepted, while dW 4.6 is not.
            if (!IsFinite658(dw) || !IsFinite658(dh) || dw > allowedDelta || dh > allowedDelta)
            {
                return false;
            }

            // Formatted with the invariant culture so the numbers always use a decimal point. The
            // prefix is exactly what IsDeepNestPreviewEnvelopeAccepted793 recognises.
            acceptedStatus = "ok-buffer-margin-793:dW=" + dw.ToString("0.###", CultureInfo.InvariantCulture)
                             + "/dH=" + dh.ToString("0.###", CultureInfo.InvariantCulture)
                             + "/limit=" + allowedDelta.ToString("0.###", CultureInfo.InvariantCulture);
            preview.EnvelopeStatus = acceptedStatus;
            return true;
        }

        /// <summary>
        /// Measures every placement against every locked obstacle using bounding rectangles and
        /// counts pairs closer than the buffer. It returns a summary string, with the hit count and
        /// smallest gap as outputs.
        /// </summary>
        private static string ValidateDeepNestLockedObstacleClearance792(
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
            IReadOnlyList<DeepNestLockedObstacleRecord790>? lockedObstacles,
            double bufferMm,
            out int hitCount,
            out double minGapMm)
        {
            hitCount = 0;
            minGapMm = double.PositiveInfinity;
            // The same result is returned when placements or boundsProvider is null. minGapMm then
            // stays positive infinity, and the caller stores it as is.
            if (placements == null || boundsProvider == null || lockedObstacles == null || lockedObstacles.Count <= 0)
            {
                return "locked-obstacles=0";
            }

            double required = Math.Max(0, bufferMm);
            var samples = new List<string>();
            foreach (ExperimentalKernelPlacement placement in placements)
            {
                if (placement?.Piece == null) continue;
                Rect subject = boundsProvider(placement);
                // Placements and obstacles with empty or zero-size bounds are skipped and never
                // affect minGapMm.
                if (subject.IsEmpty || subject.Width <= 0 || subject.Height <= 0) continue;
                foreach (DeepNestLockedObstacleRecord790 obstacle in lockedObstacles)
                {
                    Rect fixedBounds = obstacle.Bounds;
                    if (fixedBounds.IsEmpty || fixedBounds.Width <= 0 || fixedBounds.Height <= 0) continue;
                    // The gap is between bounding rectangles, not exact outlines, so irregular
                    // shapes can be flagged while their real outlines are farther apart.
                    double gap = DistanceBetweenRects792(subject, fixedBounds);
                    minGapMm = Math.Min(minGapMm, gap);
                    // With no buffer, only touching or overlapping counts (gap ≤ 1e-6). Otherwise
                    // the gap must reach the buffer within 1e-6: with buffer 3, a gap of 2.9999995
                    // passes and 2.9 is a hit.
                    bool hit = required <= 0.000001 ? gap <= 0.000001 : gap + 0.000001 < required;
                    if (hit)
                    {
                        // Hits count pairs, so one piece near two obstacles adds 2.
                        hitCount++;
                        // At most 8 samples are kept to bound the string length; hitCount still
                        // counts every pair.
                        if (samples.Count < 8)
                        {
                            samples.Add((placement.Piece.Name ?? "-") + "<->" + obstacle.Id + ":gap=" + gap.ToString("0.###", CultureInfo.InvariantCulture) + "/req=" + required.ToString("0.###", CultureInfo.InvariantCulture));
                        }
                    }
                }
            }

            if (hitCount <= 0)
            {
                // With no hits, min-gap prints - when no valid pair was measured.
                return "locked-obstacle-hit=no,count=" + (lockedObstacles?.Count ?? 0).ToString(CultureInfo.InvariantCulture)
                       + ",min-gap=" + (double.IsFinite(minGapMm) ? minGapMm.ToString("0.###", CultureInfo.InvariantCulture) : "-")
                       + ",buffer=" + required.ToString("0.###", CultureInfo.InvariantCulture);
            }

            return "locked-obstacle-hit=si,count=" + hitCount.ToString(CultureInfo.InvariantCulture)
                   + ",obstacles=" + (lockedObstacles?.Count ?? 0).ToString(CultureInfo.InvariantCulture)
                   + ",min-gap=" + (double.IsFinite(minGapMm) ? minGapMm.ToString("0.###", CultureInfo.InvariantCulture) : "-")
                   + ",buffer=" + required.ToString("0.###", CultureInfo.InvariantCulture)
                   + ",samples=" + string.Join("~", samples);
        }

        /// <summary>
        /// Returns the shortest distance between two rectangles. Overlapping or touching rectangles
        /// give 0, rectangles separated on one axis give that axis gap, and diagonal separation
        /// gives the Euclidean gap.
        /// </summary>
        private static double DistanceBetweenRects792(Rect a, Rect b)
        {
            double dx = 0;
            if (a.Right < b.Left) dx = b.Left - a.Right;
            else if (b.Right < a.Left) dx = a.Left - b.Right;

            double dy = 0;
            if (a.Bottom < b.Top) dy = b.Top - a.Bottom;
            else if (b.Bottom < a.Top) dy = a.Top - b.Bottom;

            // dx and dy are never negative. Example: a.Right 10, b.Left 13, a.Bottom 5, b.Top 9
            // gives dx 3, dy 4, and a distance of 5.
            if (dx <= 0 && dy <= 0) return 0.0;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Compares, for each placed piece, its kernel bounds with its SVG path bounds and the SVG
        /// bounds with the expected piece size. It reports the largest deltas with their piece ids,
        /// followed by a residual pair diagnostic.
        /// </summary>
        private static string BuildDeepNestRoundtripDiagnostic660K(
            IReadOnlyList<ExternalPathMatch660> matches,
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            Func<ExperimentalKernelPlacement, Rect>? boundsProvider,
            string residualProblem)
        {
            try
            {
                if (matches == null || placements == null || boundsProvider == null)
                {
                    return "input-non-disponibile";
                }

                // Keyed by expected Id, ignoring case. When an id is matched more than once, only
                // the first match is used.
                Dictionary<string, ExternalPathMatch660> bySvgId = matches
                    .Where(m => m != null && m.Expected != null && !string.IsNullOrWhiteSpace(m.Expected.Id))
                    .GroupBy(m => m.Expected.Id, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

                double maxDelta = 0.0;
                double maxSvgKernelSize = 0.0;
                double maxSvgPieceSize = 0.0;
                string maxPosId = "-";
                string maxSizeId = "-";
                string maxExpectedId = "-";
                int compared = 0;

                foreach (ExperimentalKernelPlacement placement in placements)
                {
                    if (placement == null || placement.Piece == null) continue;
                    string pieceId = placement.Piece.Name ?? string.Empty;
                    if (string.IsNullOrWhiteSpace(pieceId)) continue;
                    // Placements whose piece name has no matching expected id are skipped and not
                    // counted in compared.
                    if (!bySvgId.TryGetValue(pieceId, out ExternalPathMatch660 match)) continue;

                    Rect kernel = boundsProvider(placement);
                    Rect svg = match.Path.BoundsMm;
                    if (kernel.IsEmpty || svg.IsEmpty) continue;

                    compared++;
                    // posDelta combines the four edge differences, sizeDelta compares width and
                    // height, and pieceDelta compares SVG bounds with the expected WidthMm and
                    // HeightMm.
                    double posDelta = MaxAbs660K(
                        kernel.Left - svg.Left,
                        kernel.Top - svg.Top,
                        kernel.Right - svg.Right,
                        kernel.Bottom - svg.Bottom);
                    double sizeDelta = Math.Max(Math.Abs(kernel.Width - svg.Width), Math.Abs(kernel.Height - svg.Height));
                    double pieceDelta = Math.Max(Math.Abs(match.Path.BoundsMm.Width - match.Expected.WidthMm), Math.Abs(match.Path.BoundsMm.Height - match.Expected.HeightMm));

                    // Strict comparisons keep the first piece on ties. If every delta is zero, the
                    // ids stay -.
                    if (posDelta > maxDelta) { maxDelta = posDelta; maxPosId = pieceId; }
                    if (sizeDelta > maxSvgKernelSize) { maxSvgKernelSize = sizeDelta; maxSizeId = pieceId; }
                    if (pieceDelta > maxSvgPieceSize) { maxSvgPieceSize = pieceDelta; maxExpectedId = pieceId; }
                }

                // The pair diagnostic receives the residual problem text and the same id map, and
                // is appended as the final part of the result.
                string pairDiagnostic = BuildResidualPairDiagnostic660K(residualProblem, placements, boundsProvider, bySvgId);
                return $"compared={compared},svg-kernel-max-pos-delta={maxDelta:0.###}@{maxPosId}," +
                       $"svg-kernel-max-size-delta={maxSvgKernelSize:0.###}@{maxSizeId}," +
                       $"source-svg-max-size-delta={maxSvgPieceSize:0.###}@{maxExpectedId}," +
                       pairDiagnostic;
            }
            catch (Exception ex)
            {
                // Any exception is turned into a diagnostic-failed string, so building the trace
                // never breaks the preview.
                return "diagnostic-failed:" + SanitizeDiagnosticText658(ex.GetType().Name + ": " + ex.Message);
            }
        }

    }
}
