/*
 * Completes a partial nesting layout under a deadline by appending the pieces it lacks to the
 * right of those already placed, then tightening and checking the result.
 * TryCompleteSafeDeadlineAppend copies and deduplicates the partial placements, orders the missing
 * pieces tallest first, and puts each one into an open column or a new column at the right
 * frontier, falling back to a wider gap; IsCandidateValid tests every candidate position against
 * the placements made so far. Appended pieces are then shifted left in shrinking steps, and the
 * layout is checked against the sheet height and the kernel validator. An alternative layout from
 * TryTryGreedyPromotion610FromTailImpactDiagnostics is kept only if it validates too. Working
 * state (placed, columns, appendRight, counters) lives on the scope instance and is assigned
 * afresh in each call, and phase timings go to run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services
{
public sealed partial class ExperimentalOpenSourceNestingEngine
{
private sealed partial class SafeDeadlineAppendScope
{
/// <summary>
/// Always sets completed and appendSummary. Returns true only when every requested piece ends up
/// placed and final validation counts no invalid placement. Every early exit returns false and
/// leaves completed as the preset summary below.
/// </summary>
internal bool TryCompleteSafeDeadlineAppend(PolygonNesting.NfpCoreV2ControlledPlacementSummary @partial, out PolygonNesting.NfpCoreV2ControlledPlacementSummary completed, out string appendSummary)
{
// Preset result for the early exits: it carries the modes and a Problem text but no placements.
completed = new PolygonNesting.NfpCoreV2ControlledPlacementSummary
{
RequestedPieces=run.context.pieces.Count,
StructuralOrderMode="resume-best-partial+safe-safe-deadline-append-completion",
DeterministicTailOrderMode="safe-deadline-append-548",
TimedOut=false,
Problem="deadline append non eseguito"
};
appendSummary="PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=no.";
// Keeps the input on the scope so the instance's other members can reach it.
this.@partial=@partial;
// Counts raw placements, before deduplication, against the requested pieces.
if(@partial.Placements.Count>=run.context.pieces.Count)
{
appendSummary="PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=no, motivo=parziale gia completo.";
return false;
}
// The append does not start unless both kernel delegates are configured.
if(run.context.options.KernelCandidateValidator==null || run.context.options.KernelPlacementBoundsProvider==null)
{
appendSummary="PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=no, motivo=kernel non disponibile.";
return false;
}
// totalSw spans the whole call; buildSw is restarted later to time each phase in turn.
var totalSw=Stopwatch.StartNew();
var buildSw=Stopwatch.StartNew();
// Skips null entries and keeps only the first placement of each piece, copying it into a new
// object. Later steps replace list entries, so the partial summary's own list is left as it was.
placed=@partial.Placements
.Where(p=>p?.Piece!=null)
.GroupBy(p=>p.Piece)
.Select(g=>g.First())
.Select(p=>new ExperimentalKernelPlacement{Piece=p.Piece,OffsetX=p.OffsetX,OffsetY=p.OffsetY,RotationDeg=p.RotationDeg})
.ToList();
placedPieces=new HashSet<IsoPiece>(placed.Select(p=>p.Piece));
// Keeps the order of run.context.pieces, so ties in the later sorts stay stable.
missing=run.context.pieces.Where(piece=>placedPieces.Contains(piece)==false).ToList();
// Reached when every requested piece already appears among the deduplicated placements.
if(missing.Count==0)
{
appendSummary="PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=no, motivo=nessun residuo.";
return false;
}
// Only valid variants count, grouped per piece. A missing piece with no valid variant makes
// completion impossible, so all such pieces are named in the summary.
variantsByPiece=run.context.preparation.Variants
.Where(v=>v.IsValid)
.GroupBy(v=>v.Piece)
.ToDictionary(g=>g.Key,g=>g.ToList());
if(missing.Any(piece=>variantsByPiece.ContainsKey(piece)==false))
{
var unavailableMissingText=string.Join(",",missing.Where(piece=>variantsByPiece.ContainsKey(piece)==false).Select(piece=>piece.Name));
appendSummary="PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=si, complete=no, motivo=varianti mancanti "+unavailableMissingText+".";
return false;
}
// safeGap never drops below 0.5 mm. A configured distance of 0.3 gives 0.5 and 2.0 gives 2.0. The
// broad-phase inflate is then 1.5 mm and 3.0 mm, with a floor of 1.0.
const double appendWorkingSafetyFloorMm=0.5;
safeGap=Math.Max(appendWorkingSafetyFloorMm,run.context.options.MinimumRealDistanceMm);
patch620BroadInflateMm=Math.Max(1.0,safeGap+1.0);
// Counters are zeroed per call so the diagnostics report only this call.
patch620ValidationCalls=0;
patch620BroadPairsBefore=0;
patch620BroadPairsAfter=0;
patch620NoNeighborAccepts=0;
patch620BoundsRejects=0;
patch620BoundsCache=new Dictionary<ExperimentalKernelPlacement,Rect>();
// Each column records its x span, Top as the next free y (bottom of its lowest piece plus
// safeGap), and its piece count. appendRight starts at the rightmost edge of the partial layout.
columns=new List<(double Left,double Right,double Top,int Count)>();
appendRight=GetMaxRight(placed);
int tests=0;
int appended=0;
var trace=new List<string>();
var orderPlacementIndices=new List<int>();
patch638GapFirstEnabled=false;
patch638GapFirstTests=0;
patch638GapFirstValid=0;
int patch638GapFirstCommitted=0;
patch638GapFirstSkippedLarge=0;
patch638GapFirstNoSlot=0;
var patch638GapFirstTrace=new List<string>();
patch637LiveFinalPreseed=0;
patch637LiveFinalAppended=0;
patch637LiveFinalErrors=0;
// With a live callback set, the pieces already placed are reported first with false. Pieces
// appended later are reported with true. The loop runs over a ToList snapshot.
patch637LiveFinalEnabled=run.context.options.LivePlacementApplied!=null;
if(patch637LiveFinalEnabled)
{
foreach(var placement in placed.ToList())
ReportLivePlacement(placement,false);
}
int polishMoves=0;
int polishTests=0;
double polishLBefore=0;
double polishLAfter=0;
var polishTrace=new List<string>();
// tailImpactRecords collects one row per appended piece: column, extent, and how far it pushed the
// frontier.
tailImpactInitialRight=appendRight;
tailImpactRecords=new List<(string Name,int Order,bool NewColumn,double Left,double Right,double Width,double Height,double XGap,double Bottom)>();
// Tallest first, by each piece's tallest variant, then widest by its narrowest variant. For
// example, heights 100 and 80 put the 100 piece first whatever its width.
orderedMissing=missing
.Select(piece=>new
{
Piece=piece,
MaxHeight=variantsByPiece[piece].Max(v=>v.Bounds.Height),
MinWidth=variantsByPiece[piece].Min(v=>v.Bounds.Width),
Area=variantsByPiece[piece].Max(v=>v.KernelBounds.IsEmpty||v.KernelBounds.Width<=1e-9||v.KernelBounds.Height<=1e-9?v.Bounds.Width*v.Bounds.Height:v.KernelBounds.Width*v.KernelBounds.Height)
})
.OrderByDescending(x=>x.MaxHeight)
.ThenByDescending(x=>x.MinWidth)
.Select(x=>x.Piece)
.ToList();
internalFillTests=0;
int internalFilled=0;
internalFillEnvelopeRight=appendRight;
var internalFillTrace=new List<string>();
string internalFillMode="disabled-604";
internalFillTestLimit=0;
int internalFillIterationLimit=0;
internallyFilledPieces=new HashSet<IsoPiece>();
// Smallest first, by the smallest box area over the piece's variants, then by the tallest variant.
// KernelBounds are used unless empty or degenerate (side ≤ 1e-9), in which case Bounds are used.
var internalMissing=orderedMissing
.Select(piece=>new
{
Piece=piece,
MinArea=variantsByPiece[piece].Min(v=>v.KernelBounds.IsEmpty||v.KernelBounds.Width<=1e-9||v.KernelBounds.Height<=1e-9
? v.Bounds.Width*v.Bounds.Height
: v.KernelBounds.Width*v.KernelBounds.Height),
MaxHeight=variantsByPiece[piece].Max(v=>v.KernelBounds.IsEmpty||v.KernelBounds.Width<=1e-9||v.KernelBounds.Height<=1e-9
? v.Bounds.Height
: v.KernelBounds.Height),
Cross=variantsByPiece[piece].Min(v=>v.KernelBounds.IsEmpty||v.KernelBounds.Width<=1e-9||v.KernelBounds.Height<=1e-9
? v.Bounds.Width
: v.KernelBounds.Width)
})
.OrderBy(x=>x.MinArea)
.ThenBy(x=>x.MaxHeight)
.Select(x=>x.Piece)
.ToList();
// Each iteration places at most one piece. It stops when the iteration or test budget is spent, no
// candidates remain, or the completion time is up.
for(int internalFillIteration=0;internalFillIteration<internalFillIterationLimit
&&internalMissing.Count>0
&&run.IsCompletionTimeUp()==false
&&internalFillTests<internalFillTestLimit;internalFillIteration++)
{
IsoPiece bestPiece=null;
ExperimentalKernelPlacement bestInternal=null;
Rect bestInternalRect=Rect.Empty;
double bestInternalScore=double.PositiveInfinity;
double bestInternalGap=0;
foreach(var pieceForFill in internalMissing.ToList())
{
if(run.IsCompletionTimeUp())
break;
if(internalFillTests>=internalFillTestLimit)
break;
// TryInternalFill evaluates one piece. A failed attempt or a null placement simply skips that
// piece.
if(TryInternalFill(pieceForFill,out var candidateInternal,out var candidateInternalRect,out var candidateInternalScore,out var candidateInternalGap)==false||candidateInternal==null)
continue;
// A larger gap lowers the score slightly. Score 10 with gap 500 gives 10 − 2 = 8, so it beats a
// plain 9.
double candidateCompositeScore=candidateInternalScore-candidateInternalGap*0.004;
if(candidateCompositeScore<bestInternalScore)
{
bestInternalScore=candidateCompositeScore;
bestPiece=pieceForFill;
bestInternal=candidateInternal;
bestInternalRect=candidateInternalRect;
bestInternalGap=candidateInternalGap;
}
}
// No piece fitted in this pass, so further passes would find nothing new.
if(bestPiece==null||bestInternal==null)
break;
// orderPlacementIndices records where appended pieces sit in placed so the left-shift phase
// touches only those.
placed.Add(bestInternal);
orderPlacementIndices.Add(placed.Count-1);
placedPieces.Add(bestInternal.Piece);
internallyFilledPieces.Add(bestInternal.Piece);
internalMissing.Remove(bestPiece);
appended++;
internalFilled++;
if(internalFillTrace.Count<12)
internalFillTrace.Add($"P{internalFillIteration+1}:{bestInternal.Piece.Name}@{bestInternalRect.Left:0.#}-{bestInternalRect.Right:0.#},area={bestInternalGap:0}");
}
// Pieces placed by internal fill drop out of the column append below.
if(internallyFilledPieces.Count>0)
orderedMissing=orderedMissing.Where(piece=>internallyFilledPieces.Contains(piece)==false).ToList();

// Every remaining piece must be placed here. The first one that fits nowhere ends the call with
// false.
foreach(var piece in orderedMissing)
{
ExperimentalKernelPlacement bestInternal=null;
Rect bestInternalRect=Rect.Empty;
int bestInternalColumn=-1;
bool bestNewColumn=false;
bool bestInternalFill=false;
double bestScore=double.PositiveInfinity;
// A gap-first hit sets the score to beat. A column candidate replaces it only with a strictly
// lower composite score.
if(TryGapFirst(piece,out var candidateInternal,out var candidateInternalRect,out var candidateScore)&&candidateInternal!=null)
{
bestInternal=candidateInternal;
bestInternalRect=candidateInternalRect;
bestScore=candidateScore;
bestInternalFill=true;
}
// Narrowest variant first, then smallest absolute rotation. Scores are compared with a strict <,
// so on a tie the earlier variant and position win.
var candidates=variantsByPiece[piece]
.OrderBy(v=>(v.KernelBounds.IsEmpty?v.Bounds:v.KernelBounds).Width)
.ThenBy(v=>Math.Abs(v.RotationDeg))
.ToList();
foreach(var variant in candidates)
{
var localBounds=variant.KernelBounds.IsEmpty?variant.Bounds:variant.KernelBounds;
// A variant taller than the sheet, beyond a 0.25 mm tolerance, can never fit.
if(localBounds.IsEmpty||localBounds.Height>run.context.height+0.000001+0.25)
continue;
// Prima prova le colonne aperte, poi una nuova colonna vicino alla
// frontiera.
int columnCount=columns.Count;
// Index columnCount stands for a new column just right of the frontier at appendRight + safeGap.
// Lower indices align the piece's left edge with that column's Left.
for(int columnIndex=0;columnIndex<=columnCount;columnIndex++)
{
bool newColumn=columnIndex==columnCount;
double gap=newColumn?appendRight+safeGap:columns[columnIndex].Left;
// Candidate y positions are top-aligned, bottom-aligned and centred, plus, for an existing column,
// just below its last piece. The sorted set removes duplicates and yields them in ascending order.
var yCandidates=new SortedSet<long>();
run.context.AddOrderYCandidate(-localBounds.Top,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate(run.context.height-localBounds.Bottom,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate((run.context.height-localBounds.Height)/2.0-localBounds.Top,ref localBounds,ref yCandidates);
if(newColumn==false)
run.context.AddOrderYCandidate(columns[columnIndex].Top-localBounds.Top,ref localBounds,ref yCandidates);
foreach(var keyY in yCandidates)
{
// OffsetX moves the bounds' left edge onto gap. Y keys are read back in tenths, so a key of 123
// becomes an offset of 12.3. Both are snapped to 0.1 mm.
var test=new ExperimentalKernelPlacement
{
Piece=variant.Piece,
OffsetX=SnapToTenthMm654(gap-localBounds.Left),
OffsetY=SnapToTenthMm654(keyY*0.1),
RotationDeg=variant.RotationDeg
};
tests++;
if(IsCandidateValid(test,placed,out var internalRect)==false)
continue;
// Si minimizza prima la frontiera envelope globale, poi si
// preferiscono le colonne esistenti e il fondo.
double envelopeAfter=Math.Max(appendRight,internalRect.Right);
double fillPriority=newColumn?250:0;
// The envelope term dominates. Pushing the frontier 0.001 mm further adds 1000, more than the 250
// new-column penalty. With equal envelope 500, an existing-column spot at bottom 300 scores
// 500e6+300 and beats a new column at bottom 100, which scores 500e6+350.
double compositeScore=envelopeAfter*1000000.0+fillPriority+internalRect.Bottom;
if(compositeScore<bestScore)
{
bestScore=compositeScore;
bestInternal=test;
bestInternalRect=internalRect;
bestInternalColumn=columnIndex;
bestNewColumn=newColumn;
}
}
}
}
// Fallback when nothing fits: one new column further out, at appendRight plus at least 20 mm or 8
// × safeGap (safeGap 3 gives 24 mm). Five y positions are tried, adding the quarter and
// three-quarter lines. The first valid one is taken unscored.
if(bestInternal==null)
{
double hardGapCap=Math.Max(20.0,safeGap*8.0);
foreach(var variant in candidates)
{
var localBounds=variant.KernelBounds.IsEmpty?variant.Bounds:variant.KernelBounds;
if(localBounds.IsEmpty||localBounds.Height>run.context.height+0.000001+0.25)
continue;
double gap=appendRight+hardGapCap;
var yCandidates=new SortedSet<long>();
run.context.AddOrderYCandidate(-localBounds.Top,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate(run.context.height-localBounds.Bottom,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate((run.context.height-localBounds.Height)/2.0-localBounds.Top,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate(run.context.height*0.25-localBounds.Height*0.5-localBounds.Top,ref localBounds,ref yCandidates);
run.context.AddOrderYCandidate(run.context.height*0.75-localBounds.Height*0.5-localBounds.Top,ref localBounds,ref yCandidates);
foreach(var keyY in yCandidates)
{
var test=new ExperimentalKernelPlacement
{
Piece=variant.Piece,
OffsetX=SnapToTenthMm654(gap-localBounds.Left),
OffsetY=SnapToTenthMm654(keyY*0.1),
RotationDeg=variant.RotationDeg
};
tests++;
if(IsCandidateValid(test,placed,out var hardRect))
{
bestInternal=test;
bestInternalRect=hardRect;
bestInternalColumn=columns.Count;
bestNewColumn=true;
break;
}
}
if(bestInternal!=null)
break;
}
}
// Pieces placed so far are not returned on this path; completed keeps the preset summary.
if(bestInternal==null)
{
appendSummary=$"PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=si, complete=no, "+
$"appended={appended}/{missing.Count}, tests={tests}, failed={piece.Name}.";
return false;
}
double appendEnvelopeBefore=appendRight;
// Gap-first placements get column index −1, so their impact record shows order 0. XGap is how far
// the piece pushed the frontier right, 0 when it stays inside.
int appendColumnIndex=bestInternalFill?-1:Math.Max(0,bestInternalColumn);
bool appendNewColumn=bestInternalFill==false&&(bestNewColumn||(bestInternalColumn>=columns.Count));
double appendXGap=Math.Max(0,bestInternalRect.Right-appendEnvelopeBefore);
placed.Add(bestInternal);
orderPlacementIndices.Add(placed.Count-1);
placedPieces.Add(bestInternal.Piece);
appendRight=Math.Max(appendRight,bestInternalRect.Right);
appended++;
if(bestInternalFill)
patch638GapFirstCommitted++;
ReportLivePlacement(bestInternal,true);
tailImpactRecords.Add((bestInternal.Piece.Name,appendColumnIndex+1,appendNewColumn,bestInternalRect.Left,bestInternalRect.Right,Math.Max(0,bestInternalRect.Width),Math.Max(0,bestInternalRect.Height),appendXGap,bestInternalRect.Bottom));
// Gap-first placements do not change any column. A new column opens with Top at the piece's bottom
// plus safeGap. An existing column widens to cover the piece, and its Top only moves down.
if(bestInternalFill==false)
{
if(bestNewColumn||bestInternalColumn>=columns.Count)
columns.Add((bestInternalRect.Left,bestInternalRect.Right,bestInternalRect.Bottom+safeGap,1));
else
{
var c=columns[bestInternalColumn];
columns[bestInternalColumn]=(Math.Min(c.Left,bestInternalRect.Left),Math.Max(c.Right,bestInternalRect.Right),Math.Max(c.Top,bestInternalRect.Bottom+safeGap),c.Count+1);
}
}
// Traces are capped at 12 and 14 entries to bound the summary length.
if(trace.Count<12)
trace.Add($"{bestInternal.Piece.Name}@{bestInternalRect.Right:0.#}{(bestInternalFill?"/G":string.Empty)}");
if(bestInternalFill&&patch638GapFirstTrace.Count<14)
patch638GapFirstTrace.Add($"{bestInternal.Piece.Name}@{bestInternalRect.Left:0.#}-{bestInternalRect.Right:0.#}");
}

// Tail polish: prova a spostare a sinistra i pezzi accodati; ogni mossa e
// validata e, se non valida, il pezzo resta al suo posto.
polishLBefore=GetMaxRight(placed);
if(orderPlacementIndices.Count>0&&run.context.options.KernelCandidateValidator!=null)
{
// Up to three rounds, stopping early after a round with no move. Steps halve from 64 mm to 0.1 mm,
// and pieces are visited rightmost edge first.
double[] polishStepCandidates={64.0,32.0,16.0,8.0,4.0,2.0,1.0,0.5,0.2,0.1};
const int maxPolishRounds=3;
for(int round=0;round<maxPolishRounds&&run.IsCompletionTimeUp()==false;round++)
{
bool polishedAny=false;
var polishOrder=orderPlacementIndices
.Where(i=>i>=0&&i<placed.Count)
.OrderByDescending(i=>GetBounds(placed[i]).Right)
.ToList();
foreach(int placementIndex in polishOrder)
{
if(run.IsCompletionTimeUp())
break;
// Greedy per singolo pezzo: se un passo riesce, riprova dalla nuova posizione.
bool improvedThisPiece=true;
// For each piece, steps are tried largest first. The first valid one is applied, then the search
// restarts from the new position. To move 40 mm: 64 fails, 32 succeeds; then 64, 32 and 16 fail
// and 8 succeeds.
while(improvedThisPiece&&run.IsCompletionTimeUp()==false)
{
improvedThisPiece=false;
var current=placed[placementIndex];
var currentRect=GetBounds(current);
if(currentRect.IsEmpty)
break;
foreach(double step in polishStepCandidates)
{
if(run.IsCompletionTimeUp())
break;
double newOffsetX=SnapToTenthMm654(current.OffsetX-step);
// Snapping can round the shifted offset back to the current one; such non-moves are skipped.
if(newOffsetX>=current.OffsetX-1e-6)
continue;
var moved=new ExperimentalKernelPlacement
{
Piece=current.Piece,
OffsetX=newOffsetX,
OffsetY=current.OffsetY,
RotationDeg=current.RotationDeg
};
polishTests++;
// The piece is validated against all other placements, excluding its own old position.
var others=placed.Where((p,i)=>i!=placementIndex).ToList();
if(IsCandidateValid(moved,others,out var movedRect)==false)
continue;
// Rejects a move that crosses the left edge beyond 0.25 mm, or that leaves the right edge further
// right than before.
if(movedRect.Left<-0.25-1e-6)
continue;
if(movedRect.Right>currentRect.Right+1e-6)
continue;
placed[placementIndex]=moved;
polishMoves++;
polishedAny=true;
improvedThisPiece=true;
if(polishTrace.Count<10)
polishTrace.Add($"{moved.Piece.Name}:{currentRect.Right:0.#}->{movedRect.Right:0.#}");
break;
}
}
}
if(polishedAny==false)
break;
}
}
polishLAfter=GetMaxRight(placed);
// Records build time, then buildSw is reused to time the baseline check.
run.patch618DeadlineAppendBuildSeconds=buildSw.Elapsed.TotalSeconds;
buildSw.Restart();
int invalid=0;
string firstProblem="-";
double usedL=0;
double usedH=0;
bool baselineBoundsOk=true;
string patch625BaselineDeferredText="PATCH 625 DEFER BASELINE VALIDATION: attempted=si, mode=bounds-before-promotion.";
// Baseline check covers only the vertical limits, height ± 0.25 mm, and stops at the first piece
// outside. Kernel overlap validation is deferred until the layout to keep is chosen.
foreach(var placement in placed)
{
var rect=GetBounds(placement);
if(rect.IsEmpty||rect.Top<-0.25-1e-6||rect.Bottom>run.context.height+0.25+1e-6)
{
invalid++;
firstProblem=placement.Piece.Name+":outside";
baselineBoundsOk=false;
break;
}
usedL=Math.Max(usedL,rect.Right);
usedH=Math.Max(usedH,rect.Bottom);
}
run.patch618DeadlineAppendBaselineValidationSeconds=buildSw.Elapsed.TotalSeconds;

// Local function that captures the variable placed, so it checks whichever list placed holds when
// it runs. It stops at the first problem. It adds to the same invalid, usedL and usedH as the
// baseline loop, so callers reset them first when re-checking.
void validateFinalLayout()
{
foreach(var placement in placed)
{
var rect=GetBounds(placement);
if(rect.IsEmpty||rect.Top<-0.25-1e-6||rect.Bottom>run.context.height+0.25+1e-6)
{
invalid++;
firstProblem=placement.Piece.Name+":outside";
return;
}
usedL=Math.Max(usedL,rect.Right);
usedH=Math.Max(usedH,rect.Bottom);
var others=placed.Where(p=>ReferenceEquals(p,placement)==false).ToList();
var validation=run.context.options.KernelCandidateValidator(placement,others);
if(validation.IsInvalid)
{
invalid++;
firstProblem=$"{placement.Piece.Name}:{validation.Pair}:{validation.Reason}";
return;
}
}
}

void resetFinalValidation()
{
invalid=0;
firstProblem="-";
usedL=0;
usedH=0;
}

string patch607ImpactText="PATCH 607 CORE RESIDUAL IMPACT DIAG: skipped=PATCH611; records interni usati da promotion-610.";
string patch608ShadowText="PATCH 608 CORE ORDER SHADOW DIAG: skipped=PATCH611; sostituita da promotion-610.";
string patch609RepairText="PATCH 609 CORE ORDER REPAIR SHADOW DIAG: skipped=PATCH611; sostituita da promotion-610.";
string promotionText="PATCH 610 CORE ORDER PROMOTION GUARD: attempted=no, motivo=candidato non richiesto.";
string promotionAdaptiveText="PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=no, motivo=promotion610-non-eseguita.";
string patch630StagedText="PATCH 630 STAGED RIGHT-SUFFIX BLOCK REBUILD: skipped=PATCH631; motivo=post-processing a blocchi non completa ricette; spostiamo il budget sulla costruzione iniziale.";
string patch634LeftGravityText="PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: attempted=no.";
bool appendPromotionEnabled=false;
// Copies placements, columns and trace so a failed promotion can be rolled back exactly.
var placedBeforePromotion=placed.Select(p=>new ExperimentalKernelPlacement{Piece=p.Piece,OffsetX=p.OffsetX,OffsetY=p.OffsetY,RotationDeg=p.RotationDeg}).ToList();
var columnsBeforePromotion=columns.ToList();
var traceBeforePromotion=trace.ToList();
// Promotion is tried only on a complete baseline that passed the bounds check. A promoted layout
// is fully validated and kept only if it is valid and complete.
if(invalid==0&&placed.Count==run.context.pieces.Count&&TryTryGreedyPromotion610FromTailImpactDiagnostics(usedL,out var promotedPlaced,out var promotedColumns,out var promotedTrace,out var promotedRight,out promotionText,out promotionAdaptiveText))
{
placed=promotedPlaced;
columns=promotedColumns;
trace=promotedTrace;
appendRight=promotedRight;
appendPromotionEnabled=true;
var promotionValidationSw=Stopwatch.StartNew();
resetFinalValidation();
validateFinalLayout();
run.patch618Promotion610FinalValidationSeconds=promotionValidationSw.Elapsed.TotalSeconds;
if(invalid!=0||placed.Count!=run.context.pieces.Count)
{
// Reports the incompleteness when validation passed but pieces are missing, otherwise the first
// problem found.
var rollbackReason=invalid==0&&placed.Count!=run.context.pieces.Count
? $"incomplete={placed.Count}/{run.context.pieces.Count}"
: firstProblem;
placed=placedBeforePromotion;
columns=columnsBeforePromotion;
trace=traceBeforePromotion;
appendRight=GetMaxRight(placed);
appendPromotionEnabled=false;
promotionText=promotionText.TrimEnd('.')+", final-validation=failed, rollback=si, reason="+rollbackReason+".";
// The restored baseline is re-validated so invalid, usedL and usedH describe the layout actually
// returned.
resetFinalValidation();
validateFinalLayout();
}
else
promotionText=promotionText.TrimEnd('.')+", final-validation=OK, rollback=no.";
}
else if(invalid!=0||placed.Count!=run.context.pieces.Count)
{
promotionText=$"PATCH 610 CORE ORDER PROMOTION GUARD: attempted=no, motivo=baseline-non-valida, invalid={invalid}, placed={placed.Count}/{run.context.pieces.Count}.";
promotionAdaptiveText=$"PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: attempted=no, motivo=baseline-non-valida, invalid={invalid}, placed={placed.Count}/{run.context.pieces.Count}.";
}
// Without an accepted promotion, the complete baseline gets its deferred kernel validation here.
// Its time is added to the final-validation seconds.
if(appendPromotionEnabled==false&&baselineBoundsOk&&invalid==0&&placed.Count==run.context.pieces.Count)
{
var baselineValidationSw=Stopwatch.StartNew();
validateFinalLayout();
baselineValidationSw.Stop();
run.patch618Promotion610FinalValidationSeconds+=baselineValidationSw.Elapsed.TotalSeconds;
patch625BaselineDeferredText+=$", baseline-final-validation={(invalid==0?"OK":"KO")}, baseline-final-time={baselineValidationSw.Elapsed.TotalSeconds:0.###}s.";
}
else if(appendPromotionEnabled&&baselineBoundsOk)
patch625BaselineDeferredText+=", baseline-kernel=skipped, reason=promotion-final-validation-covers-selected-layout.";
else if(baselineBoundsOk==false)
patch625BaselineDeferredText=patch625BaselineDeferredText+", baseline-kernel=not-deferred, reason="+firstProblem+".";
patch634LeftGravityText="PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: skipped=PATCH635; motivo=mosse interne senza gain envelope; priorita=anteprima costruzione live.";
var totalElapsed=totalSw.Elapsed;
run.patch618DeadlineAppendTotalSeconds=totalElapsed.TotalSeconds;
// Residual is total time minus the timed phases, clamped at 0. The dominant phase is the largest;
// with strict > comparisons the earlier-listed phase wins a tie.
var deadlineElapsedApprox=run.patch618DeadlineAppendBuildSeconds
+run.patch618DeadlineAppendBaselineValidationSeconds
+run.patch618Promotion610SearchSeconds
+run.patch618Promotion610FinalValidationSeconds;
var patch618ResidualSeconds=Math.Max(0,run.patch618DeadlineAppendTotalSeconds-deadlineElapsedApprox);
var patch618Dominant = "build";
var patch618DominantSeconds = run.patch618DeadlineAppendBuildSeconds;
if(run.patch618DeadlineAppendBaselineValidationSeconds>patch618DominantSeconds) {
patch618Dominant = "baseline-validation";
patch618DominantSeconds = run.patch618DeadlineAppendBaselineValidationSeconds;
}
if(run.patch618Promotion610SearchSeconds>patch618DominantSeconds) {
patch618Dominant = "promotion610-search";
patch618DominantSeconds = run.patch618Promotion610SearchSeconds;
}
if(run.patch618Promotion610FinalValidationSeconds>patch618DominantSeconds) {
patch618Dominant = "promotion610-final-validation";
patch618DominantSeconds = run.patch618Promotion610FinalValidationSeconds;
}
if(patch618ResidualSeconds>patch618DominantSeconds) {
patch618Dominant = "residual-summary-or-wait";
patch618DominantSeconds = patch618ResidualSeconds;
}
// Only the search and build phases map to a specific next step; any other dominant phase maps to a
// general one.
var patch618NextOptimization = patch618Dominant=="promotion610-search"
? "optimize-promotion610-cache-or-limit"
: patch618Dominant=="build"
? "optimize-safe-append-build"
: "inspect-dominant-phase-before-speedup";
var patch618Diag=$"PATCH 618 DEADLINE APPEND INTERNAL TIMING DIAG: attempted=si, "+
$"total={run.patch618DeadlineAppendTotalSeconds:0.###}s, build={run.patch618DeadlineAppendBuildSeconds:0.###}s, "+
$"baseline-validation={run.patch618DeadlineAppendBaselineValidationSeconds:0.###}s, "+
$"promotion610-search={run.patch618Promotion610SearchSeconds:0.###}s, "+
$"promotion610-final-validation={run.patch618Promotion610FinalValidationSeconds:0.###}s, "+
$"residual={patch618ResidualSeconds:0.###}s, dominant={patch618Dominant}, next={patch618NextOptimization}.";
var patch638TraceText = patch638GapFirstTrace.Count==0 ? "-" : string.Join(">",patch638GapFirstTrace);
var patch638Diag = patch638GapFirstEnabled
? $"PATCH 638 SAFE APPEND GAP-FIRST: attempted=si, "+
$"committed={patch638GapFirstCommitted}, valid={patch638GapFirstValid}, "+
$"tests={patch638GapFirstTests}, skipped-large={patch638GapFirstSkippedLarge}, no-slot={patch638GapFirstNoSlot}, "+
$"trace={patch638TraceText}."
: "PATCH 638 SAFE APPEND GAP-FIRST: attempted=no, skipped=PATCH639; motivo=0 commit e build troppo alto nel collaudo 638.";
// Each embedded diagnostic text has its header stripped, so the trace holds only key=value
// fragments.
var summary=new PolygonNesting.NfpCoreV2ControlledPlacementSummary
{
RequestedPieces=run.context.pieces.Count,
PlacedPieces=placed.Count,
InvalidPairs=invalid,
UsedLengthMm=usedL,
UsedHeightMm=usedH,
TimedOut=false,
StructuralOrderMode=appendPromotionEnabled
? "resume-best-partial+safe-safe-deadline-append-completion+promotion-610"
: "resume-best-partial+safe-safe-deadline-append-completion",
StructuralOrderTrace=$"safe-safe-append-start={@partial.PlacedPieces};missing={missing.Count};"+
$"internal-mode={internalFillMode};internal-fill={internalFilled}/{internalFillTests};"+
$"appended={appended};columns={columns.Count};tests={tests};"+
$"polish={polishMoves}/{polishTests};polish-L={polishLBefore:0.#}->{polishLAfter:0.#};"+
$"internal-trace={string.Join(">",internalFillTrace)};trace={string.Join(">",trace)};"+
$"impact-607={patch607ImpactText.Replace("PATCH 607 CORE RESIDUAL IMPACT DIAG: ",string.Empty)};"+
$"order-shadow-608={patch608ShadowText.Replace("PATCH 608 CORE ORDER SHADOW DIAG: ",string.Empty)};"+
$"repair-shadow-609={patch609RepairText.Replace("PATCH 609 CORE ORDER REPAIR SHADOW DIAG: ",string.Empty)};"+
$"promotion-610={promotionText.Replace("PATCH 610 CORE ORDER PROMOTION GUARD: ",string.Empty)};"+
$"promotion-624={promotionAdaptiveText.Replace("PATCH 624 PROMOTION610 ADAPTIVE PLAN SELECTOR: ",string.Empty).Replace("PATCH 621 PROMOTION610 BEST PLAN FAST ACCEPT: ",string.Empty).Replace("PATCH 619 PROMOTION610 FAST ACCEPT: ",string.Empty)};"+
$"validation-620=calls={patch620ValidationCalls},pairs={patch620BroadPairsBefore}->{patch620BroadPairsAfter},no-near={patch620NoNeighborAccepts},bounds-reject={patch620BoundsRejects};"+
$"validation-625={patch625BaselineDeferredText.Replace("PATCH 625 DEFER BASELINE VALIDATION: ",string.Empty)};"+
$"manual-like-630={patch630StagedText.Replace("PATCH 630 STAGED RIGHT-SUFFIX BLOCK REBUILD: ",string.Empty).Replace("PATCH 629 RIGHT-SUFFIX BLOCK REBUILD: ",string.Empty).Replace("PATCH 628 MANUAL-LIKE RIGHT TAIL REINSERT: ",string.Empty)};"+
$"left-gravity-634={patch634LeftGravityText.Replace("PATCH 634 WHOLE-LAYOUT LEFT-GRAVITY COMPACTION: ",string.Empty)};"+
$"final-live-637=enabled={(patch637LiveFinalEnabled?"si":"no")},preseed={patch637LiveFinalPreseed},append={patch637LiveFinalAppended},errors={patch637LiveFinalErrors};"+
$"legacy-tail-live-639=updates={run.patch639LegacyTailLiveUpdates},errors={run.patch639LegacyTailLiveErrors};"+
$"gap-first-638={patch638Diag.Replace("PATCH 638 SAFE APPEND GAP-FIRST: ",string.Empty)}",
DeterministicTailOrderMode="safe-deadline-append-548+tail-polish-572",
DeterministicTailAcceptedPieces=appended,
DeterministicTailLaneCount=columns.Count,
DeterministicTailLaneTrace=columns.Count==0?"-":string.Join(" | ",columns.Select((c,i)=>$"A{i+1}:x={c.Left:0.#}->{c.Right:0.#},nextY={c.Top:0.#},pieces={c.Count}")),
DeterministicTailPolishTrace=polishMoves==0?$"PATCH574 previous safe-left polish: moves=0, tests={polishTests}, L={polishLBefore:0.#}->{polishLAfter:0.#}":$"PATCH574 previous safe-left polish: moves={polishMoves}, tests={polishTests}, L={polishLBefore:0.#}->{polishLAfter:0.#}, trace={string.Join(">",polishTrace)}",
RightFrontierReinsertionTrace=patch630StagedText+" | "+patch634LeftGravityText,
FrontierPairReflowTrace="skipped=PATCH552-safe-append",
Problem=invalid==0?null:firstProblem
};
// completed is replaced by the full summary, whose Placements and order follow the final placed
// list.
completed=summary;
completed.Placements.AddRange(placed);
completed.RemainingPieces="-";
completed.PlacementOrder=string.Join(">",placed.Select(p=>p.Piece.Name));
bool patch583Complete=placed.Count==run.context.pieces.Count&&invalid==0;
// With 200 pairs before and 50 after, the reduction is 75%. With no pairs before it is 0, which
// avoids a division by zero.
double patch620ReductionPercent=patch620BroadPairsBefore>0
? Math.Max(0,100.0*(1.0-(double)patch620BroadPairsAfter/(double)patch620BroadPairsBefore))
: 0;
var patch620Diag=$"PATCH 620 CANDIDATE VALIDATION BROAD-PHASE: attempted=si, "+
$"calls={patch620ValidationCalls}, bounds-reject={patch620BoundsRejects}, "+
$"pairs={patch620BroadPairsBefore}->{patch620BroadPairsAfter}, reduction={patch620ReductionPercent:0.#}%, "+
$"no-neighbor={patch620NoNeighborAccepts}, inflate={patch620BroadInflateMm:0.###}mm, "+
$"final-validation={(invalid==0?"OK":"KO")}, next=check-timing-and-quality.";
// The first line summarises the whole call; each further diagnostic text follows on its own line.
appendSummary=$"PATCH 583 SAFE DEADLINE APPEND COMPLETION: attempted=si, "+
$"from={@partial.PlacedPieces}/{run.context.pieces.Count}, missing={missing.Count}, "+
$"internal-mode={internalFillMode}, internal-fill={internalFilled}/{internalFillTests}, appended={appended}, columns={columns.Count}, tests={tests}, "+
$"tail-polish={polishMoves}/{polishTests}, polish-L={polishLBefore:0.#}->{polishLAfter:0.#}, "+
$"complete={(patch583Complete?"si":"no")}, hard-valid={(invalid==0?"si":"no")}, "+
$"L={usedL:0.###} mm, selected=defer-to-selector, "+
$"patch637-live-final={(patch637LiveFinalEnabled?"si":"no")}, "+
$"live-preseed={patch637LiveFinalPreseed}, live-appended={patch637LiveFinalAppended}, live-errors={patch637LiveFinalErrors}, "+
$"patch638-gap-first=committed:{patch638GapFirstCommitted}/valid:{patch638GapFirstValid}/tests:{patch638GapFirstTests}, "+
$"problem={(patch583Complete?"-":firstProblem)}.\n"+
patch638Diag+"\n"+
patch607ImpactText+"\n"+
patch608ShadowText+"\n"+
patch609RepairText+"\n"+
promotionText+"\n"+
promotionAdaptiveText+"\n"+
patch620Diag+"\n"+
patch625BaselineDeferredText+"\n"+
patch630StagedText+"\n"+
patch618Diag;
// True only for a complete layout with no invalid placement; a false result still carries the full
// summary.
return patch583Complete;
}
}
}
}
