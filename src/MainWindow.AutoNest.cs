using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;

namespace PriveVia
{
    public partial class MainWindow
    {
        // Posa di un pezzo per il nesting: offset e copie della geometria, perche' le rotazioni di
        // prova riscrivono contorno, tacche, fori, segmenti ed etichette.
        private PieceNestSnapshot CapturePieceNestSnapshot(IsoPiece piece)
        {
            return new PieceNestSnapshot
            {
                OffsetX = piece.OffsetX,
                OffsetY = piece.OffsetY,
                Contour = piece.Contour.Select(p => p.Clone()).ToList(),
                Notches = piece.Notches.Select(n => CloneNotch(n)).ToList(),
                Holes = piece.Holes.Select(h => CloneHole(h)).ToList(),
                Segments = piece.Segments.Select(CloneNestSegment).ToList(),
                Labels = piece.Labels.Select(CloneNestLabel).ToList()
            };
        }

        // Rimette il pezzo nella posa salvata con copie nuove: la stessa istantanea resta valida
        // per altri ripristini dopo nuove rotazioni di prova.
        private void RestorePieceNestSnapshot(IsoPiece piece, PieceNestSnapshot? snapshot)
        {
            if (piece == null || snapshot == null)
            {
                return;
            }

            static void Refill<T>(ObservableCollection<T> target, IEnumerable<T> items)
            {
                target.Clear();
                foreach (T item in items)
                {
                    target.Add(item);
                }
            }

            Refill(piece.Contour, snapshot.Contour.Select(p => p.Clone()));
            Refill(piece.Notches, snapshot.Notches.Select(n => CloneNotch(n)));
            Refill(piece.Holes, snapshot.Holes.Select(h => CloneHole(h)));
            Refill(piece.Segments, snapshot.Segments.Select(CloneNestSegment));
            Refill(piece.Labels, snapshot.Labels.Select(CloneNestLabel));
            piece.OffsetX = snapshot.OffsetX;
            piece.OffsetY = snapshot.OffsetY;
        }

        private static IsoSegment CloneNestSegment(IsoSegment segment)
        {
            return new IsoSegment { A = segment.A.Clone(), B = segment.B.Clone(), Type = segment.Type, OriginalLine = segment.OriginalLine };
        }

        private static IsoLabel CloneNestLabel(IsoLabel label)
        {
            return new IsoLabel { Position = label.Position.Clone(), AngleDeg = label.AngleDeg, Text = label.Text, MirrorText = label.MirrorText };
        }

        // Trasla il pezzo (senza cambiarne la forma) finche' l'angolo minimo del suo ingombro
        // cade su (left, top).
        private void MovePieceLeftTopTo(IsoPiece piece, double left, double top)
        {
            Rect bounds = piece.Bounds;
            if (bounds.IsEmpty)
            {
                return;
            }

            piece.OffsetX += left - bounds.Left;
            piece.OffsetY += top - bounds.Top;
        }

        // Appoggio per il nesting automatico: tutti i pezzi non bloccati partono dall'appoggio e il
        // nesting li riprende uno a uno (MarkPieceAsPlacedFromParkingShelf); i bloccati restano nel
        // piazzato. In appoggio un pezzo non e' disegnato ne' conta come collisione.
        private void PrepareParkingShelfForNesting()
        {
            if (_doc == null)
            {
                return;
            }

            _parkingShelfPieces.Clear();
            foreach (IsoPiece piece in _doc.Pieces.Where(p => p != null && !p.Locked))
            {
                piece.HasCollision = false;
                _parkingShelfPieces.Add(piece);
            }
        }

        // Ogni alternativa riparte dalla posa iniziale con l'appoggio preparato come all'avvio.
        private void ResetParkingShelfForNestingAttempt()
        {
            PrepareParkingShelfForNesting();
        }

        private void MarkPieceAsPlacedFromParkingShelf(IsoPiece piece)
        {
            _parkingShelfPieces.Remove(piece);
        }

