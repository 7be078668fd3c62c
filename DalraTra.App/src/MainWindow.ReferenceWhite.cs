using System.Globalization;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>Shared by the export dialog and the project format menu, which edit the same value.</summary>
    private static string ReferenceWhiteExplanation => UiStrings.T(
        "Legt fest, wie hell SDR-Bilder, Videos, Texte und Grafiken im HDR-Export erscheinen. 203 Nits ist der übliche Wert (ITU-R BT.2408); höhere Werte lassen SDR-Inhalte heller wirken. Eigene Lichtwerte haben Vorrang.",
        "Sets how bright SDR images, video, text and graphics appear in HDR export. 203 nits is the common value (ITU-R BT.2408); higher values make SDR content look brighter. Custom light levels take precedence.");

    /// <summary>Starts at the project's current reference white.</summary>
    private TextBox ReferenceWhiteInput() => new()
    {
        Text = timeline.SdrReferenceWhiteNits.ToString("0.###", CultureInfo.CurrentCulture),
        ToolTip = UiStrings.T("SDR-Referenzweiß in Nits, 80–1000", "SDR reference white in nits, 80–1000")
    };

    /// <summary>False unless the text is a number in the range the project accepts.</summary>
    private static bool ReadReferenceWhite(TextBox input, out double nits) =>
        TryParseNumber(input, out nits) && ExportColor.ValidReferenceWhite(nits);
}
