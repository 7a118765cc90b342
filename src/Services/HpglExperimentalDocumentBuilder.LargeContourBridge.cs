/*
 * Finds long open contours whose two ends sit 10 to 25 mm apart and pairs each with a short nearby
 * path that could fill that gap. All three stages use the same candidate filter. The first stage
 * only logs every nearby pairing with its fit tests. The second builds trial closed outlines and
 * checks uniqueness, closure, crossings and area change, leaving the paths untouched. The third
 * runs the same checks and, when they pass, appends the bridge points to the target in place and
 * removes the bridge from the list. Every outcome is reported through counters and diagnostic
 * strings on the build result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class HpglExperimentalDocumentBuilder
{
/// <summary>
/// Pure diagnostics: every other path with an endpoint within 25 mm of a qualifying target is
/// counted and logged, whether or not it fits, and nothing in paths is changed.
/// </summary>
private static void AnalyzeLargeOpenContourBridgeCandidates1010(
List<HpglExperimentalRawPath> paths,
HpglExperimentalImportOptions options,
HpglExperimentalDocumentBuildResult result)
{
if (paths == null || result == null)
{
return;
}

double tol = Math.Max(0.001, options?.CloseToleranceMm ?? 0.05);

for (int targetIndex = 0; targetIndex < paths.Count; targetIndex++)
{
HpglExperimentalRawPath target = paths[targetIndex];
// A target needs at least three points, because a two-point path has no interior vertex to shape a
// contour.
if (target?.Points == null || target.Points.Count < 3)
{
continue;
}

Point tStart = target.Points[0];
Point tEnd = target.Points[target.Points.Count - 1];
// The gap is the straight distance between first and last point. For example, a gap of 12 mm on an
// 800 mm path qualifies, while a gap of 8 mm or a 400 mm path is skipped.
double targetGap = Distance(tStart, tEnd);
double targetLength = PathLength(target.Points);

// Per il bridge lungo prendo solo gap da 10 a 25 mm.
if (targetGap <= tol || targetGap < 10.0 || targetGap > 25.0 || targetLength < 500.0)
{
continue;
}

// Every other path is tried as a bridge, so one short path can be logged against several targets.
for (int bridgeIndex = 0; bridgeIndex < paths.Count; bridgeIndex++)
{
if (bridgeIndex == targetIndex)
{
continue;
}

HpglExperimentalRawPath bridge = paths[bridgeIndex];
if (bridge?.Points == null || bridge.Points.Count < 2)
{
continue;
}

Point bStart = bridge.Points[0];
Point bEnd = bridge.Points[bridge.Points.Count - 1];

// These are the four endpoint distances: start1 is target start to bridge start, start2 is target
// start to bridge end, end1 is target end to bridge start, and end2 is target end to bridge end.
double dStart1 = Distance(tStart, bStart);
double dStart2 = Distance(tStart, bEnd);
double dEnd1 = Distance(tEnd, bStart);
double dEnd2 = Distance(tEnd, bEnd);

double minAll = Math.Min(
Math.Min(dStart1, dStart2),
Math.Min(dEnd1, dEnd2));

// Troppo lontano dal target: non considerare.
if (minAll > 25.0)
{
continue;
}

// The orientation with the smaller summed attachment wins. For example, start1=1 and end2=20 give
// 21, while start2=2 and end1=3 give 5, so reverse is chosen with attachFirst=2 and attachLast=3.
// A tie keeps forward.
double sum_forward = dStart1 + dEnd2;
double sum_reverse = dStart2 + dEnd1;
bool reverse = sum_reverse < sum_forward;

double attachFirst = reverse ? dStart2 : dStart1;
double attachLast = reverse ? dEnd1 : dEnd2;

Point bridgeAlignedStart = reverse ? bEnd : bStart;
Point bridgeAlignedEnd = reverse ? bStart : bEnd;

string orientation = reverse ? "reverse" : "forward";

double bridgeLength = PathLength(bridge.Points);
// A fit needs both ends within 6 mm, at most 6 points, and a bridge length between 0.9 and 2 times
// the gap. For a 15 mm gap that length range is 13.5 to 30 mm.
bool touchesBoth = attachFirst <= 6.0 && attachLast <= 6.0;
bool smallPointCount = bridge.Points.Count <= 6;
bool plausibleLength = bridgeLength >= targetGap * 0.90 &&
bridgeLength <= targetGap * 2.00;

bool fits = touchesBoth && smallPointCount && plausibleLength;

double incomingDeviation = double.NaN;
double outgoingDeviation = double.NaN;

if (target.Points.Count >= 2 && bridge.Points.Count >= 2)
{
// At each junction, vectors are built from an endpoint and its adjacent vertex on both the target
// and the aligned bridge, then compared by AngleBetweenVectors1002 to report how sharply the
// bridge meets the contour.
Point tBefore = target.Points[1];
Point tAfter = target.Points[target.Points.Count - 2];

Point bBeforeOld = reverse ? bridge.Points[bridge.Points.Count - 2] : bridge.Points[1];
Point bAfterOld = reverse ? bridge.Points[1] : bridge.Points[bridge.Points.Count - 2];

Vector incomingDir = new Vector(bridgeAlignedStart.X - bBeforeOld.X, bridgeAlignedStart.Y - bBeforeOld.Y);
Vector incomingTargetDir = new Vector(tBefore.X - tStart.X, tBefore.Y - tStart.Y);

Vector outgoingDir = new Vector(tEnd.X - tAfter.X, tEnd.Y - tAfter.Y);
Vector outgoingBridgeDir = new Vector(bAfterOld.X - bridgeAlignedEnd.X, bAfterOld.Y - bridgeAlignedEnd.Y);

incomingDeviation = AngleBetweenVectors1002(incomingDir, incomingTargetDir);
outgoingDeviation = AngleBetweenVectors1002(outgoingDir, outgoingBridgeDir);
}

// The candidate count includes unfit pairs, so it is always at least the fit count.
result.LargeOpenBridgeCandidateCount1010++;
if (fits)
{
result.LargeOpenBridgeFitCount1010++;
}

// Numbers are written with the invariant culture so the log reads the same on any locale.
// wouldClose simply repeats fits.
result.LargeOpenBridgeDiagnostics1010.Add(
"TARGET=" + targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", BRIDGE=" + bridgeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", targetGap=" + targetGap.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", bridgePoints=" + bridge.Points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", bridgeLength=" + bridgeLength.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", orientation=" + orientation +
", attachFirst=" + attachFirst.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", attachLast=" + attachLast.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", incomingDeviation=" + (double.IsNaN(incomingDeviation) ? "n/a" : incomingDeviation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)) +
", outgoingDeviation=" + (double.IsNaN(outgoingDeviation) ? "n/a" : outgoingDeviation.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)) +
", touchesBoth=" + (touchesBoth ? "si" : "no") +
", smallPointCount=" + (smallPointCount ? "si" : "no") +
", plausibleLength=" + (plausibleLength ? "si" : "no") +
", fits=" + (fits ? "YES" : "NO") +
", wouldClose=" + (fits ? "YES" : "NO"));
}
}
}

// Ponte A bridge lungo: diagnostica PURA, zero mutazioni.
// - NON muta paths, non rimuove bridge, non aggiunge punti a target;
// - produce solo contatori e diagnostiche.
private static void PreviewLargeOpenContourBridgeMerge1011A(
List<HpglExperimentalRawPath> paths,
HpglExperimentalImportOptions options,
HpglExperimentalDocumentBuildResult result)
{
if (paths == null || result == null)
{
return;
}

double closeTol = Math.Max(0.001, options?.CloseToleranceMm ?? 0.05);

// Counts how many fitting targets each bridge index was matched with. A bridge matched by two
// targets gets a count of 2 and is rejected for both.
Dictionary<int, int> bridgeUsageCount =
new Dictionary<int, int>();

// Pairings are collected first and judged in a second loop, because uniqueness can only be known
// after every target has been scanned.
List<(int targetIndex,
int bridgeIndex,
bool reverse,
double targetGap,
double attachFirst,
double attachLast)> combos =
new List<(int, int, bool, double, double, double)>();

for (int targetIndex = 0; targetIndex < paths.Count; targetIndex++)
{
HpglExperimentalRawPath target = paths[targetIndex];
if (target?.Points == null || target.Points.Count < 3)
{
continue;
}

Point tStart = target.Points[0];
Point tEnd = target.Points[target.Points.Count - 1];
double targetGap = Distance(tStart, tEnd);
double targetLength = PathLength(target.Points);

// This is the same target filter as the analysis stage. Here, unfit candidates are dropped
// silently instead of logged.
if (targetGap <= closeTol ||
targetGap < 10.0 ||
targetGap > 25.0 ||
targetLength < 500.0)
{
continue;
}

for (int bridgeIndex = 0; bridgeIndex < paths.Count; bridgeIndex++)
{
if (bridgeIndex == targetIndex)
{
continue;
}

HpglExperimentalRawPath bridge = paths[bridgeIndex];
if (bridge?.Points == null || bridge.Points.Count < 2)
{
continue;
}

Point bStart = bridge.Points[0];
Point bEnd = bridge.Points[bridge.Points.Count - 1];

double dStart1 = Distance(tStart, bStart);
double dStart2 = Distance(tStart, bEnd);
double dEnd1 = Distance(tEnd, bStart);
double dEnd2 = Distance(tEnd, bEnd);

double bestAttach =
Math.Min(
Math.Min(dStart1, dStart2),
Math.Min(dEnd1, dEnd2));

if (bestAttach > 25.0)
{
continue;
}

double forward = dStart1 + dEnd2;
double reverseScore = dStart2 + dEnd1;
bool reverse = reverseScore < forward;

double attachFirst = reverse ? dStart2 : dStart1;
double attachLast = reverse ? dEnd1 : dEnd2;

double bridgeLength = PathLength(bridge.Points);

bool fits = attachFirst <= 6.0 &&
attachLast <= 6.0 &&
bridge.Points.Count <= 6 &&
bridgeLength >= targetGap * 0.90 &&
bridgeLength <= targetGap * 2.00;

if (!fits)
{
continue;
}

combos.Add((targetIndex, bridgeIndex, reverse, targetGap, attachFirst, attachLast));
bridgeUsageCount[bridgeIndex] = bridgeUsageCount.TryGetValue(bridgeIndex, out int used) ? used + 1 : 1;
}
}

foreach (var combo in combos)
{
HpglExperimentalRawPath target = paths[combo.targetIndex];
HpglExperimentalRawPath bridge = paths[combo.bridgeIndex];
if (target?.Points == null || bridge?.Points == null)
{
continue;
}

// The baseline closes the target with a straight segment back to its first point. The bridged
// outline is compared against it.
List<Point> directClosed = new List<Point>(target.Points);
AddPointIfDifferent949(directClosed, directClosed[0]);

List<Point> bridgeClosed = new List<Point>(target.Points);
// When reverse is true, the target end lies near the bridge start, so the bridge is walked in
// stored order and arrives near the target start. When forward, the target end lies near the
// bridge end, so the bridge is walked backwards.
IEnumerable<Point> bridgePoints = combo.reverse
? bridge.Points
: bridge.Points.AsEnumerable().Reverse();

foreach (Point p in bridgePoints)
{
AddPointIfDifferent949(bridgeClosed, p);
}

// Appending the first point again closes the bridged outline. The closure check below then
// measures from this appended point.
AddPointIfDifferent949(bridgeClosed, bridgeClosed[0]);

int crossingsDirect = CountSelfIntersections1011A(directClosed);
int crossingsBridge = CountSelfIntersections1011A(bridgeClosed);

double areaDirect = Math.Abs(SignedArea(directClosed));
double areaBridge = Math.Abs(SignedArea(bridgeClosed));
// The area change is relative to the baseline. For example, a baseline of 1000 and a bridged area
// of 1008 give 0.8 %, which passes the 1 % limit. A near-zero baseline gives 0 % when both areas
// are near zero and 100 % otherwise.
double areaDeltaPct = areaDirect <= 0.000001
? (areaBridge <= 0.000001 ? 0.0 : 100.0)
: Math.Abs(areaBridge - areaDirect) / areaDirect * 100.0;

double closureGapAfter = bridgeClosed.Count < 2
? double.PositiveInfinity
: Distance(bridgeClosed[0], bridgeClosed[bridgeClosed.Count - 1]);

bool uniqueBridge = bridgeUsageCount.TryGetValue(combo.bridgeIndex, out int usage) && usage == 1;
bool closed = closureGapAfter <= 0.000001;
// A crossing count passes when the bridged outline has none or fewer than the baseline. For
// example, 2 becoming 1 passes, while 0 becoming 1 fails.
bool noNewCrossing = crossingsBridge == 0 || crossingsBridge < crossingsDirect;
bool areaCoherent = areaDeltaPct <= 1.0;
bool accepted = uniqueBridge && closed && noNewCrossing && areaCoherent;

// Each collected pairing is counted once, as either valid or rejected. Nothing is removed, so the
// usage counts stay as collected.
result.BridgePreviewCount1011A++;

if (accepted)
{
result.BridgePreviewValidCount1011A++;
}
else
{
result.BridgePreviewRejectedCount1011A++;
}

result.BridgePreviewDiagnostics1011A.Add(
"TARGET=" + combo.targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", BRIDGE=" + combo.bridgeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", orientation=" + (combo.reverse ? "reverse" : "forward") +
", pointsBefore=" + target.Points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", bridgePoints=" + bridge.Points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", pointsAfter=" + bridgeClosed.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", targetGap=" + combo.targetGap.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", attachFirst=" + combo.attachFirst.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", attachLast=" + combo.attachLast.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", closureGapAfter=" + closureGapAfter.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", crossingsDirect=" + crossingsDirect.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", crossingsBridge=" + crossingsBridge.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", areaDirect=" + areaDirect.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", areaBridge=" + areaBridge.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", areaDeltaPct=" + areaDeltaPct.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
", uniqueBridge=" + (uniqueBridge ? "si" : "no") +
", closed=" + (closed ? "si" : "no") +
", noNewCrossing=" + (noNewCrossing ? "si" : "no") +
", areaCoherent=" + (areaCoherent ? "si" : "no") +
", bridgeConsumedPreview=si, acceptedPreview=" + (accepted ? "YES" : "NO"));
}
}

// Ponte B bridge lungo: applica la fusione target + bridge solo se la
// chiusura risulta coerente (bridge univoco, chiuso, nessun nuovo incrocio,
// area stabile, nessun segmento nullo); altrimenti rollback.
private static void ApplyLargeOpenContourBridgeMerge1011B(
List<HpglExperimentalRawPath> paths,
HpglExperimentalImportOptions options,
HpglExperimentalDocumentBuildResult result)
{
if (paths == null || result == null)
{
return;
}

// The close tolerance is derived the same way as in the analysis stage. Here it also decides below
// whether a target is still open.
double closeTol = Math.Max(0.001, options?.CloseToleranceMm ?? 0.05);

List<(HpglExperimentalRawPath target,
HpglExperimentalRawPath bridge,
int targetIndex,
int bridgeIndex,
bool reverse,
double targetGap,
double attachFirst,
double attachLast)> combos =
new List<(HpglExperimentalRawPath, HpglExperimentalRawPath, int, int, bool, double, double, double)>();

// Usage is keyed by path object rather than index, because bridges are removed from paths during
// the commit loop and the indexes shift.
Dictionary<HpglExperimentalRawPath, int> bridgeUsageCount =
new Dictionary<HpglExperimentalRawPath, int>();

for (int targetIndex = 0; targetIndex < paths.Count; targetIndex++)
{
HpglExperimentalRawPath target = paths[targetIndex];
if (target?.Points == null || target.Points.Count < 3)
{
continue;
}

Point tStart = target.Points[0];
Point tEnd = target.Points[target.Points.Count - 1];
double targetGap = Distance(tStart, tEnd);
double targetLength = PathLength(target.Points);

if (targetGap <= closeTol ||
targetGap < 10.0 ||
targetGap > 25.0 ||
targetLength < 500.0)
{
continue;
}

for (int bridgeIndex = 0; bridgeIndex < paths.Count; bridgeIndex++)
{
if (bridgeIndex == targetIndex)
{
continue;
}

HpglExperimentalRawPath bridge = paths[bridgeIndex];
// Unlike the preview, this stage also requires CanStitchSameLayer949, so its candidate set can be
// smaller than the preview's.
if (bridge?.Points == null || bridge.Points.Count < 2 || !CanStitchSameLayer949(target, bridge))
{
continue;
}

Point bStart = bridge.Points[0];
Point bEnd = bridge.Points[bridge.Points.Count - 1];

double dStart1 = Distance(tStart, bStart);
double dStart2 = Distance(tStart, bEnd);
double dEnd1 = Distance(tEnd, bStart);
double dEnd2 = Distance(tEnd, bEnd);

double bestAttach =
Math.Min(
Math.Min(dStart1, dStart2),
Math.Min(dEnd1, dEnd2));

if (bestAttach > 25.0)
{
continue;
}

double forward = dStart1 + dEnd2;
double reverseScore = dStart2 + dEnd1;
bool reverse = reverseScore < forward;

double attachFirst = reverse ? dStart2 : dStart1;
double attachLast = reverse ? dEnd1 : dEnd2;

double bridgeLength = PathLength(bridge.Points);

bool fits = attachFirst <= 6.0 &&
attachLast <= 6.0 &&
bridge.Points.Count <= 6 &&
bridgeLength >= targetGap * 0.90 &&
bridgeLength <= targetGap * 2.00;

if (!fits)
{
continue;
}

combos.Add((target, bridge, targetIndex, bridgeIndex, reverse, targetGap, attachFirst, attachLast));
bridgeUsageCount[bridge] = bridgeUsageCount.TryGetValue(bridge, out int used) ? used + 1 : 1;
}
}

// This set records bridges merged during this pass, so a second pairing that uses the same bridge
// is refused.
HashSet<HpglExperimentalRawPath> consumedBridges =
new HashSet<HpglExperimentalRawPath>();

foreach (var combo in combos)
{
result.BridgeMergeCandidateCount1011B++;

bool uniqueBridge = bridgeUsageCount.TryGetValue(combo.bridge, out int usage) && usage == 1;
// The target must still be in the list and still open by more than closeTol. Once a target is
// closed by an earlier pairing in this loop, its later pairings fail here, so each target takes at
// most one bridge.
bool bridgeAvailable = paths.Contains(combo.bridge) && !consumedBridges.Contains(combo.bridge);
bool targetAvailable = paths.Contains(combo.target) &&
Distance(combo.target.Points[0], combo.target.Points[combo.target.Points.Count - 1]) > closeTol;

if (!uniqueBridge || !bridgeAvailable || !targetAvailable)
{
result.BridgeMergeRejectedCount1011B++;
result.BridgeMergeRollbackCount1011B++;
result.BridgeMergeDiagnostics1011B.Add(
"TARGET=" + combo.targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", BRIDGE=" + combo.bridgeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", commit=NO, reason=" + (!uniqueBridge ? "bridge-non-univoco" : "path-non-disponibile"));
continue;
}

// The points are copied so the target stays untouched until every check passes. A rollback is then
// simply skipping the write.
List<Point> original = new List<Point>(combo.target.Points);
List<Point> merged = new List<Point>(original);

IEnumerable<Point> bridgePoints = combo.reverse
? combo.bridge.Points
: combo.bridge.Points.AsEnumerable().Reverse();

foreach (Point p in bridgePoints)
{
AddPointIfDifferent949(merged, p);
}

AddPointIfDifferent949(merged, merged[0]);

List<Point> directClosed = new List<Point>(original);
AddPointIfDifferent949(directClosed, directClosed[0]);

int crossingsBefore = CountSelfIntersections1011A(directClosed);
int crossingsAfter = CountSelfIntersections1011A(merged);

double areaDirect = Math.Abs(SignedArea(directClosed));
double areaMerged = Math.Abs(SignedArea(merged));
double areaDeltaPct = areaDirect <= 0.000001
? (areaMerged <= 0.000001 ? 0.0 : 100.0)
: Math.Abs(areaMerged - areaDirect) / areaDirect * 100.0;

// A closed outline needs at least four points, with its last point within 1e-6 of its first.
bool closed = merged.Count >= 4 && Distance(merged[0], merged[merged.Count - 1]) <= 0.000001;
bool noNewCrossing = crossingsAfter == 0 || crossingsAfter < crossingsBefore;
bool areaCoherent = areaDeltaPct <= 1.0;
bool noZeroSegments = true;

// Any consecutive pair closer than 1e-6 counts as a null segment and blocks the merge.
for (int i = 0; i < merged.Count - 1; i++)
{
if (Distance(merged[i], merged[i + 1]) <= 0.000001)
{
noZeroSegments = false;
break;
}
}

// On rollback, paths and the target are left exactly as they were. Only the rejection counters and
// a log line change.
if (!(closed && noNewCrossing && areaCoherent && noZeroSegments))
{
result.BridgeMergeRejectedCount1011B++;
result.BridgeMergeRollbackCount1011B++;
result.BridgeMergeDiagnostics1011B.Add(
"TARGET=" + combo.targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", BRIDGE=" + combo.bridgeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", orientation=" + (combo.reverse ? "reverse" : "forward") +
", crossings=" + crossingsBefore.ToString(System.Globalization.CultureInfo.InvariantCulture) +
"->" + crossingsAfter.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", areaDeltaPct=" + areaDeltaPct.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
", closed=" + (closed ? "si" : "no") +
", noZeroSegments=" + (noZeroSegments ? "si" : "no") +
", commit=NO, rollback=si");
continue;
}

// This only reports whether the original open ends lay near the same outer frame edge, using the
// larger of OpenContourCloseGapMm and GetOuterFrameTolerance960 as tolerance. It does not affect
// whether the merge commits.
bool frameGapSkipped =
result.OuterFrameDetected &&
!result.OuterFrameBounds.IsEmpty &&
AreEndpointsNearSameFrameEdge962(
original[0],
original[original.Count - 1],
result.OuterFrameBounds,
Math.Max(options?.OpenContourCloseGapMm ?? 0.0, GetOuterFrameTolerance960(options)));

// The points are replaced in place so the same target object, recorded below, now holds the closed
// outline. The bridge leaves the list, which shifts the index of every later path.
combo.target.Points.Clear();
combo.target.Points.AddRange(merged);
paths.Remove(combo.bridge);
consumedBridges.Add(combo.bridge);

result.BridgeMergedCount1011B++;
result.BridgeConsumedCount1011B++;
result.BridgeMergedTargets1014.Add(combo.target);
// The stored index is the target's position before any bridge was removed in this pass.
result.BridgeMergedTargetOriginalIndexes1014.Add(combo.targetIndex);
// Each commit counts as one skipped direct gap close, because the bridge now spans the gap instead
// of a straight closing segment.
result.DirectGapCloseSkippedCount1011B++;

if (frameGapSkipped)
{
result.FrameGapCloseSkippedCount1011B++;
}

result.BridgeMergeDiagnostics1011B.Add(
"TARGET=" + combo.targetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", BRIDGE=" + combo.bridgeIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", orientation=" + (combo.reverse ? "reverse" : "forward") +
", pointsBefore=" + original.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", bridgePoints=" + combo.bridge.Points.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", pointsAfter=" + merged.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", targetGap=" + combo.targetGap.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", attachFirst=" + combo.attachFirst.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", attachLast=" + combo.attachLast.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) +
", crossings=" + crossingsBefore.ToString(System.Globalization.CultureInfo.InvariantCulture) +
"->" + crossingsAfter.ToString(System.Globalization.CultureInfo.InvariantCulture) +
", areaDeltaPct=" + areaDeltaPct.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) +
", directGapSkipped=si, frameGapSkipped=" + (frameGapSkipped ? "si" : "no") +
", bridgeConsumed=si, commit=YES");
}
}
}