        // PATCH 908: i pezzi rimasti fuori dal nesting vanno in appoggio, in fila uno dopo l'altro a
        // destra del materasso, cosi' non allargano il foglio.
        private void MoveAutoNestUnplacedPiecesToParkingShelf()
        {
            if (_doc == null)
            {
                return;
            }

            // Non piazzati: quelli rimasti al nesting e i non bloccati finiti fuori dal materasso.
            List<IsoPiece> unplaced = _autoNestUnplacedPieces
                .Where(p => p != null && _doc.Pieces.Contains(p))
                .Concat(_doc.Pieces.Where(p => p != null && !p.Locked && PieceOutsidePlacementArea(p)))
                .Distinct()
                .ToList();

            double x = _doc.PlacementArea.OriginX + _doc.PlacementArea.WidthMm + DuplicatePieceOffsetMm;
            foreach (IsoPiece piece in unplaced)
            {
                MovePieceLeftTopTo(piece, x, _doc.PlacementArea.OriginY);
                x = piece.Bounds.Right + DuplicatePieceOffsetMm;
                piece.HasCollision = false;
                if (!_parkingShelfPieces.Contains(piece))
                {
                    _parkingShelfPieces.Add(piece);
                }
            }

            _autoNestUnplacedPieces = _parkingShelfPieces.ToList();
            RedrawParkingShelf();
        }

        // v8.8: candidati skyline sul contorno reale dei pezzi piazzati, non sul solo ingombro.
        // A ogni quota di un vertice si prende il punto piu' a destra del contorno (profilo destro)
        // e a ogni ascissa il punto piu' in basso (profilo inferiore): li' il pezzo successivo
        // appoggia l'angolo minimo, distanziato del buffer, e si infila nelle rientranze.
        private List<Point> BuildSkylineCandidatePoints(List<IsoPiece> placedPieces, double buffer)
        {
            List<Point> points = new List<Point>();
            if (placedPieces == null)
            {
                return points;
            }

            const int maxLevelsPerPiece = 64;
            double gap = Math.Max(0.0, buffer);
            foreach (IsoPiece placed in placedPieces)
            {
                if (placed == null)
                {
                    continue;
                }

                List<(Point A, Point B)> segments = new List<(Point A, Point B)>();
                for (int i = 1; i < placed.Contour.Count; i++)
                {
                    IsoPoint a = placed.Contour[i - 1];
                    IsoPoint b = placed.Contour[i];
                    if (IsValidPoint(a) && IsValidPoint(b))
                    {
                        segments.Add((new Point(a.X + placed.OffsetX, a.Y + placed.OffsetY), new Point(b.X + placed.OffsetX, b.Y + placed.OffsetY)));
                    }
                }

                int stride = Math.Max(1, segments.Count / maxLevelsPerPiece);
                for (int s = 0; s < segments.Count; s += stride)
                {
                    Point level = segments[s].A;
                    double right = double.NegativeInfinity;
                    double bottom = double.NegativeInfinity;
                    foreach ((Point a, Point b) in segments)
                    {
                        if ((a.Y - level.Y) * (b.Y - level.Y) <= 0)
                        {
                            right = Math.Max(right, Math.Abs(b.Y - a.Y) < 1e-9 ? Math.Max(a.X, b.X) : a.X + (level.Y - a.Y) * (b.X - a.X) / (b.Y - a.Y));
                        }

                        if ((a.X - level.X) * (b.X - level.X) <= 0)
                        {
                            bottom = Math.Max(bottom, Math.Abs(b.X - a.X) < 1e-9 ? Math.Max(a.Y, b.Y) : a.Y + (level.X - a.X) * (b.Y - a.Y) / (b.X - a.X));
                        }
                    }

                    points.Add(new Point(right + gap, level.Y));
                    points.Add(new Point(level.X, bottom + gap));
                }
            }

            return points;
        }

        // Vuoti tra l'ingombro del pezzo e cio' che gli sta di fianco: i bordi del materasso
        // (originX/originY includono gia' il buffer; in basso si arriva a maxY) e i pezzi piazzati
        // affacciati sulla stessa fascia. Gap = luce oltre il buffer, Facing = lunghezza affacciata,
        // Vertical = vuoto a sinistra/destra del pezzo.
        private static IEnumerable<(double Gap, double Facing, bool Vertical)> GetNestingSideGaps(
            IsoPiece piece,
            List<IsoPiece> placedPieces,
            double originX,
            double originY,
            double maxY,
            double buffer)
        {
            Rect b = piece.Bounds;
            if (b.IsEmpty)
            {
                yield break;
            }

            yield return (b.Left - originX, b.Height, true);
            yield return (b.Top - originY, b.Width, false);
            yield return (maxY - b.Bottom, b.Width, false);

            foreach (IsoPiece other in placedPieces)
            {
                if (other == null || ReferenceEquals(other, piece) || other.Bounds.IsEmpty)
                {
                    continue;
                }

                Rect o = other.Bounds;
                double facingY = Math.Min(b.Bottom, o.Bottom) - Math.Max(b.Top, o.Top);
                double facingX = Math.Min(b.Right, o.Right) - Math.Max(b.Left, o.Left);
                if (facingY > 0 && o.Right <= b.Left + 0.01)
                {
                    yield return (b.Left - o.Right - buffer, facingY, true);
                }
                else if (facingY > 0 && o.Left >= b.Right - 0.01)
                {
                    yield return (o.Left - b.Right - buffer, facingY, true);
                }

                if (facingX > 0 && o.Bottom <= b.Top + 0.01)
                {
                    yield return (b.Top - o.Bottom - buffer, facingX, false);
                }
                else if (facingX > 0 && o.Top >= b.Bottom - 0.01)
                {
                    yield return (o.Top - b.Bottom - buffer, facingX, false);
                }
            }
        }

