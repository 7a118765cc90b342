/*
 * Summary of a PLT export that outside code can read but not write. It holds counts of drawn
 * elements, sizes in millimetres and in HPGL units, a declared area with an exceeds flag, and
 * lists of excluded categories and warnings.
 */
using System.Collections.Generic;
using System.Windows;
using PriveVia.Models;

namespace PriveVia.Services;

public sealed class PltExportReport
{
    /// <summary>
    /// Setters are internal, so only code in this assembly fills the report.
    /// </summary>
    public int PieceCount { get; internal set; }
    public int Contours { get; internal set; }
    public int InternalLines { get; internal set; }
    public int Drill1Holes { get; internal set; }
    public int Drill2Holes { get; internal set; }
    public int Notches { get; internal set; }
    public int Labels { get; internal set; }
    public int DrawingCommands { get; internal set; }
    public double WidthMm { get; internal set; }
    public double HeightMm { get; internal set; }
    public double GeometryWidthMm { get; internal set; }
    public double GeometryHeightMm { get; internal set; }
    /// <summary>
    /// A long holds values beyond the 2,147,483,647 limit of int.
    /// </summary>
    public long WidthHpglUnits { get; internal set; }
    public long HeightHpglUnits { get; internal set; }
    public double DeclaredWidthMm { get; internal set; }
    public double DeclaredHeightMm { get; internal set; }
    public bool ExceedsDeclaredArea { get; internal set; }
    public string NotchPlacement { get; internal set; } = "Separate";
    public bool MetadataCommentWritten { get; internal set; }
    /// <summary>
    /// Both lists are get-only and start empty. Entries can only be appended or removed, because
    /// the lists themselves cannot be reassigned.
    /// </summary>
    public List<string> ExcludedCategories { get; } = new();
    public List<string> Warnings { get; } = new();
}
