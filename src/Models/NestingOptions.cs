/*
 * Holds nesting settings: the spacing buffer, rotation mode, time limit and manual placement
 * spacing.
 */
namespace PriveVia.Models;

public class NestingOptions
{
    public double BufferMm { get; set; } = 5;
    public int RotationModeDegrees { get; set; }
    public double ThinkingTimeSeconds { get; set; } = 10;
    public double ManualPlacementBufferMm { get; set; } = 2;
}
