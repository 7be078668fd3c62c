/*
 * Maps the chosen scaling filter to its lowercase name and builds the suffix each scale backend
 * expects: flags for CPU, interp_algo for CUDA, and matching upscaler and downscaler values for
 * Vulkan. Values outside the three listed filters throw ArgumentOutOfRangeException.
 */
namespace DalraTra.Core;

public static class ExportScaling
{
    public static string Name(VideoScalingFilter filter) => filter switch
    {
        VideoScalingFilter.Bilinear => "bilinear",
        VideoScalingFilter.Bicubic => "bicubic",
        VideoScalingFilter.Lanczos => "lanczos",
        _ => throw new ArgumentOutOfRangeException(nameof(filter))
    };

    public static string Cpu(VideoExportOptions options) => ":flags=" + Name(options.ScalingFilter);
    public static string Cuda(VideoExportOptions options) => ":interp_algo=" + Name(options.ScalingFilter);
    public static string Vulkan(VideoExportOptions options)
    {
        var filter = Name(options.ScalingFilter);
        return $":upscaler={filter}:downscaler={filter}";
    }
}
