/*
 * A vertical panel with two labelled drop-downs for live preview resolution and frame rate,
 * followed by a wrapped note. Callers read the choices through PreviewHeight and PreviewFps, which
 * unbox the selected items as int.
 */
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class CapturePreviewSettings : StackPanel
{
    internal ComboBox Resolution { get; }
    internal ComboBox FrameRate { get; }
    /// <summary>
    /// Unboxing a null SelectedItem to int throws, so these properties depend on each combo box
    /// holding a selection set in the constructor.
    /// </summary>
    internal int PreviewHeight => (int)Resolution.SelectedItem!;
    internal int PreviewFps => (int)FrameRate.SelectedItem!;

    internal CapturePreviewSettings(CaptureConfiguration? previous, int fps)
    {
        // Heights are offered largest first and shown as "1080p" and so on. Without a previous
        // configuration, the preview starts at 540p.
        Resolution = new() { ItemsSource = new[] { 1080, 720, 540 }, ItemStringFormat = "{0}p", SelectedItem = previous?.EffectiveLivePreviewHeight ?? 540, Margin = new(0, 4, 0, 10) };
        // The incoming fps is used as the initial selection exactly as given.
        FrameRate = new() { ItemsSource = new[] { 10, 15, 30, 60 }, ItemStringFormat = "{0} FPS", SelectedItem = fps, Margin = new(0, 4, 0, 10) };
        Children.Add(new TextBlock { Text = UiStrings.T("Live-Vorschau · Auflösung", "Live preview · resolution") });
        Children.Add(Resolution);
        Children.Add(new TextBlock { Text = UiStrings.T("Live-Vorschau · Bilder pro Sekunde", "Live preview · frames per second") });
        Children.Add(FrameRate);
        Children.Add(new TextBlock
        {
            Text = UiStrings.T("Diese beiden Einstellungen gelten direkt für die Live-Vorschau. Kleinere Werte entlasten den Rechner. Die Quelle wird nicht hochskaliert. Aufnahmequalität und Exportqualität stellst du unabhängig davon ein.",
                "These two settings directly control live preview. Lower values reduce load. Sources are never upscaled. Recording and export quality are set independently."),
            TextWrapping = TextWrapping.Wrap, Margin = new(0, 0, 0, 14)
        });
    }
}
