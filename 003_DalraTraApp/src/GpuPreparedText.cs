using DalraTra.Core;
using DalraTra.Gpu;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using WpfMatrix = System.Windows.Media.Matrix;

namespace DalraTra.App;

internal static class GpuPreparedText
{
    /// <summary>
    /// NaN and infinities are rejected explicitly; -0.0 and 3.0 count as whole, 2.5 does not.
    /// </summary>
    internal static bool IsWholeNumber(double number) => double.IsFinite(number) && number == Math.Round(number);
}
