/*
 * Shows live GPU and render-process figures in three wrapping text lines and hides whatever has no
 * data. Show receives the latest samples: a null GPU sample hides the GPU and driver-report lines,
 * a null process sample hides the resource line, and both null collapse the whole panel.
 * ClockReasons turns the driver's clock-limit bit mask into readable labels and is also used by
 * the diagnostics summary.
 */
using System.Windows;
using System.Windows.Controls;
using DalraTra.Core;

namespace DalraTra.App;

internal sealed class ExportHardwarePanel : StackPanel
{
    private readonly TextBlock hardware = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock resources = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock reasons = new() { TextWrapping = TextWrapping.Wrap };
    internal ExportHardwarePanel()
    {
        Margin = new Thickness(0, 3, 0, 4);
        Children.Add(hardware);
        Children.Add(resources);
        Children.Add(reasons);
        ToolTip = UiStrings.T("CPU und RAM: nur der aktuelle FFmpeg-Renderprozess, CPU relativ zu allen verfügbaren Prozessorkernen. GPU-Werte: gesamtes NVIDIA-Gerät, auch andere Programme. Treibermeldungen sind Hinweise, kein Beweis für die Ursache eines Tempoabfalls. Prozess-I/O einschließlich Pipes steht im lokalen Protokoll; es ist keine Messung der Festplattengeschwindigkeit.",
            "CPU and RAM: current FFmpeg render process only; CPU relative to all available processor cores. GPU: the entire NVIDIA device, including other apps. Driver reports are clues, not proof of a slowdown's cause. Process I/O including pipes is in the local log; it is not a disk-speed measurement.");
        // Starting with no data leaves the panel collapsed until the first sample arrives.
        Show(null, null);
    }
    internal void Show(ExportProcessSample? process, NvidiaExportSample? gpu)
    {
        hardware.Visibility = gpu is null ? Visibility.Collapsed : Visibility.Visible;
        // The driver-report line comes from the GPU sample, so it shares the GPU line's
        // visibility.
        reasons.Visibility = hardware.Visibility;
        resources.Visibility = process is null ? Visibility.Collapsed : Visibility.Visible;
        Visibility = gpu is null && process is null ? Visibility.Collapsed : Visibility.Visible;
        // When a sample is null its text blocks keep their previous text but stay hidden.
        if (gpu is not null)
        {
            hardware.Text = UiStrings.T("GPU-Videoencoder: ", "GPU video encoder: ") + $"{gpu.VideoClockMHz:N0} MHz · Encoder: {gpu.EncoderPercent} % · {gpu.Temperature} °C" + Environment.NewLine +
                "GPU: " + $"{gpu.GpuPercent} % · Decoder: {gpu.DecoderPercent?.ToString() ?? "—"} % · VRAM: {gpu.UsedBytes / 1048576.0:N0} MiB";
            reasons.Text = UiStrings.T("Treiber meldet: ", "Driver reports: ") + ClockReasons(gpu.ClockReasons);
        }
        if (process is not null) resources.Text = UiStrings.T("Renderprozess · CPU: ", "Render process · CPU: ") + $"{process.CpuPercent?.ToString("0.0") ?? "—"} % · RAM: {process.WorkingSetBytes / 1048576.0:N0} MiB";
    }
    /// <summary>
    /// Null gives "unavailable" and zero gives "no active clock limit reported"; otherwise each set
    /// known bit adds a label, and any remaining bits are gathered into one hex entry, so 0x204
    /// gives "power limit · other flags 0x200".
    /// </summary>
    internal static string ClockReasons(ulong? reasons)
    {
        if (reasons is null) return UiStrings.T("nicht verfügbar", "unavailable");
        if (reasons == 0) return UiStrings.T("keine aktive Taktbegrenzung gemeldet", "no active clock limit reported");
        List<string> labels = [];
        ulong known = 0;
        // Each call marks its bit as known even when it is not set, so after all nine calls known
        // covers 0x1FF.
        void add(ulong bit, string de, string en)
        {
            known |= bit;
            if ((reasons.Value & bit) != 0) labels.Add(UiStrings.T(de, en));
        }
        add(0x1, "GPU-Leerlauf", "GPU idle");
        add(0x2, "Anwendungstakt-Vorgabe", "application clock setting");
        add(0x4, "Leistungsgrenze", "power limit");
        add(0x8, "Hardware-Taktreduzierung (Ursache offen)", "hardware slowdown (cause unspecified)");
        add(0x10, "Sync-Boost-Gruppe", "sync boost group");
        add(0x20, "thermische Software-Begrenzung", "software thermal limit");
        add(0x40, "thermische Hardware-Begrenzung", "hardware thermal limit");
        add(0x80, "externe Leistungsbegrenzung", "external power brake");
        add(0x100, "Bildschirmtakt-Vorgabe", "display clock setting");
        // Only bits outside the named ones reach this label, shown in hex without leading zeros.
        if ((reasons.Value & ~known) != 0) labels.Add(UiStrings.T("weitere Flags 0x", "other flags 0x") + (reasons.Value & ~known).ToString("X"));
        return string.Join(" · ", labels);
    }
}
