/*
 * Lays out the plan's pieces in an area of fixed height as vertical blocks that run left to right.
 * In each block it builds candidate positions for a window of remaining pieces, taken in plan
 * order plus a few hard seeds. Candidates are scored mainly by how far they push the right edge
 * and by how much they touch already placed bounds. The best candidates go through boundsProvider
 * and kernelValidator, and the first one that passes is placed. When a block places nothing, a
 * single-piece shelf fallback tries the next piece at the block start. If that also fails, the
 * search stops.
 */
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed partial class ExperimentalOpenSourceNestingEngine
{
    /// <summary>
    /// Returns true only when every piece in plan.Order was placed. The out values still carry
    /// extents and counters for a partial layout, for example after isExpired reports a timeout.
    /// </summary>
    private static bool TryBuildPairCluster655Plan(
        PairCluster655Plan plan,
        Dictionary<IsoPiece, List<FastPhysical653Variant>> recordsByPiece,
        double areaWidth,
        double areaHeight,
        Func<ExperimentalKernelPlacement, IReadOnlyList<ExperimentalKernelPlacement>, ExperimentalKernelValidationResult> kernelValidator,
        Func<ExperimentalKernelPlacement, Rect> boundsProvider,
        Func<bool> isExpired,
        out List<ExperimentalKernelPlacement> placements,
        out double usedLength,
        out double usedHeight,
        out int kernelTests,
        out int kernelRejects,
        out int generated,
        out int blocks,
        out int closedBlocks,
        out string trace)
    {
        // out_ and outBounds grow together, so index i of outBounds holds the boundsProvider
        // rectangle of placement i.
        var out_ = new List<ExperimentalKernelPlacement>();
        var outBounds = new List<Rect>();
        var remaining = new HashSet<IsoPiece>(plan.Order);
        // Every piece in remaining comes from plan.Order, so its rank is always found; a piece
        // repeated in plan.Order makes ToDictionary throw.
        var orderRank = plan.Order.Select((p,i)=>new{p,i}).ToDictionary(x=>x.p,x=>x.i);
        // Turns a desired top-left corner into offsets relative to the variant's raw bounds; with
        // RawBounds.Left -5 and desiredLeft 100, OffsetX is 105.
        ExperimentalKernelPlacement MakePlacement(FastPhysical653Variant sb,double desiredLeft,double desiredTop)=>new()
        {
            Piece=sb.Piece,
            RotationDeg=sb.RotationDeg,
            OffsetX=desiredLeft-sb.RawBounds.Left,
            OffsetY=desiredTop-sb.RawBounds.Top
        };
        // An edge within 2 units plus more than 20 units of overlap on the other axis counts as
        // contact, and side contact weighs more than top or bottom contact. A candidate flush
        // against a rectangle's right side, sharing 100 units vertically, scores 100*2.0 + 100*0.2
        // = 220.
        double ContactScore(Rect candidate,IEnumerable<Rect> fixedBounds)
        {
            double score=0;
            foreach(Rect f in fixedBounds)
            {
                double overlapX=Math.Max(0,Math.Min(candidate.Right,f.Right)-Math.Max(candidate.Left,f.Left));
                double overlapY=Math.Max(0,Math.Min(candidate.Bottom,f.Bottom)-Math.Max(candidate.Top,f.Top));
                double gapX=Math.Min(Math.Abs(candidate.Left-f.Right),Math.Abs(candidate.Right-f.Left));
                double gapY=Math.Min(Math.Abs(candidate.Top-f.Bottom),Math.Abs(candidate.Bottom-f.Top));
                if(gapX<=2&&overlapY>20)score+=Math.Min(overlapY,420)*2.0;
                if(gapY<=2&&overlapX>20)score+=Math.Min(overlapX,420)*1.4;
                if(overlapX>0)score+=Math.Min(overlapX,260)*0.35;
                if(overlapY>0)score+=Math.Min(overlapY,260)*0.2;
            }
            return score;
        }
        // Rounding to 3 decimals merges near-equal coordinates, and only the smallest `take`
        // values are kept, so higher coordinates past the cap are dropped.
        List<double> DistinctSorted(IEnumerable<double> values,int take)=>values.Where(double.IsFinite).Select(x=>Math.Round(x,3)).Distinct().OrderBy(v=>v).Take(take).ToList();
        int tests=0,rejects=0,generatedCount=0,blockCount=0,closedCount=0,single=0,maxBlock=0,guard=0;
        double fullUsedLength=0,fullUsedHeight=0;
        // The guard limits the number of outer block passes to plan.Order.Count+8, even if pieces
        // remain.
        while(remaining.Count>0 && !isExpired() && guard++ < plan.Order.Count+8)
        {
            double prevRight=outBounds.Count==0 ? 0 : outBounds.Max(b=>b.Right);
            // Falls back to TargetBlockWidth when no remaining piece has variants.
            double widestRemaining=remaining.SelectMany(p=>recordsByPiece.TryGetValue(p,out var rs)?rs:Enumerable.Empty<FastPhysical653Variant>()).Select(r=>r.Width).DefaultIfEmpty(plan.TargetBlockWidth).Max();
            double blockStart=prevRight<=0?0:prevRight+0.2;

            // A block is whatever horizontal domain the currently-remaining pieces naturally occupy.
            double blockWidth=Math.Max(plan.TargetBlockWidth,Math.Min(1250,widestRemaining+20));
            double blockEnd=blockStart+blockWidth;
            int blockBefore=out_.Count;
            int blockTestsBefore=tests;
            blockCount++;
            while(remaining.Count>0 && !isExpired())
            {
                int added=out_.Count-blockBefore;
                // These are the placed rectangles that overlap this block's horizontal span,
                // within a 0.25 tolerance; they anchor candidate coordinates and contact scoring.
                var blockBoundsNow=outBounds.Where(b=>b.Right>=blockStart-0.25 && b.Left<=blockEnd+0.25).ToList();
                // The window shrinks as the block fills: WindowSize 30 with 5 added gives 25, and
                // it never drops below 10.
                int adaptiveWindow=Math.Max(10,plan.WindowSize-Math.Min(12,added));
                var candidatePieces=remaining.OrderBy(p=>orderRank.TryGetValue(p,out int r)?r:int.MaxValue).Take(adaptiveWindow).ToList();
                // After the first confirmed placement, add a tiny bounded set of
                // hard/tall remainder seeds. This prevents the local window from owning
                // the rest of the layout just because the currently usable easy pieces
                // are exhausted, while still avoiding a full-remainder scan every time.
                if(added>0)
                {
                    // Unlike the candidate loop, this indexes recordsByPiece directly and takes
                    // Min over it, so each remaining piece needs an entry with at least one
                    // variant.
                    var hardSeeds=remaining.Where(p=>!candidatePieces.Contains(p))
                        .OrderBy(p=>recordsByPiece[p].Min(r=>r.Height))
                        .ThenByDescending(p=>recordsByPiece[p].Max(r=>r.Area))
                        .Take(12)
                        .ToList();
                    candidatePieces.AddRange(hardSeeds);
                }
                var candidates=new List<(IsoPiece Piece,FastPhysical653Variant V,double X,double Y,double Score)>();
                foreach(IsoPiece sp in candidatePieces)
                    if(recordsByPiece.TryGetValue(sp,out var reps))
                        foreach(var v in reps.Take(3))
                        {
                            // Only the first three variants per piece are tried.
                            if(v.Height>areaHeight+.25||v.Width>blockWidth+220)continue;
                            double maxX=Math.Max(blockStart,blockEnd-v.Width);
                            var dx=new List<double>{blockStart,maxX,blockStart+Math.Max(0,(blockWidth-v.Width)*.5)};
                            var dy=new List<double>{0,Math.Max(0,areaHeight-v.Height),Math.Max(0,(areaHeight-v.Height)*.5)};
                            foreach(var b in blockBoundsNow)
                            {
                                // For each nearby rectangle, the candidates include flush
                                // alignment, abutting on either side, and centring on that
                                // rectangle.
                                dx.Add(b.Left); dx.Add(b.Right); dx.Add(b.Left-v.Width); dx.Add(b.Right-v.Width); dx.Add(b.Left+(b.Width-v.Width)*.5);
                                dy.Add(b.Top); dy.Add(b.Bottom); dy.Add(b.Top-v.Height); dy.Add(b.Bottom-v.Height); dy.Add(b.Top+(b.Height-v.Height)*.5);
                            }
                            // X values are clamped into [blockStart, maxX] and y values are
                            // clamped to fit vertically, so a variant gets at most 18*22 = 396
                            // positions.
                            var xs=DistinctSorted(dx.Select(x=>Math.Max(blockStart,Math.Min(maxX,x))),18);
                            var ys=DistinctSorted(dy.Where(y=>y>=-.25&&y+v.Height<=areaHeight+.25).Select(y=>Math.Max(0,Math.Min(Math.Max(0,areaHeight-v.Height),y))),22);
                            foreach(double x in xs)
                            foreach(double y in ys)
                            {
                                Rect ra=new(x,y,v.Width,v.Height);
                                double rightGrowth=Math.Max(prevRight,ra.Right);
                                double contact=ContactScore(ra,blockBoundsNow);
                                double yCenter=Math.Abs((ra.Top+ra.Bottom)*.5-areaHeight*.5);
                                double usefulH=Math.Min(areaHeight,ra.Height)*.35+Math.Min(blockWidth,ra.Width)*.10;
                                // Later pieces are priors, not authority.  They participate in
                                // first-fit without excluding earlier materialised geometry.
                                double prior=orderRank.TryGetValue(sp,out int pr)?pr*.015:0;
                                double overBlock=Math.Max(0,ra.Right-blockEnd)*8000;
                                // Lower is better. Each unit of right growth costs 9000 and each
                                // unit past blockEnd adds 8000, so contact (−150 per point) mainly
                                // separates candidates with equal growth; a contact of 220 lowers
                                // the score by 33000.
                                double sc=rightGrowth*9_000+ra.Left*4+yCenter*.18+prior+overBlock-contact*150-usefulH;
                                candidates.Add((sp,v,x,y,sc));
                            }
                        }
                bool placed=false;
                // Tries up to 180 of the best candidates while the block holds fewer than 2
                // pieces, and 120 after that.
                foreach(var cand in candidates.OrderBy(c=>c.Score).Take(added<2?180:120))
                {
                    if(isExpired())break;
                    var placement=MakePlacement(cand.V,cand.X,cand.Y);
                    Rect rb=boundsProvider(placement);generatedCount++;
                    // The actual bounds may differ from the variant's Width and Height, so they
                    // are checked again; tests counts only kernel calls, while generatedCount
                    // counts every attempt.
                    if(rb.IsEmpty||rb.Left<blockStart-.25||rb.Top<-.25||rb.Bottom>areaHeight+.25||rb.Right>blockEnd+220){rejects++;continue;}
                    tests++;
                    // The kernel checks against all placements so far, not only those in this
                    // block.
                    if(kernelValidator(placement,out_).IsInvalid){rejects++;continue;}
                    // The first valid candidate wins, and the inner loop rebuilds candidates
                    // because blockBoundsNow has changed.
                    out_.Add(placement);outBounds.Add(rb);remaining.Remove(cand.Piece);
                    fullUsedLength=Math.Max(fullUsedLength,rb.Right);fullUsedHeight=Math.Max(fullUsedHeight,rb.Bottom);placed=true;break;
                }
                if(!placed)break;
                int safetyAdded=out_.Count-blockBefore;
                maxBlock=Math.Max(maxBlock,safetyAdded);
                // A block closes after 12 placements or more than 2200 kernel tests.
                if(safetyAdded>=12 || tests-blockTestsBefore>2200)break;
            }

            // Single-piece shelf attempt when the block search placed nothing.
            if(out_.Count==blockBefore)
            {
                var sp=remaining.OrderBy(p=>orderRank.TryGetValue(p,out int r)?r:int.MaxValue).First();
                bool placed=false;
                foreach(var v in recordsByPiece[sp])
                {
                    if(v.Height>areaHeight+.25)continue;
                    // Tries top, bottom and centred positions at blockStart, with no right-edge
                    // limit.
                    foreach(double y in new[]{0,Math.Max(0,areaHeight-v.Height),Math.Max(0,(areaHeight-v.Height)*.5)})
                    {
                        var placement=MakePlacement(v,blockStart,y);
                        Rect rb=boundsProvider(placement);generatedCount++;
                        if(rb.IsEmpty||rb.Top<-.25||rb.Bottom>areaHeight+.25){rejects++;continue;}
                        tests++;
                        if(kernelValidator(placement,out_).IsInvalid){rejects++;continue;}
                        out_.Add(placement);outBounds.Add(rb);remaining.Remove(sp);
                        fullUsedLength=Math.Max(fullUsedLength,rb.Right);fullUsedHeight=Math.Max(fullUsedHeight,rb.Bottom);single++;placed=true;break;
                    }
                    if(placed)break;
                }
                // On success the next outer pass opens a new block after this piece, without
                // counting a closed block; on failure the whole search ends.
                if(placed)continue;
                break;
            }
            // Counts only blocks in which the block search placed at least one piece.
            closedCount++;
        }
        if(outBounds.Count>0)
        {
            double minX=outBounds.Min(b=>b.Left),minY=outBounds.Min(b=>b.Top),maxX=outBounds.Max(b=>b.Right),maxY=outBounds.Max(b=>b.Bottom);
            // Measures from the origin, or from a negative minimum: with minX -3 and maxX 500 the
            // length is 503.
            fullUsedLength=Math.Max(0,maxX-Math.Min(0,minX));fullUsedHeight=Math.Max(0,maxY-Math.Min(0,minY));
        }
        placements=out_;
        usedLength=fullUsedLength;
        usedHeight=fullUsedHeight;
        kernelTests=tests;
        kernelRejects=rejects;
        generated=generatedCount;
        blocks=blockCount;
        closedBlocks=closedCount;
        // The average includes blocks filled by the single-piece fallback.
        double avgBlock=blockCount<=0?0:(double)out_.Count/blockCount;
        trace=$"avg-block={avgBlock:0.#},max-block={maxBlock},single={single},remaining={remaining.Count}";
        return remaining.Count==0 && out_.Count==plan.Order.Count;
    }

}
