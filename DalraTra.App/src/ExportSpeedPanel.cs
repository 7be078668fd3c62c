/*
 * Shows render-speed figures: four labelled values for current, average, maximum and minimum FPS,
 * a line with the change from the previous 5-second window, and a line with when the maximum and
 * minimum occurred. The constructor calls Show with null, so the panel starts with dashes and a
 * measuring message. Each later call rewrites all texts from the given speed.
 */
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class ExportSpeedPanel : StackPanel
{
    /// <summary>
    /// Value blocks in the same order as the labels built in the constructor.
    /// </summary>
    private readonly TextBlock[] values = Enumerable.Range(0,4).Select(_ => new TextBlock { FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap }).ToArray();
    private readonly TextBlock change = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,3,0,0) };
    private readonly TextBlock extrema = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,3,0,0) };
    internal ExportSpeedPanel()
    {
        Margin = new Thickness(0, 7, 0, 3);
        var grid = new WrapPanel();
        Children.Add(grid);
        string[] labels = ["Current FPS", "Average FPS", "Max FPS", "Min FPS"];
        for (var i = 0; i < 4; i++)
        {
            var panel = new StackPanel { MinWidth = 125, Margin = new Thickness(0,0,14,3) };
            panel.Children.Add(new TextBlock { Text = labels[i] });
            panel.Children.Add(values[i]);
            grid.Children.Add(panel);
        }
        Children.Add(change);
        Children.Add(extrema);
        ToolTip = UiStrings.T("Current: Bilder der letzten 5 Sekunden. Average: gesamte Bildberechnung dieser Phase einschließlich Abschnittswechsel. Min/Max: niedrigstes/höchstes vollständiges 5-Sekunden-Messfenster. Vorbereitung und Dateifertigstellung zählen nicht mit. Die Werte sind Rendergeschwindigkeiten, nicht die Bildrate des Videos.",
            "Current: frames in the last 5 seconds. Average: this stage's complete frame rendering, including section changes. Min/Max: lowest/highest complete 5-second window. Preparation and file finalization are excluded. These are render speeds, not the video's frame rate.");
        Show(null);
    }
    internal void Show(ExportSpeed? speed)
    {
        // An average of zero or below is shown as a dash rather than 0.0; any missing value also
        // becomes a dash.
        double?[] current = [speed?.Current, speed is { Average: > 0 } ? speed.Average : null, speed?.Maximum, speed?.Minimum];
        for (var i = 0; i < current.Length; i++) values[i].Text = current[i]?.ToString("0.0") ?? "—";
        // The format always shows a sign: 2.34 gives "+2.3", -1 gives "-1.0" and zero gives "0.0";
        // with no change yet the measuring message is shown instead.
        change.Text = speed?.Change is { } delta ? UiStrings.T("Änderung zum vorherigen 5-Sekunden-Fenster: ", "Change from the previous 5-second window: ") + delta.ToString("+0.0;-0.0;0.0") + " FPS" :
            UiStrings.T("Aktuelles Tempo wird über 5 Sekunden gemessen …", "Measuring current speed over 5 seconds …");
        // Left empty unless both the maximum and minimum times are known.
        extrema.Text = speed?.MaximumAt is { } maximum && speed.MinimumAt is { } minimum ?
            UiStrings.T("Seit Beginn dieser Phase: Maximum bei ", "Since this stage began: maximum at ") + VideoExport.Time(maximum, '.') + UiStrings.T(" · Minimum bei ", " · minimum at ") + VideoExport.Time(minimum, '.') : "";
    }
}
