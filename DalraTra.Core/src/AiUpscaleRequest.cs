/*
 * Carries the settings of one upscale job; only source, output, runtime directory and target size
 * lack defaults.
 */
namespace DalraTra.Core;

public sealed record AiUpscaleRequest(string Source,string Output,string RuntimeDirectory,int Width,int Height,double Start=0,double? Duration=null,uint Quality=18,float Strength=.5f,Guid? RunId=null,
 bool ConvertSdrToHdr=false,double ReferenceWhiteNits=203,VideoEncoder OutputEncoder=VideoEncoder.H265Nvidia,int OutputQuality=18,EncodingSpeed OutputSpeed=EncodingSpeed.Balanced,bool CopyAudio=false);
