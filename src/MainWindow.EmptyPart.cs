using System.Windows;
using System.Windows.Threading;
using PriveVia.Models;
using PriveVia.Services;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace PriveVia
{
    public partial class MainWindow
    {
    }
}
