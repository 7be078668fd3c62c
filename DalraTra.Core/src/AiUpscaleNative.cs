/*
 * Wraps a native GPU super-resolution effect that upscales frames of 4 bytes per pixel from one
 * fixed size to another. The constructor loads runtime DLLs from one directory, binds their
 * exports to delegates, allocates GPU-backed input and output images, configures the effect and
 * loads its model; any failure disposes what was built and rethrows. Process uploads a frame, runs
 * the effect, waits for the device and downloads the result. Dispose releases the effect and
 * images, after which Process throws.
 */
using System.Runtime.InteropServices;

namespace DalraTra.Core;

public sealed class AiUpscaleNative : IDisposable
{
    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)] static extern nint LoadLibraryEx(string path, nint file, uint flags);
    readonly List<nint> libraries = [];
    nint input, output, effect;
    /// <summary>
    /// These stay null until the constructor binds them, which is why Dispose invokes them with ?.
    /// after an early failure.
    /// </summary>
    Free free = null!, destroy = null!;
    Copy copy = null!;
    Run run = null!;
    Sync sync = null!;
    readonly int width, height, outWidth, outHeight;
    bool disposed;
    public AiUpscaleNative(string directory,int width,int height,int outWidth,int outHeight,uint quality,float strength)
    {
        if(!OperatingSystem.IsWindows()||!Environment.Is64BitProcess)throw new PlatformNotSupportedException("KI-Upscaling benötigt Windows x64.");
        AiUpscalePlan.ValidateDimensions(width,height,outWidth,outHeight);
        if((quality<1||quality>4)&&(quality<16||quality>19))throw new ArgumentOutOfRangeException(nameof(quality));
        if(!float.IsFinite(strength)||strength<0||strength>1)throw new ArgumentOutOfRangeException(nameof(strength));
        this.width=width;this.height=height;this.outWidth=outWidth;this.outHeight=outHeight;
        try
        {
            var cuda=Load("cudart64_12.dll");
            // Directory.GetFiles has no guaranteed order, so the matches are sorted by file name
            // to load them in a stable order.
            foreach(var npp in Directory.GetFiles(directory,"npp*.dll").OrderBy(Path.GetFileName)!)Load(Path.GetFileName(npp)!);
            var nvcv=Load("NVCVImage.dll");Load("nvngxruntime.dll");var fx=Load("NVVideoEffects.dll");Load("nvngx_vsr.dll");Load("nvVFXVideoSuperRes.dll");
            free=Delegate<Free>(nvcv,"NvCVImage_Dealloc");destroy=Delegate<Free>(fx,"NvVFX_DestroyEffect");copy=Delegate<Copy>(cuda,"cudaMemcpy2D");sync=Delegate<Sync>(cuda,"cudaDeviceSynchronize");run=Delegate<Run>(fx,"NvVFX_Run");
            // 64 bytes is the size of Image on x64: 28 bytes of sizes and flags, padding to 32,
            // three 8-byte pointers to 56, then the 8-byte BufferBytes; both blocks start zeroed.
            input=Marshal.AllocHGlobal(64);output=Marshal.AllocHGlobal(64);
            Marshal.StructureToPtr(default(Image),input,false);Marshal.StructureToPtr(default(Image),output,false);
            var alloc=Delegate<Alloc>(nvcv,"NvCVImage_Alloc");
            Check(alloc(input,(uint)width,(uint)height,13,11,0,1,1),"Bildspeicher reservieren");
            Check(alloc(output,(uint)outWidth,(uint)outHeight,13,11,0,1,1),"Ausgabespeicher reservieren");
            // Process copies exactly width*4 bytes per row, so each image must report 4 bytes per
            // pixel, a pitch of at least one row and the requested codes.
            foreach(var p in new[]{input,output}){var im=Marshal.PtrToStructure<Image>(p);if(im.Format!=13||im.Type!=11||im.PixelBytes!=4||im.Pitch<im.Width*4u)throw new IOException("Die KI-Erweiterung bestätigt den 10-Bit-Bildpfad nicht.");}
            Check(Delegate<Create>(fx,"NvVFX_CreateEffect")("VideoSuperRes",out effect),"KI starten");
            var setU=Delegate<SetUInt>(fx,"NvVFX_SetU32");Check(setU(effect,"ImageEncodingMode",1),"10-Bit-Verarbeitung aktivieren");
            Check(setU(effect,"QualityLevel",quality),"KI-Qualität auswählen");
            Check(Delegate<SetFloat>(fx,"NvVFX_SetF32")(effect,"Strength",strength),"KI-Stärke einstellen");
            var setImage=Delegate<SetImage>(fx,"NvVFX_SetImage");Check(setImage(effect,"SrcImage0",input),"Eingabebild verbinden");Check(setImage(effect,"DstImage0",output),"Ausgabebild verbinden");
            // The delegate type is qualified because the local function Load shadows its name
            // here.
            Check(Delegate<AiUpscaleNative.Load>(fx,"NvVFX_Load")(effect),"KI-Modell laden");
        }
        catch{Dispose();throw;}
        nint Load(string name)
        {
            var path=Path.GetFullPath(Path.Combine(directory,name));
            if(!File.Exists(path))throw new FileNotFoundException("Die optionale NVIDIA-KI-Erweiterung fehlt.",path);
            // 0x1100 combines LOAD_LIBRARY_SEARCH_DEFAULT_DIRS and
            // LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR, so dependencies also resolve from the loaded DLL's
            // own directory.
            var h=LoadLibraryEx(path,0,0x1100);
            if(h==0)throw new IOException($"KI-Erweiterung konnte nicht geladen werden: {name} ({Marshal.GetLastWin32Error()}).");
            libraries.Add(h);return h;
        }
    }
    public void Process(byte[] source,byte[] destination)
    {
        ObjectDisposedException.ThrowIf(disposed,this);
        // Each buffer holds 4 bytes per pixel, so 1920×1080 needs 8,294,400 bytes.
        if(source.Length!=width*height*4||destination.Length!=outWidth*outHeight*4)throw new ArgumentException("Ungültige Bildgröße.");
        // Reads the device pointer and pitch that NvCVImage_Alloc stored in the unmanaged
        // descriptors.
        var src=Marshal.PtrToStructure<Image>(input);var dst=Marshal.PtrToStructure<Image>(output);
        // Pinned so the arrays cannot move during the native copies; the finally unpins both even
        // when a step throws.
        var s=GCHandle.Alloc(source,GCHandleType.Pinned);var d=GCHandle.Alloc(destination,GCHandleType.Pinned);
        try
        {
            // cudaMemcpy2D kind 1 is host-to-device: height rows of width*4 bytes go from a
            // tightly packed source into GPU rows spaced by the image pitch.
            Check(copy(src.Pixels,(nuint)src.Pitch,s.AddrOfPinnedObject(),(nuint)(width*4),(nuint)(width*4),(nuint)height,1),"Bild zur GPU übertragen");
            // The device is synchronized before the read-back so the copy sees the finished
            // result; kind 2 then copies device-to-host.
            Check(run(effect,0),"KI-Bild verarbeiten");Check(sync(),"GPU-Bild abschließen");
            Check(copy(d.AddrOfPinnedObject(),(nuint)(outWidth*4),dst.Pixels,(nuint)dst.Pitch,(nuint)(outWidth*4),(nuint)outHeight,2),"KI-Bild auslesen");
        }
        finally{s.Free();d.Free();}
    }
    static void Check(int status,string action){if(status!=0)throw new IOException($"{action}: NVIDIA-Fehler {status}. Prüfe RTX-Grafikkarte, Treiber und freien Grafikspeicher. Es wurde nicht auf SDR umgeschaltet.");}
    public void Dispose()
    {
        if(disposed)return;disposed=true;
        if(effect!=0){destroy?.Invoke(effect);effect=0;}
        // The GPU buffer is released through NvCVImage_Dealloc before the 64-byte block holding
        // its descriptor is freed.
        foreach(var p in new[]{input,output})if(p!=0){free?.Invoke(p);Marshal.FreeHGlobal(p);}
        input=output=0;
    }
    /// <summary>
    /// Looks up an export by name in a loaded library handle and wraps it as the delegate type.
    /// </summary>
    internal static T Delegate<T>(nint library,string name)where T:Delegate=>Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library,name));
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Create([MarshalAs(UnmanagedType.LPStr)] string name,out nint effect);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Alloc(nint image,uint w,uint h,int format,int type,uint layout,uint memory,uint alignment);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Copy(nint dst,nuint dp,nint src,nuint sp,nuint width,nuint height,int kind);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Load(nint effect);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetUInt(nint effect,[MarshalAs(UnmanagedType.LPStr)] string name,uint value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetFloat(nint effect,[MarshalAs(UnmanagedType.LPStr)] string name,float value);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int SetImage(nint effect,[MarshalAs(UnmanagedType.LPStr)] string name,nint image);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Run(nint effect,int asynchronous);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate int Sync();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void Free(nint image);
    struct Image{public uint Width,Height;public int Pitch,Format,Type;public byte PixelBytes,ComponentBytes,Components,Planar,Memory,Color;public ushort Reserved;public nint Pixels,DeletePointer,Deleter;public ulong BufferBytes;}
}
