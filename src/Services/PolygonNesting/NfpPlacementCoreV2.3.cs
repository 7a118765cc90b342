using System.Windows;
using PriveVia.Models;
using PolygonNestingEngine.Algorithms;
using ProductionNestEngine = PolygonNestingEngine.Algorithms.ProductionNestEngine;
using PolygonPieceVariant = PolygonNestingEngine.Algorithms.ProductionNestEngine.PolygonPieceVariant;
namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
}
