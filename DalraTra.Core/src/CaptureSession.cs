/*
 * Runs ffmpeg to record screen, camera and microphone inputs into files, and tells the caller when
 * recorded media has actually started. Arguments builds the input options and OutputArguments
 * builds the per-file encoding. StartAsync launches the process, optionally with a CPU HDR source,
 * and waits for a first progress line, JPEG frame or encoded packet. Background readers parse
 * ffmpeg's output, and the first such signal fixes the time origin used by Time. StopAsync runs
 * once and is shared by every caller: it stops the HDR source first, ends ffmpeg, drains the
 * readers and turns failures into IOExceptions. DisposeAsync goes through StopAsync.
 */
using System.Buffers;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DalraTra.Core;

public sealed class CaptureSession:IAsyncDisposable{
    /// <summary>
    /// errors keeps the recent non-progress stderr lines for exception messages; clock starts only
    /// when recorded media starts.
    /// </summary>
    private readonly Process process;private readonly StringBuilder errors=new();private readonly Stopwatch clock=new();
    /// <summary>
    /// ready completes on the first media signal. Asynchronous continuations keep the waiting
    /// StartProcessAsync from running on a reader task.
    /// </summary>
    private readonly TaskCompletionSource ready=new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly bool livePreview;private readonly CapturePreviewStream? sharedPreview;private readonly CaptureHdrCpuInput? cpuInput;
    /// <summary>
    /// recordedMediaStarted is a 0/1 flag switched with Interlocked, so only the first signal sets
    /// initialTime and starts clock.
    /// </summary>
    private volatile bool previewEnabled=true;private double initialTime;private int recordedMediaStarted;
    public static Func<ScreenCaptureOptions,CaptureClock,ICaptureHdrFrames>? HdrFramesFactory{get;set;}
    private readonly Task reader;private readonly Task errorReader;private Task? stopTask;
    /// <summary>
    /// Time adds the elapsed seconds to the first reported output time; initialTime 0.5 with 2 s
    /// elapsed gives 2.5.
    /// </summary>
    public CaptureFiles Files{get;}public double Time=>initialTime+clock.Elapsed.TotalSeconds;
    /// <summary>
    /// Turning preview off also clears the cached JPEG, so PreviewFrame no longer returns a stale
    /// image on the non-shared path.
    /// </summary>
    public bool HasExited=>process.HasExited;public bool PreviewEnabled{get=>previewEnabled;set{previewEnabled=value;if(sharedPreview!=null)sharedPreview.Enabled=value;if(!value)Volatile.Write(ref previewFrame,null);}}
    /// <summary>
    /// A shared preview's frame takes precedence; otherwise the last JPEG written by ReadPreview is
    /// returned.
    /// </summary>
    public byte[]? PreviewFrame=>sharedPreview?.Frame??Volatile.Read(ref previewFrame);byte[]? previewFrame;
    internal int PreviewDecoderStarts=>sharedPreview?.DecoderStarts??0;
    internal int ActivePreviewDecoders=>sharedPreview?.ActiveDecoders??0;
    internal int DecodedPreviewFrames=>sharedPreview?.DecodedFrames??0;
    internal int PreviewOverflowBytes=>sharedPreview?.OverflowBytes??0;
    internal double PreviewCpuSeconds=>sharedPreview?.CpuSeconds??0;
    internal double RecorderCpuSeconds=>process.TotalProcessorTime.TotalSeconds;
    internal CaptureHdrCpuInput.Metrics? CpuHdrStatistics=>cpuInput?.Statistics;
    public bool GpuPreview=>sharedPreview?.UsesGpu==true&&PreviewEnabled;public string? PreviewFallbackReason=>sharedPreview?.FallbackReason;
    /// <summary>
    /// All three streams are redirected: stdin carries the quit command, and stdout and stderr
    /// carry progress, preview data and errors.
    /// </summary>
    public static ProcessStartInfo StartInfo()=>new(MediaTools.Find("ffmpeg")){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardErrorEncoding=Encoding.UTF8,StandardOutputEncoding=Encoding.UTF8};
    public static IReadOnlyList<string> Arguments(CaptureOptions options,CaptureFiles files,CaptureClock? clock=null){
        // Progress goes to stderr when live preview needs stdout for frame data, and to stdout
        // otherwise. -n makes ffmpeg refuse to overwrite existing outputs.
        options.Validate();var args=new List<string>{"-hide_banner","-loglevel","warning","-n","-stats_period","0.1","-progress",options.LivePreview?"pipe:2":"pipe:1","-nostats","-filter_threads","2"};
        // Inputs use wallclock timestamps. With a shared clock, -itsoffset subtracts its Unix
        // seconds so timestamps are relative to that clock; UnixSeconds 100.5 gives "-100.500000".
        // Without a clock, a later input syncs to the first one.
        void InputClock(bool sync){args.AddRange(["-thread_queue_size","32","-use_wallclock_as_timestamps","1"]);
            if(clock!=null)args.AddRange(["-itsoffset",(-clock.UnixSeconds).ToString("F6",CultureInfo.InvariantCulture)]);else if(sync)args.AddRange(["-isync","0"]);
        }
        // CPU HDR frames arrive as Matroska on a placeholder "pipe:0" input that StartAsync
        // replaces with the encoder path. -nostdin means ffmpeg cannot be sent "q" on this path.
        if(options.Screen is {} screen){if(CpuHdrInput(options))args.AddRange(["-nostdin","-thread_queue_size","2","-nofind_stream_info","-f","matroska","-i","pipe:0"]);else{
        // Graphics capture reads GPU frames through a lavfi source and downloads them: float16
        // RGBA for HDR, BGRA for SDR. When HDR is on, a further pixel format is appended.
        InputClock(false);if(screen.GraphicsCapture){args.Add("-nofind_stream_info");bool hdr=options.VideoSettings?.ColorMode is CaptureColorMode.HdrToSdr or CaptureColorMode.PreserveHdr;string pixels=hdr?"rgbaf16":"bgra";
                args.AddRange(["-f","lavfi",
        "-i",ScreenInput(screen,hdr)+",hwdownload,format="+pixels+(hdr?","+(PqCaptureInput(options)?VideoColorConversion.CaptureEncoderPixels:VideoColorConversion.CapturePixels):""),
                ]);
        }else args.AddRange(["-f","gdigrab","-framerate",screen.Fps.ToString(CultureInfo.InvariantCulture),"-draw_mouse",screen.Cursor?"1":"0",
                    "-offset_x",(screen.WindowHandle==0?screen.X:0).ToString(CultureInfo.InvariantCulture),
                    "-offset_y",(screen.WindowHandle==0?screen.Y:0).ToString(CultureInfo.InvariantCulture),
                    "-video_size",$"{screen.Width}x{screen.Height}",
                    "-i",screen.WindowHandle==0?"desktop":"hwnd="+screen.WindowHandle.ToString(CultureInfo.InvariantCulture)]);}}
        // Camera and microphone share one dshow input, for example "video=Cam:audio=Mic", so both
        // streams sit in the same input index.
        if(options.Camera!=null||options.Microphone!=null){
            // Input sync is requested only when a screen input comes first.
            InputClock(options.Screen!=null);
            args.AddRange(["-rtbufsize","512M","-f","dshow"]);
            var format=options.Format;
            // Size, rate, pixel format and codec options apply only when a camera is recorded and
            // a format is given.
            if(options.Camera!=null&&format!=null) {
                args.AddRange(["-video_size",$"{format.Width}x{format.Height}","-framerate",format.Fps.ToString(CultureInfo.InvariantCulture),"-use_video_device_timestamps","0"]);
                if(format.PixelFormat!=null)args.AddRange(["-pixel_format",format.PixelFormat]);
                if(format.Codec!=null)args.AddRange(["-vcodec",format.Codec]);
            }
            var inputs=new List<string>();if(options.Camera!=null)inputs.Add("video="+options.Camera);if(options.Microphone!=null)inputs.Add("audio="+options.Microphone);
            args.AddRange(["-i",string.Join(":",inputs)]);
        }
        // -copyts keeps input timestamps. -start_at_zero is added only without a shared clock,
        // because -itsoffset already rebases them when a clock is given.
        args.Add("-copyts");if(clock==null)args.Add("-start_at_zero");args.AddRange(OutputArguments(options,files));
        return args;
    }
    /// <summary>
    /// PQ capture means the screen source already delivers encoder-ready HDR pixels, so the outputs
    /// skip the colour conversion and the even-size padding.
    /// </summary>
    internal static bool PqCaptureInput(CaptureOptions options)=>options.SharedPreview&&options.Screen!=null&&options.VideoSettings?.ColorMode==CaptureColorMode.PreserveHdr;
    /// <summary>
    /// The CPU HDR path is the PQ case with CPU processing selected.
    /// </summary>
    internal static bool CpuHdrInput(CaptureOptions options)=>PqCaptureInput(options)&&options.VideoSettings?.HdrProcessing==CaptureHdrProcessing.Cpu;
    /// <summary>
    /// With no window handle, the monitor handle is captured; crop values are passed through
    /// unchanged.
    /// </summary>
    internal static string ScreenInput(ScreenCaptureOptions screen,bool hdr)=>$"gfxcapture={(screen.WindowHandle==0?$"hmonitor={screen.MonitorHandle}":$"hwnd={screen.WindowHandle}")}:max_framerate={screen.Fps}:capture_cursor={(screen.Cursor?1:0)}:capture_border=0:display_border=0:crop_left={screen.CropX}:crop_top={screen.CropY}:crop_right={screen.CropRight}:crop_bottom={screen.CropBottom}:output_fmt={(hdr?"rgbaf16":"bgra")}";
    public static IReadOnlyList<string> OutputArguments(CaptureOptions options,CaptureFiles files){var args=new List<string>();
        // The dshow input is index 1 when a screen input occupies index 0, and index 0 otherwise.
        int cameraInput=options.Screen==null?0:1;
        if(files.Screen!=null)Add("0:v:0",files.Screen,files.ScreenPreview,options.Screen!.Fps,true);
        if(files.Camera!=null)Add($"{cameraInput}:v:0",files.Camera,files.Preview,options.Format!.Fps);
        // Microphone audio is resampled to 48 kHz with drift correction and written as 24-bit
        // stereo PCM.
        if(files.Microphone!=null)args.AddRange(["-map",$"{cameraInput}:a:0",
            "-vn","-af","aresample=48000:async=1:first_pts=0","-c:a","pcm_s24le","-ar","48000","-ac","2","-rf64","auto",files.Microphone]);
        // The MJPEG preview goes to stdout only without a shared preview, and uses the screen
        // stream when both video sources exist.
        if(options.LivePreview&&!options.SharedPreview&&(files.Screen!=null||files.Camera!=null)){
            // Ultra fixes the preview height at 540 and Performance caps it at 720, so
            // LivePreviewHeight 1080 under Performance gives 720.
            int height=options.Performance==CapturePerformance.Ultra?540:options.Performance==CapturePerformance.Performance?Math.Min(options.LivePreviewHeight,720):options.LivePreviewHeight;
            bool hdrTonemap=options.Screen!=null&&options.VideoSettings?.ColorMode is CaptureColorMode.HdrToSdr or CaptureColorMode.PreserveHdr;
            string conversion=hdrTonemap?VideoColorConversion.CaptureToSdr+",":"";
            // Preview fps never exceeds the source rate: PreviewFps 30 with a 60 fps screen gives
            // 30.
            args.AddRange(["-map",files.Screen!=null?"0:v:0":$"{cameraInput}:v:0","-an","-vf",conversion+"fps="+Math.Min(options.PreviewFps,options.Screen?.Fps??options.Format?.Fps??options.PreviewFps).ToString(CultureInfo.InvariantCulture)+","+PreviewScale(height),"-c:v","mjpeg","-q:v","5","-threads","1","-f","image2pipe","pipe:1"]);
        }
        return args;

        void Add(string input,string path,string? proxy,double frameRate,bool screen=false){
            string rate=frameRate.ToString(CultureInfo.InvariantCulture);
            var settings=options.VideoSettings??new(CaptureVideoQuality.High,8,true,CaptureColorMode.Sdr,CaptureHdrProcessing.Gpu);
            // HDR handling applies only to the screen stream; camera output is always SDR.
            bool hdr=screen&&settings.ColorMode!=CaptureColorMode.Sdr,preserveHdr=hdr&&settings.ColorMode==CaptureColorMode.PreserveHdr;
            string hdrFilter=hdr&&!PqCaptureInput(options)?(preserveHdr?VideoColorConversion.CaptureToHdr:
        VideoColorConversion.CaptureToSdr)+",":"";
            // Preserved HDR uses HEVC and everything else H.264, with NVENC variants when Nvidia
            // is set.
            string codec=preserveHdr?(options.Nvidia?"hevc_nvenc":"libx265"):(options.Nvidia?"h264_nvenc":"libx264");
            // Padding rounds odd sizes up for 4:2:0 chroma, so 1365x767 becomes 1366x768. The CPU
            // path rounds the fps filter down.
            string even=PqCaptureInput(options)?"":",pad=ceil(iw/2)*2:ceil(ih/2)*2";string cpu=CpuHdrInput(options)?":round=down":"";
            args.AddRange(["-map",input,"-an","-vf",hdrFilter+"fps="+rate+":start_time=0"+cpu+even,"-c:v",codec,"-preset",options.Nvidia?"p2":"veryfast","-tune",options.Nvidia?"ll":"zerolatency"]);
            // HDR10 signalling marks BT.2020 primaries, the PQ transfer function and limited
            // range; hvc1 tagging is applied to the HEVC track.
            if(preserveHdr){args.AddRange(["-tag:v","hvc1","-color_primaries","bt2020","-color_trc","smpte2084","-colorspace","bt2020nc",
                "-color_range","tv"]);
                if(CpuHdrInput(options))args.AddRange(["-chroma_sample_location","center"]);
                if(!options.Nvidia) args.AddRange(["-x265-params","pools=4:frame-threads=2:log-level=error"]);
            }
            // Bitrate mode caps the rate at the target with a buffer twice as large, so 20 gives
            // 20M, 20M and 40M. Other modes use constant quality.
            if(settings.Quality==CaptureVideoQuality.Bitrate)args.AddRange(["-b:v",settings.Megabits.ToString(CultureInfo.InvariantCulture)+"M","-maxrate",settings.Megabits.ToString(CultureInfo.InvariantCulture)+"M","-bufsize",(settings.Megabits*2).ToString(CultureInfo.InvariantCulture)+"M"]);
            else if(options.Nvidia)args.AddRange(["-rc","vbr","-cq",settings.Crf.ToString(CultureInfo.InvariantCulture),"-b:v","0"]);else args.AddRange(["-crf",settings.Crf.ToString(CultureInfo.InvariantCulture)]);
            // The keyframe interval is two seconds, rounded up: 29.97 fps gives 60.
            args.AddRange(["-pix_fmt",preserveHdr?(PqCaptureInput(options)&&options.Nvidia?"p010le":"yuv420p10le"):"yuv420p","-threads","4","-g",Math.Ceiling(frameRate*2).ToString(CultureInfo.InvariantCulture)]);
            // With a shared preview, tee writes fragmented MP4 to the file and MPEG-TS to stdout.
            // The path is quoted for tee syntax with forward slashes and escaped single quotes.
            // onfail=ignore keeps the file output running if the stdout branch fails.
            if(options.SharedPreview){var final="'"+Path.GetFullPath(path).Replace('\\','/').Replace("'","'\\''")+"'";var annexB=preserveHdr?"hevc_mp4toannexb":"h264_mp4toannexb";
                args.AddRange(["-flags","+global_header","-f","tee",
                    "[f=mp4:movflags=+frag_keyframe+empty_moov+default_base_moof:frag_duration=1000000:flush_packets=1]"+final+
                    "|[f=mpegts:onfail=ignore:bsfs/v="+annexB+":mpegts_flags=+resend_headers:flush_packets=1]pipe:1"]);}
            else args.AddRange(["-movflags","+frag_keyframe+empty_moov+default_base_moof","-frag_duration","1000000","-flush_packets","1",path]);
            // The proxy is a low-cost SDR H.264 copy at no more than 30 fps, scaled by
            // PreviewScale.
            if(proxy!=null&&!options.SharedPreview){
                args.AddRange(["-map",input,"-an","-vf",(hdr?VideoColorConversion.CaptureToSdr+",":"")+"fps="+Math.Min(frameRate,30).ToString(CultureInfo.InvariantCulture)+":start_time=0,"+PreviewScale(files.PreviewHeight),
                    "-c:v","libx264","-preset","ultrafast","-tune","zerolatency","-crf","24","-g","30",
                    "-pix_fmt","yuv420p","-threads","2",
                    "-movflags","+frag_keyframe+empty_moov+default_base_moof","-frag_duration","1000000","-flush_packets","1",proxy]);
            }
        }
    }
    /// <summary>
    /// The result fits the frame inside a (height*16/9) x height box without upscaling, with even
    /// sides of at least 2. For height 720 the box is 1280x720, so 2560x1440 becomes 1280x720.
    /// </summary>
    public static string PreviewScale(int height)=>$"scale=w='max(2,trunc(iw*{$"min(1,min({(height*16/9)}/iw,{height}/ih))"}/2)*2)':h='max(2,trunc(ih*{"min(1,min("+(height*16/9)+"/iw,"+height+"/ih))"}/2)*2)'";
    /// <summary>
    /// When neither a screen nor a camera format is present, the size is 0x0 and the result is
    /// false.
    /// </summary>
    public static bool HardwareVideoSizeSupported(CaptureOptions options){int width=options.Screen?.Width??options.Format?.Width??0,height=options.Screen?.Height??options.Format?.Height??0;
        return width>=256&&height>=128;
    }
    public static async Task<CaptureSession> StartAsync(CaptureOptions options,CaptureFiles files,CancellationToken token,CaptureClock? clock=null){
        // A shared preview replaces the proxy files, so they are dropped before the arguments are
        // built.
        if(options.SharedPreview)files=files with{Preview=null,ScreenPreview=null};
        var args=Arguments(options,files,clock).ToList();
        // The HDR support check runs only for the GPU HDR paths.
        if(!CpuHdrInput(options)&&options.VideoSettings?.ColorMode is CaptureColorMode.HdrToSdr or CaptureColorMode.PreserveHdr)await CaptureHdrSupport.EnsureAsync(token,PqCaptureInput(options));
        var cpuInput=CpuHdrInput(options)?new CaptureHdrCpuInput(options,clock??new()):null;
        // The first "-i" is the screen input because screen inputs are added first.
        if(cpuInput!=null)args[args.IndexOf("-i")+1]=cpuInput.EncoderPath;
        var si=StartInfo();
        foreach(var arg in args)si.ArgumentList.Add(arg);
        // If startup fails, the CPU input is stopped and any failure while stopping it is
        // swallowed, so the original error propagates.
        try{return await StartProcessAsync(si,files,token,options.LivePreview,options.SharedPreview?options:null,cpuInput);}
        catch{if(cpuInput!=null)try{await cpuInput.StopAsync();}catch{}
            throw;}
    }
    internal static async Task<CaptureSession> StartProcessAsync(ProcessStartInfo start,CaptureFiles files,CancellationToken token,bool livePreview=false,CaptureOptions? shared=null,CaptureHdrCpuInput? cpuInput=null){
        token.ThrowIfCancellationRequested();
        string? media=null;
        // CreateNew throws if the target already exists, so no earlier recording is reused. The
        // empty file is closed again before ffmpeg starts.
        if(shared!=null){media=files.Screen??files.Camera??throw new InvalidDataException("Missing video capture target.");
            await using var _=new FileStream(media,FileMode.CreateNew,FileAccess.Write,FileShare.None);}
        var process=new Process{StartInfo=start};
        try{process.Start();}catch(Exception e){process.Dispose();
            if(cpuInput!=null)try{await cpuInput.StopAsync();}catch{}
            // Only a zero-length target is deleted, so existing data is never removed; IO and
            // access errors are ignored.
            try{if(media!=null&&File.Exists(media)&&new FileInfo(media).Length==0)File.Delete(media);}catch(Exception ex)when(ex is IOException||ex is UnauthorizedAccessException){}
            ExceptionDispatchInfo.Capture(e).Throw();}
        var session=new CaptureSession(process,files,livePreview,shared,cpuInput);
        // The wait ends on the first media signal, after 20 seconds, or on cancellation. Every
        // failure disposes the session, which stops ffmpeg.
        try{await session.ready.Task.WaitAsync(TimeSpan.FromSeconds(20),token);return session;}
        catch(TimeoutException ex){
            try{await session.DisposeAsync();}catch{}
            // The timeout message is in German and English and ends with the collected stderr
            // text.
            throw new IOException("Aufnahme meldet nicht rechtzeitig Fortschritt. Prüfe, ob das ausgewählte Fenster sichtbar und nicht minimiert ist. Vorhandene Aufnahmedateien bleiben erhalten. / Recording did not report progress in time. Check that the selected window is visible and not minimized. Existing recordings were kept. "+session.errors,ex);}
        catch(Exception e){try{await session.DisposeAsync();}catch{}ExceptionDispatchInfo.Capture(e).Throw();return null!;}
    }
    CaptureSession(Process process,CaptureFiles files,bool livePreview,CaptureOptions? shared=null,CaptureHdrCpuInput? cpuInput=null){
        this.process=process;Files=files;this.livePreview=livePreview;
        // With a shared preview, the initial preview state comes from the options instead of
        // defaulting to on.
        if(shared!=null){sharedPreview=new(shared,shared.PreviewInitiallyEnabled);previewEnabled=shared.PreviewInitiallyEnabled;}
        // The CPU input starts before the readers so frames can flow once ffmpeg reads its input.
        this.cpuInput=cpuInput;cpuInput?.Start();
        // The reader matches where stdout data goes: encoded packets, JPEG frames or progress
        // lines.
        errorReader=Task.Run(ReadErrors);reader=Task.Run(sharedPreview!=null?ReadEncodedPreview:livePreview?ReadPreview:ReadProgress);
    }
    /// <summary>
    /// If stdout ends before any media signal, the process has quit; its exit and the stderr reader
    /// are awaited so the exception carries the full log. TrySetException does nothing after a
    /// successful start.
    /// </summary>
    async Task ReadProgress(){string? line;while((line=await process.StandardOutput.ReadLineAsync())!=null)ReadStartupProgress(line);await process.WaitForExitAsync();await errorReader;
        ready.TrySetException(new IOException("Capture could not start. "+errors));
    }
    /// <summary>
    /// With live preview, progress lines arrive on stderr as well.
    /// </summary>
    async Task ReadErrors(){string? line;while((line=await process.StandardError.ReadLineAsync())!=null){if(livePreview)ReadStartupProgress(line);
            // Lines containing '=' that do not start with '[' are progress key/value pairs and are
            // not logged.
            if(line.Contains('=')&&!line.StartsWith('['))continue;
            // Past 16000 characters the oldest 8000 are dropped, bounding the log.
            if(errors.Length>16000)errors.Remove(0,8000);
            errors.AppendLine(line);
        }if(livePreview)ready.TrySetException(new IOException("Capture could not start. "+errors));}
    /// <summary>
    /// Only the first caller sets the origin; later signals return at once.
    /// </summary>
    void RecordedMediaStarted(double time){if(Interlocked.CompareExchange(ref recordedMediaStarted,1,0)!=0)return;
        initialTime=time;clock.Start();ready.TrySetResult();}
    void ReadStartupProgress(string line){
        // out_time_us is in microseconds, so 1500000 gives an origin of 1.5 seconds. A positive
        // frame count is a fallback that uses 0.
        if(line.StartsWith("out_time_us=")&&double.TryParse(line[12..],NumberStyles.Float,CultureInfo.InvariantCulture,out var outTime)&&outTime>0)
            RecordedMediaStarted(outTime/1_000_000);
        else if(line.StartsWith("frame=")&&int.TryParse(line[6..],NumberStyles.Integer,CultureInfo.InvariantCulture,out var frame)&&frame>0)
            RecordedMediaStarted(0);
    }
    /// <summary>
    /// Stdout is read in 64 KB chunks. The parser reports each complete JPEG, which counts as a
    /// start signal and is cached only while preview is enabled.
    /// </summary>
    async Task ReadPreview(){var parser=new CaptureJpegFrames();var buffer=new byte[64*1024];int count;
        while((count=await process.StandardOutput.BaseStream.ReadAsync(buffer))>0)
            parser.Append(buffer.AsSpan(0,count),frame=>{RecordedMediaStarted(0);if(previewEnabled)Volatile.Write(ref previewFrame,frame);});
    }
    async Task ReadEncodedPreview(){var buffer=new byte[64*1024];int count;
        // Any stdout bytes count as started media and are handed to the shared preview.
        while((count=await process.StandardOutput.BaseStream.ReadAsync(buffer))>0){RecordedMediaStarted(0);sharedPreview!.Offer(buffer.AsSpan(0,count));}
    }
    /// <summary>
    /// The first call creates the stop task; repeated and concurrent calls await the same task and
    /// see the same exception.
    /// </summary>
    public Task StopAsync()=>stopTask??=StopCoreAsync();
    async Task StopCoreAsync(){Exception? sourceFailure=null;
        // The HDR source is stopped first, with a 10 second limit. On failure, ffmpeg is killed
        // and the stop is retried, and the original error is reported after cleanup.
        if(cpuInput!=null){try{await cpuInput.StopAsync().WaitAsync(TimeSpan.FromSeconds(10));}
            catch(Exception e)when(e is IOException||e is TimeoutException){sourceFailure=e;
                if(!process.HasExited)process.Kill(entireProcessTree:true);try{await cpuInput.StopAsync();}catch(IOException){}}
        }
        if(!process.HasExited){
            // "q" asks ffmpeg to finish its files; it is skipped on the CPU path, where stdin is
            // not read.
            if(cpuInput==null){try{await process.StandardInput.WriteLineAsync("q");await process.StandardInput.FlushAsync();}catch(IOException){}}
            // After 30 seconds ffmpeg is killed and the recording is reported as unfinished.
            try{await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(30));}
            catch(TimeoutException){process.Kill(true);await process.WaitForExitAsync();
                throw new IOException("Capture did not finish. The original files were kept for recovery.");}
        }
        // The readers are drained before the preview is disposed and the exit code is checked.
        await Task.WhenAll(reader,errorReader);clock.Stop();
        if(sharedPreview!=null)await sharedPreview.DisposeAsync();
        if(sourceFailure!=null)throw new IOException("HDR source stopped unexpectedly. Original files were kept. "+sourceFailure.Message,sourceFailure);
        // A non-zero exit code raises an error that includes the recent stderr lines.
        if(process.ExitCode!=0)throw new IOException("Capture stopped unexpectedly. Original files were kept. "+errors);
    }
    /// <summary>
    /// The shared preview and the process are disposed even when stopping throws.
    /// </summary>
    public async ValueTask DisposeAsync(){try{await StopAsync();}finally{if(sharedPreview!=null)await sharedPreview.DisposeAsync();process.Dispose();}}
}
