/*
 * Reads static HDR metadata with ffprobe and measures content light levels by decoding the video
 * with ffmpeg. Read probes 32 packets from a start point and bounds the JSON it collects. Parse
 * then validates the mastering display and light-level side data and requires every repeat to
 * agree. Measure decodes every frame to planar 16-bit PQ RGB, tries CUDA first, retries on the CPU
 * after an I/O failure, and passes each frame to HdrLightMeter, which tracks the peak and the
 * maximum frame average. Both child processes are killed on cancellation and in finally blocks.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
namespace DalraTra.Core;
internal static class AiHdrMetadata{
 /// <summary>
 /// Keeps the PQ transfer and BT.2020 primaries while converting limited-range YUV to full-range
 /// RGB, so each 16-bit sample is a PQ code from 0 to 65535 that indexes the nits table directly.
 /// </summary>
 internal const string MeasurementFilter="zscale=pin=bt2020:tin=smpte2084:min=bt2020nc:rin=limited:p=bt2020:t=smpte2084:m=gbr:r=full,format=gbrp16le";
 internal static HdrStaticMetadata Read(string path,string ffprobe,double start,CancellationToken token){
  // A 30-second limit is linked to the caller's token, and either one kills ffprobe, which ends
  // the waits below.
  using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));
  // Produces "<start>%+#32": start 12.5 gives "12.5%+#32", and start 0 leaves the start empty so
  // reading begins at the file start. Invariant culture keeps the dot as decimal separator.
  string intervals=(start>0?start.ToString("0.########",CultureInfo.InvariantCulture):"")+"%+#32";
  using var p=AiUpscaleJob.NewProcess(ffprobe,["-v","error","-protocol_whitelist","file","-select_streams","v:0","-read_intervals",intervals,"-show_entries","stream_side_data:frame_side_data","-of","json",path]);
  p.Start();p.StandardInput.Close();using var r=timeout.Token.Register(()=>AiUpscaleJob.Kill(p));
  // Both pipes are drained concurrently before waiting for exit, so a full pipe buffer cannot
  // stall ffprobe.
  try{Task<string>err=AiUpscaleJob.TailAsync(p.StandardError);
   Task<string>outTask=ReadBounded(p.StandardOutput,timeout.Token);
   p.WaitForExitAsync(timeout.Token).GetAwaiter().GetResult();
   string json=outTask.GetAwaiter().GetResult();
   string diagnostics=err.GetAwaiter().GetResult();
   if(p.ExitCode!=0)throw new IOException("HDR-Metadaten konnten nicht gelesen werden. "+diagnostics);
   return Parse(json);}
  finally{AiUpscaleJob.Kill(p);}
 }
 static async Task<string>ReadBounded(StreamReader reader,CancellationToken token){
  StringBuilder text=new();char[]buffer=new char[4096];int read;
  // Stops at 2,000,000 characters, so an oversized probe result fails instead of growing without
  // bound.
  while((read=await reader.ReadAsync(buffer.AsMemory(),token))>0){if(text.Length+read>2_000_000)throw new InvalidDataException("Zu große HDR-Metadaten.");text.Append(buffer,0,read);}
  return text.ToString();
 }
 /// <summary>
 /// Stream-level side data is read before frame-level side data; either record stays null when
 /// absent, so input without side data yields (null, null).
 /// </summary>
 internal static HdrStaticMetadata Parse(string json){
  using var document=JsonDocument.Parse(json);HdrMastering?mastering=null;HdrLightLevel?light=null;
  foreach(string collection in new[]{"streams","frames"}){
   if(!document.RootElement.TryGetProperty(collection,out JsonElement items))continue;
   foreach(var item in items.EnumerateArray()){if(!item.TryGetProperty("side_data_list",out var list))continue;
    foreach(var side in list.EnumerateArray()){
     // Chromaticity becomes units of 0.00002 (×50000, at most 50000) and luminance becomes units
     // of 0.0001 cd/m² (×10000), the units later written into the SEI and MP4 boxes.
     ushort S(string name)=>(ushort)Units(side,name,50000,50000);uint L(string name)=>Units(side,name,10000,uint.MaxValue);
     if(!side.TryGetProperty("side_data_type",out var type))continue;
     if(type.GetString()=="Mastering display metadata"){var value=new HdrMastering(S("red_x"),S("red_y"),S("green_x"),S("green_y"),S("blue_x"),S("blue_y"),S("white_point_x"),S("white_point_y"),L("max_luminance"),L("min_luminance"));
      // Besides the range checks, rejects any x+y above 1.0 and collinear red, green and blue
      // points, because a zero cross product of (R−B) and (G−B) means no gamut triangle. The long
      // casts keep products of differences of up to ±50000 from overflowing int.
      if(value.Maximum==0||value.Minimum>value.Maximum||value.Rx+value.Ry>50000||value.Gx+value.Gy>50000||value.Bx+value.By>50000||value.Wx+value.Wy>50000||(long)(value.Rx-value.Bx)*(value.Gy-value.By)==(long)(value.Gx-value.Bx)*(value.Ry-value.By))throw new InvalidDataException("Ungültige HDR-Mastering-Daten in der Quelle.");
      // A repeat that compares equal is accepted; a differing one throws instead of picking either
      // value.
      if(mastering!=null&&mastering!=value)throw new InvalidDataException("Wechselnde HDR-Mastering-Daten werden beim KI-Upscaling noch nicht unterstützt.");mastering=value;}
     else if(type.GetString()=="Content light level metadata"){var value=new HdrLightLevel((ushort)Units(side,"max_content",1,65535),(ushort)Units(side,"max_average",1,65535));
      if(light!=null&&light!=value)throw new InvalidDataException("Widersprüchliche statische HDR-Helligkeitsangaben.");light=value;}}}
   }
  return new(mastering,light);
 }
 /// <summary>
 /// Accepts a number or "num/den", requires a numerator ≥ 0 and a denominator &gt; 0, and returns
 /// the value in 1/scale units: "34000/50000" at scale 50000 gives 34000, and "1000/1" at scale
 /// 10000 gives 10000000.
 /// </summary>
 static uint Units(JsonElement item,string key,uint scale,uint maximum){
  if(!item.TryGetProperty(key,out var element))throw new InvalidDataException("Unvollständige HDR-Metadaten: "+key);
  string raw=(element.ValueKind==JsonValueKind.String?element.GetString():element.GetRawText())??"";
  string[]parts=raw.Split('/');
  if(parts.Length>2||!decimal.TryParse(parts[0],NumberStyles.Float,CultureInfo.InvariantCulture,out decimal numerator)||numerator<0)throw new InvalidDataException("Ungültiger HDR-Wert: "+key);
  decimal denominator=1;if(parts.Length==2&&(!decimal.TryParse(parts[1],NumberStyles.Float,CultureInfo.InvariantCulture,out denominator)||denominator<=0))throw new InvalidDataException("Ungültiger HDR-Nenner: "+key);
  decimal exact;try{exact=numerator/denominator*scale;}catch(OverflowException){throw new InvalidDataException("HDR-Wert außerhalb des Wertebereichs: "+key);}
  decimal rounded=decimal.Round(exact,0,MidpointRounding.AwayFromZero);
  // The rounded value must lie within 0.001 unit of the exact one and not exceed maximum. For
  // example, 0.6800001 × 50000 = 34000.005 is off by 0.005 and throws.
  if(rounded>maximum||Math.Abs(exact-rounded)>.001m)throw new InvalidDataException("HDR-Wert nicht verlustfrei darstellbar: "+key);return(uint)rounded;
 }
 /// <summary>
 /// The CPU retry runs only after an IOException raised while the caller has not cancelled; other
 /// exceptions propagate, and preferHardware false runs only the CPU pass.
 /// </summary>
 internal static HdrLightLevel Measure(string file,string ffmpeg,int width,int height,long expected,IProgress<AiUpscaleProgress>?progress,CancellationToken token,bool preferHardware=true){
  token.ThrowIfCancellationRequested();
  if(preferHardware){
    try{return MeasurePass(file,ffmpeg,width,height,expected,progress,token,true);}
    catch(IOException)when(!token.IsCancellationRequested){return MeasurePass(file,ffmpeg,width,height,expected,progress,token,false);}
  }
  return MeasurePass(file,ffmpeg,width,height,expected,progress,token,false);
 }
 static HdrLightLevel MeasurePass(string file,string ffmpeg,int width,int height,long expected,IProgress<AiUpscaleProgress>?progress,CancellationToken token,bool hardware){
  string backend=hardware?"nvdec-cpu":"cpu";
  // Half the processor count, clamped to 2..8: 6 cores give 3, and 32 cores give 8.
  List<string>args=new(){"-hide_banner","-v","error","-nostdin","-threads",Math.Clamp(Environment.ProcessorCount/2,2,8).ToString(CultureInfo.InvariantCulture),"-filter_threads","2"};
  if(hardware)args.AddRange(["-hwaccel","cuda","-hwaccel_output_format","cuda"]);
  string pipeName="albenia-hdr-measure-"+Guid.NewGuid().ToString("N");
  // On Windows, frames arrive over a uniquely named, current-user-only inbound pipe with a 4 MiB
  // buffer; elsewhere pipe is null and ffmpeg writes to stdout.
  var pipe=OperatingSystem.IsWindows()?new NamedPipeServerStream(pipeName,PipeDirection.In,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous|PipeOptions.CurrentUserOnly,4*1024*1024,0):null;
  try{
   args.AddRange(["-i",file,"-map","0:v:0","-an","-sn","-dn","-vf",(hardware?"hwdownload,format=p010le,":"")+MeasurementFilter,"-fps_mode","passthrough","-avioflags","direct","-f","rawvideo","-y",pipe==null?"pipe:1":@"\\.\pipe\"+pipeName]);
   using var p=AiUpscaleJob.NewProcess(ffmpeg,args);p.Start();p.StandardInput.Close();using var cancel=token.Register(()=>AiUpscaleJob.Kill(p));
   // A frame is three planes of 2-byte samples, so 3840×2160×6 = 49766400 bytes, and checked turns
   // an int overflow into an exception. The read loop fills one whole frame per pass: zero bytes
   // at a frame boundary ends the input, while a short frame throws.
   try{Task<string>err=AiUpscaleJob.TailAsync(p.StandardError);int frameSize=checked(width*height*6);byte[]frame=new byte[frameSize];var meter=new HdrLightMeter();var clock=Stopwatch.StartNew();double last=-1;
    progress?.Report(new("hdr-measuring",0,0,expected.ToString(CultureInfo.InvariantCulture)){Backend=backend});
    Task<string>? errTask=pipe==null?null:AiUpscaleJob.TailAsync(p.StandardOutput);Stream input;
    if(pipe!=null){
     using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(15));
     Task connect=pipe.WaitForConnectionAsync(timeout.Token),ended=p.WaitForExitAsync(token);Task.WhenAny(connect,ended).GetAwaiter().GetResult();
     token.ThrowIfCancellationRequested();
     // An exit before connecting, or a connect timeout the caller did not cause, becomes an
     // IOException so that Measure can fall back to the CPU.
     if(ended.IsCompleted&&!pipe.IsConnected)throw new IOException("HDR-Decoder konnte nicht gestartet werden. "+err.GetAwaiter().GetResult());
     try{connect.GetAwaiter().GetResult();}catch(OperationCanceledException)when(!token.IsCancellationRequested){throw new IOException("HDR-Bildverbindung konnte nicht hergestellt werden.");}
    }input=pipe??p.StandardOutput.BaseStream;
    while(true){token.ThrowIfCancellationRequested();int total=0;while(total<frame.Length){int count=input.Read(frame,total,frame.Length-total);if(count==0)break;total+=count;}token.ThrowIfCancellationRequested();if(total==0)break;if(total!=frameSize)throw new IOException("Unvollständiges Bild bei der HDR-Messung.");meter.AddFrame(frame);
     if(clock.Elapsed.TotalSeconds-last>.5){last=clock.Elapsed.TotalSeconds;progress?.Report(new("hdr-measuring",meter.Frames,last,expected.ToString(CultureInfo.InvariantCulture)){Backend=backend});}
    }p.WaitForExitAsync(token).GetAwaiter().GetResult();string diagnostics=err.GetAwaiter().GetResult();token.ThrowIfCancellationRequested();if(errTask!=null)errTask.GetAwaiter().GetResult();
    // The measured frame count must equal a non-zero expected count; any mismatch fails the pass.
    if(p.ExitCode!=0||meter.Frames!=expected||expected==0)throw new IOException("Die HDR-Messung hat nicht alle Ausgabebilder erfasst. "+diagnostics);return meter.Result;}
   finally{AiUpscaleJob.Kill(p);}
  }finally{pipe?.Dispose();}
 }
}
/// <summary>
/// Accumulates the brightest pixel and the highest per-frame mean over planar 16-bit PQ frames,
/// both in nits.
/// </summary>
internal sealed class HdrLightMeter{
 static readonly double[]Nits=Enumerable.Range(0,65536).Select(i=>PqToNits(i/65535.0)).ToArray();
 double peak,average;internal long Frames{get;private set;}
 /// <summary>
 /// SMPTE ST 2084 EOTF: clamps the normalised code to 0..1 and returns cd/m², so 0 gives 0 and 1
 /// gives 10000.
 /// </summary>
 internal static double PqToNits(double code){
  const double m1=2610/16384.0,m2=2523/4096.0*128,c1=3424/4096.0,c2=2413/4096.0*32,c3=2392/4096.0*32;
  double p=Math.Pow(Math.Clamp(code,0,1),1/m2);return 10000*Math.Pow(Math.Max(p-c1,0)/(c2-c3*p),1/m1);}
 internal void AddFrame(byte[]planar){
  // Reinterpreting the bytes as ushort relies on a little-endian host to match gbrp16le.
  if(!BitConverter.IsLittleEndian||planar.Length==0||planar.Length%6!=0)throw new InvalidDataException("Ungültiges HDR-Messbild.");
  Span<ushort>values=MemoryMarshal.Cast<byte,ushort>(planar.AsSpan());int planeSize=values.Length/3;double sum=0;ushort maximum=0;
  // A pixel's level is the largest of its three components. The frame's largest code feeds peak,
  // and the mean of the per-pixel nits feeds average, which keeps the largest frame mean seen
  // rather than an overall mean.
  for(int i=0;i<planeSize;i++){ushort v=Math.Max(values[i],Math.Max(values[i+planeSize],values[i+planeSize*2]));maximum=Math.Max(maximum,v);sum+=Nits[v];}
  peak=Math.Max(peak,Nits[maximum]);average=Math.Max(average,sum/planeSize);Frames++;
 }
 /// <summary>
 /// Rounded up to whole nits; table values never exceed 10000, so the ushort cast fits.
 /// </summary>
 internal HdrLightLevel Result=>new((ushort)Math.Ceiling(peak),(ushort)Math.Ceiling(average));
}