        // Vuoti da 0.5-1 mm (e fino a 8 mm, luce che non ospita piu' nessun pezzo) lasciati tra
        // pezzo e vicini/bordo: penalita' crescente quanto piu' il vuoto e' sottile e lungo.
        private double CalculateSmallGapPenalty(IsoPiece piece, List<IsoPiece> placedPieces, double originX, double originY, double maxX, double maxY, double buffer)
        {
            const double smallGapMm = 8.0;
            double penalty = 0.0;
            foreach ((double gap, double facing, bool _) in GetNestingSideGaps(piece, placedPieces, originX, originY, maxY, buffer))
            {
                if (gap > 0.05 && gap < smallGapMm)
                {
                    penalty += (smallGapMm - gap) * facing * 12.0;
                }
            }

            return penalty;
        }

        // Bonus per ogni lato a contatto (entro il buffer) con il bordo o con un vicino, in
        // proporzione alla lunghezza di contatto: piu' vicini toccati, piu' il pezzo e' "teso".
        private double CalculateEdgeContactBonus(IsoPiece piece, List<IsoPiece> placedPieces, double originX, double originY, double maxX, double maxY, double buffer)
        {
            double bonus = 0.0;
            foreach ((double gap, double facing, bool _) in GetNestingSideGaps(piece, placedPieces, originX, originY, maxY, buffer))
            {
                if (gap <= 0.5)
                {
                    bonus += 2500.0 + facing * 120.0;
                }
            }

            return bonus;
        }

        // Bordi quasi allineati a quelli di un vicino affiancato (scarto tra 0.05 e 15 mm) lasciano
        // un gradino inutilizzabile: meglio allineati esatti o ben sfalsati.
        private double CalculateAlignmentPenalty(IsoPiece piece, List<IsoPiece> placedPieces)
        {
            const double nearMm = 25.0;
            const double stepMm = 15.0;
            Rect b = piece.Bounds;
            if (b.IsEmpty)
            {
                return 0.0;
            }

            double penalty = 0.0;
            void AddStep(double a, double c)
            {
                double step = Math.Abs(a - c);
                if (step > 0.05 && step < stepMm)
                {
                    penalty += (stepMm - step) * 200.0;
                }
            }

            foreach (IsoPiece other in placedPieces)
            {
                if (other == null || ReferenceEquals(other, piece) || other.Bounds.IsEmpty)
                {
                    continue;
                }

                Rect o = other.Bounds;
                double dx = Math.Max(o.Left - b.Right, b.Left - o.Right);
                double dy = Math.Max(o.Top - b.Bottom, b.Top - o.Bottom);
                if (Math.Min(b.Bottom, o.Bottom) > Math.Max(b.Top, o.Top) && dx > -0.01 && dx < nearMm)
                {
                    AddStep(b.Top, o.Top);
                    AddStep(b.Bottom, o.Bottom);
                }

                if (Math.Min(b.Right, o.Right) > Math.Max(b.Left, o.Left) && dy > -0.01 && dy < nearMm)
                {
                    AddStep(b.Left, o.Left);
                    AddStep(b.Right, o.Right);
                }
            }

            return penalty;
        }

