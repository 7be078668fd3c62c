/*
 * Declares the encoder, scaling filter and VTT preview enums, which default to H264, Bicubic and
 * Auto.
 */
namespace DalraTra.Core;

public enum VideoEncoder { H264, H265, H264Nvidia, H265Nvidia, Av1Nvidia }

public enum VideoScalingFilter { Bicubic, Bilinear, Lanczos }

public enum VttPreviewProfile { Auto, WebVtt, YouTube }
