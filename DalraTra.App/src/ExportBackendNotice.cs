using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DalraTra.App;

/// <summary>
/// Names the route an export actually takes (CPU or GPU for composition and encoding, or how a
/// layer is prepared), so the progress dialog never claims acceleration that is not in use.
/// </summary>
internal sealed class ExportBackendNotice : StackPanel
{
    /// <summary>The preview's backend colours: green for GPU work, salmon for CPU work and steel
    /// blue for prepared or fallback steps.</summary>
    internal static Brush GpuColor => Brushes.LightGreen;
    internal static Brush CpuColor => Brushes.Salmon;
    internal static Brush PreparedColor => Brushes.LightSteelBlue;

    internal TextBlock StatusLine { get; } = new() { TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold };
    internal TextBlock Explanation { get; } = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 3, 0, 0) };

    internal ExportBackendNotice()
    {
        Margin = new Thickness(0, 4, 0, 8);
        Children.Add(StatusLine);
        Children.Add(Explanation);
    }

    /// <summary>
    /// Core writes its route reasons as "Deutsch / English"; only the half in the interface
    /// language is shown. A reason without that separator is shown whole.
    /// </summary>
    internal static string LocalReason(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason)) return "";
        int split = reason.IndexOf(" / ", StringComparison.Ordinal);
        return split < 0 ? reason : UiStrings.T(reason[..split], reason[(split + 3)..]);
    }

    /// <summary>The first line of the local reason; the log path that follows stays in the tooltip.</summary>
    internal static string ShortReason(string? reason) => LocalReason(reason).Split('\n')[0];

    /// <summary>Composition and encoding of the video render, reported whenever its route changes.</summary>
    internal void Encoding(bool nvidia, string encoderName, bool usesGpu, string? reason, bool mixed, bool fallback)
    {
        StatusLine.Text = (usesGpu
            ? mixed ? UiStrings.T("Bildaufbau: GPU mit CPU-Abschnitten · Codierung: GPU", "Composition: GPU with CPU sections · encoding: GPU")
                : UiStrings.T("Bildaufbau und Codierung: GPU", "Composition and encoding: GPU")
            : nvidia ? UiStrings.T("Farbumrechnung / Bildaufbau: CPU · Codierung: GPU", "Colour conversion / composition: CPU · encoding: GPU")
                : UiStrings.T("Farbumrechnung / Bildaufbau und Codierung: CPU", "Colour conversion / composition and encoding: CPU"))
            + " (" + encoderName + ")" + (fallback ? UiStrings.T(" · Rückfall", " · fallback") : "");
        // Same colours as the section line: GPU green, a fallback that left the GPU steel blue,
        // everything else CPU.
        StatusLine.Foreground = usesGpu ? GpuColor : fallback ? PreparedColor : CpuColor;
        Show(reason is null ? null : LocalReason(reason));
    }

    /// <summary>How the named text or graphic layer is being prepared before the render.</summary>
    internal void Layer(LayerRenderBackend backend, string? layer)
    {
        StatusLine.Text = (layer is null ? "" : layer + " · ")
            + (backend.UsesGpu ? UiStrings.T("Ebenenvorbereitung: GPU", "Layer preparation: GPU")
                : backend.IsFallback ? UiStrings.T("Ebenenvorbereitung: CPU · Rückfall", "Layer preparation: CPU · fallback")
                : UiStrings.T("Ebenenvorbereitung: CPU", "Layer preparation: CPU"));
        StatusLine.Foreground = backend.UsesGpu ? GpuColor : backend.IsFallback ? PreparedColor : CpuColor;
        Show(backend.Detail);
    }

    private void Show(string? detail)
    {
        Explanation.Text = detail ?? "";
        Explanation.Visibility = string.IsNullOrWhiteSpace(detail) ? Visibility.Collapsed : Visibility.Visible;
    }
}