        // Canale verticale: fessura a sinistra/destra del pezzo piu' larga dello sfrido (8 mm) ma
        // troppo stretta per un altro pezzo (sotto 30 mm), lunga quanto il lato affacciato.
        private double CalculateVerticalChannelPenalty(IsoPiece piece, List<IsoPiece> placedPieces, double originX, double originY, double maxX, double maxY, double buffer)
        {
            const double smallGapMm = 8.0;
            const double channelMm = 30.0;
            double penalty = 0.0;
            foreach ((double gap, double facing, bool vertical) in GetNestingSideGaps(piece, placedPieces, originX, originY, maxY, buffer))
            {
                if (vertical && gap >= smallGapMm && gap < channelMm)
                {
                    penalty += (channelMm - gap) * facing * 8.0;
                }
            }

            return penalty;
        }

        // Miglior candidato finora durante la ricerca: punto giallo sull'overlay debug e nota
        // diagnostica con la posa provata.
        private void PreviewNestingCandidate(IsoPiece piece, double angle, double x, double y)
        {
            bool showPoint = _showNestingDebugPoints;
            bool note = IsNestingDiagnosticLoggingEnabled831();
            if (!showPoint && !note)
            {
                return;
            }

            string text = string.Format(CultureInfo.InvariantCulture, "[CANDIDATE] obj={0} angle={1:0.#} x={2:0.##} y={3:0.##}", piece.Name, angle, x, y);
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (showPoint)
                {
                    _nestingDebugPoints.Add(new NestingDebugPoint { Position = new Point(x, y), Brush = Brushes.Gold });
                }

                if (note)
                {
                    AppendAutoNestDebugNote(text);
                }
            }), DispatcherPriority.Background);
        }

        // Candidati del pezzo in prova sull'overlay debug (verdi), con l'origine utile in arancio.
        private void ShowNestingDebugPoints(List<Point> points, double originX, double originY)
        {
            _nestingDebugPoints.Clear();
            _nestingDebugPoints.Add(new NestingDebugPoint { Position = new Point(originX, originY), Brush = Brushes.Orange, Radius = 4.0 });
            foreach (Point point in points)
            {
                _nestingDebugPoints.Add(new NestingDebugPoint { Position = point });
            }

            Redraw();
        }

        // Posizione scelta per il pezzo, in rosso sull'overlay debug.
        private void ShowNestingDebugPoint(double x, double y)
        {
            _nestingDebugPoints.Add(new NestingDebugPoint { Position = new Point(x, y), Brush = Brushes.Red, Radius = 5.0 });
            Redraw();
        }

        private static string DescribeNestingPose(IsoPiece piece)
        {
            Rect b = piece.Bounds;
            return b.IsEmpty
                ? "vuoto"
                : string.Format(CultureInfo.InvariantCulture, "x={0:0.##} y={1:0.##} w={2:0.##} h={3:0.##} offset=({4:0.##};{5:0.##})", b.Left, b.Top, b.Width, b.Height, piece.OffsetX, piece.OffsetY);
        }

        private void AppendAutoNestDebugNote(string note)
        {
            Log("Nesting DEBUG " + note);
        }

        // Geometria di una posa del motore sperimentale: copia del contorno fotografato alla
        // creazione del validatore (sourceGeometry), ruotata attorno all'origine locale e traslata.
        // Mai dal pezzo vivo: l'anteprima live lo ruota e lo sposta durante la ricerca.
        private IsoPiece BuildExperimental936PlacementPiece(ExperimentalKernelPlacement placement, IReadOnlyDictionary<IsoPiece, IsoPiece> sourceGeometry)
        {
            IsoPiece result = CloneExperimentalKernelSourcePiece(sourceGeometry.TryGetValue(placement.Piece, out IsoPiece? source) ? source : placement.Piece);
            double angle = NormalizeAngle(placement.RotationDeg);
            if (Math.Abs(angle) > 0.0001)
            {
                RotatePieceAroundLocalOriginForExperimental(result, angle);
            }

            result.OffsetX = placement.OffsetX;
            result.OffsetY = placement.OffsetY;
            return result;
        }

        // Controllo di forma prima del kernel esatto: il candidato deve avere un contorno e stare
        // nella striscia del materasso (altezza reale, lunghezza fino alla tela espandibile).
        private ExperimentalKernelValidationResult? ValidateShapeTheoryCandidateAgainstPlacements(
            ExperimentalKernelPlacement candidate,
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            double bufferMm,
            double expandableWidthMm,
            IReadOnlyDictionary<IsoPiece, IsoPiece> sourceGeometry)
        {
            IsoPiece moving = BuildExperimental936PlacementPiece(candidate, sourceGeometry);
            Rect b = ComputePieceBoundsWorld(moving);
            if (b.IsEmpty || moving.Contour.Count(IsValidPoint) < 3)
            {
                return new ExperimentalKernelValidationResult { IsInvalid = true, Kind = "shape", Pair = moving.Name, Reason = "SHAPE-THEORY-EMPTY" };
            }

            Rect area = GetPlacementAreaRect();
            double left = area.IsEmpty ? 0.0 : area.Left;
            double top = area.IsEmpty ? 0.0 : area.Top;
            double height = area.IsEmpty ? Math.Max(0.0, _doc?.PlacementArea?.HeightMm ?? 0.0) : area.Height;
            double right = left + Math.Max(expandableWidthMm, area.IsEmpty ? 0.0 : area.Width);
            const double tolerance = 0.25;
            if (b.Left < left - tolerance || b.Top < top - tolerance || b.Bottom > top + height + tolerance || b.Right > right + tolerance)
            {
                return new ExperimentalKernelValidationResult { IsInvalid = true, Kind = "boundary", Pair = moving.Name, Reason = "SHAPE-THEORY-BOUNDARY" };
            }

            return null;
        }

        // PATCH 936: validazione completa di un candidato contro le pose date (forma/striscia, poi
        // controllo esatto); null se valido. Il pezzo stesso non e' un ostacolo per se'.
        private ExperimentalKernelValidationResult? ValidateExperimental936CandidateAgainstPlacements(
            ExperimentalKernelPlacement candidate,
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            double bufferMm,
            double expandableWidthMm,
            IReadOnlyDictionary<IsoPiece, IsoPiece> sourceGeometry)
        {
            ExperimentalKernelValidationResult? shape = ValidateShapeTheoryCandidateAgainstPlacements(candidate, placements, bufferMm, expandableWidthMm, sourceGeometry);
            if (shape != null)
            {
                return shape;
            }

            List<ExperimentalKernelPlacement> others = placements
                .Where(p => p?.Piece != null && !ReferenceEquals(p.Piece, candidate.Piece))
                .ToList();
            ExperimentalKernelValidationResult exact = EvaluateExperimental936TranslatedCandidatePlacement(BuildExperimental936PlacementPiece(candidate, sourceGeometry), others, bufferMm, sourceGeometry);
            return exact.IsInvalid ? exact : null;
        }

        // Controllo esatto del candidato gia' ruotato e traslato contro ogni posa piazzata, con la
        // stessa regola del nesting interno (IsInvalidNestingPlacement con il buffer). Le pose
        // lontane si scartano col cerchio che contiene il pezzo in qualunque rotazione.
        private ExperimentalKernelValidationResult EvaluateExperimental936TranslatedCandidatePlacement(
            IsoPiece candidate,
            IReadOnlyList<ExperimentalKernelPlacement> placements,
            double bufferMm,
            IReadOnlyDictionary<IsoPiece, IsoPiece> sourceGeometry)
        {
            Rect reach = ComputePieceBoundsWorld(candidate);
            if (reach.IsEmpty)
            {
                return ExperimentalKernelValidationResult.ExactOverlap;
            }

            reach.Inflate(Math.Max(0.0, bufferMm) + 0.5, Math.Max(0.0, bufferMm) + 0.5);
            foreach (ExperimentalKernelPlacement placement in placements)
            {
                if (placement?.Piece == null)
                {
                    continue;
                }

                double radius = 0.0;
                foreach (IsoPoint p in (sourceGeometry.TryGetValue(placement.Piece, out IsoPiece? source) ? source : placement.Piece).Contour)
                {
                    if (IsValidPoint(p))
                    {
                        radius = Math.Max(radius, Math.Sqrt(p.X * p.X + p.Y * p.Y));
                    }
                }

                if (!reach.IntersectsWith(new Rect(placement.OffsetX - radius, placement.OffsetY - radius, radius * 2.0, radius * 2.0)))
                {
                    continue;
                }

                IsoPiece other = BuildExperimental936PlacementPiece(placement, sourceGeometry);
                if (IsInvalidNestingPlacement(candidate, other, bufferMm, false))
                {
                    return new ExperimentalKernelValidationResult
                    {
                        IsInvalid = true,
                        Kind = "overlap",
                        Pair = candidate.Name + " <-> " + other.Name,
                        Reason = "PATCH-936-EXACT"
                    };
                }
            }

            return ExperimentalKernelValidationResult.Valid();
        }
    }
}
