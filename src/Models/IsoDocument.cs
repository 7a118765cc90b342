/*
 * Holds one loaded drawing: sheet width and height, the source path, an observable list of pieces,
 * header and footer text lines kept as raw strings, and the placement area settings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;

namespace PriveVia.Models;

public sealed class IsoDocument
{
    public double Width { get; set; }
    public double Height { get; set; }
    public string SourcePath { get; set; } = string.Empty;
    public ObservableCollection<IsoPiece> Pieces { get; } = new();
    public List<string> HeaderLines { get; } = new();
    public List<string> FooterLines { get; } = new();
    public IsoPiece.PlacementArea PlacementArea { get; set; } = new();
}
