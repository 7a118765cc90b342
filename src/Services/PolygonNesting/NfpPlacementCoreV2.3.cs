using System.Windows;
using PriveVia.Models;
namespace PriveVia.Services.PolygonNesting;

internal static partial class NfpPlacementCoreV2
{
}
