namespace PriveVia.Services.InternalZero;

internal static class InternalZeroDecisionEngine
{
    // Distanza minima di lavoro tra due pezzi affiancati dall'esecutore (come il pavimento 0.5 mm del safe append).
    public const double ExecutorPieceGapMm = 0.5;
}
