using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DalraTra.App;

/// <summary>
/// Status pinned under the capture panel while a session ends: finishing every take can take a
/// while, so it shows that work goes on and for how long. Disposing stops its clock.
/// </summary>
internal sealed class CaptureFinishProgress : StackPanel, IDisposable
{
    private readonly DispatcherTimer clock = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Stopwatch elapsed = Stopwatch.StartNew();
    private readonly TextBlock text = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) };

    public CaptureFinishProgress()
    {
        Margin = new Thickness(0, 6, 0, 6);
        Children.Add(text);
        Children.Add(new ProgressBar { IsIndeterminate = true, Height = 6 });
        Update();
        clock.Tick += (_, _) => Update();
        clock.Start();
    }

    private void Update() => text.Text = UiStrings.T("Aufnahmen werden abgeschlossen und gesichert … ", "Finishing and saving recordings … ")
        + $"{(int)elapsed.Elapsed.TotalSeconds} s";

    public void Dispose() => clock.Stop();
}
