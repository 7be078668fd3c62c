/*
 * Renders a text shader over a fixed-size frame on a hardware Direct3D 11 device and reads the
 * pixels back into CPU memory. Create validates the sizes and compiles the caller's shader
 * fragment between a header and footer. It then takes the first high-performance, non-software
 * adapter that yields a feature level 11.0 device, uploads the ink and background frames and binds
 * the pipeline. Each Render writes the constants and draws one full-screen triangle, optionally
 * runs an un-premultiply pass, then copies through a staging texture into the caller's span. All
 * Direct3D objects sit in one list released by Dispose, and the context must stay on its creating
 * thread.
 */
using SharpGen.Runtime;
using System.Numerics;
using System.Runtime.InteropServices;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalraTra.Gpu;

/// <summary>Per-thread Direct3D context and reusable textures.</summary>
public sealed class GpuTextRenderer : IDisposable
{
    /// <summary>
    /// stride is the byte length of one output row: 4 bytes per pixel for BGRA8 and 8 for 16-bit
    /// channels; Render requires a destination of exactly stride times height.
    /// </summary>
    private readonly int width, height, stride;
    private readonly bool highPrecision;
    private readonly GpuTextRegion region;
    private readonly Matrix3x2 sampling;
    /// <summary>
    /// Every object passed through Own, in creation order, so Dispose can release them in reverse.
    /// </summary>
    private readonly List<IDisposable> resources = [];
    /// <summary>
    /// Captured at construction; Render and Dispose refuse to run on any other managed thread.
    /// </summary>
    private readonly int thread = Environment.CurrentManagedThreadId;
    private ID3D11Device device;
    private ID3D11DeviceContext context;
    private ID3D11Texture2D output, readback, straightOutput;
    private ID3D11PixelShader pixelShader, straightShader;
    private ID3D11ShaderResourceView inkView, backgroundView, outputView;
    private ID3D11RenderTargetView target, straightTarget;
    private ID3D11Buffer constants;
    private bool disposed;
    /// <summary>
    /// Text rectangle sent as studioBounds: xy is its origin and zw its size, both checked positive
    /// in Initialize.
    /// </summary>
    private Vector4 bounds;

    /// <summary>
    /// Builds the triangle from the vertex id alone, with no vertex buffer: ids 0, 1, 2 give uv
    /// (0,0), (2,0), (0,2) and clip positions (-1,1), (3,1), (-1,-3), which cover the whole
    /// viewport.
    /// </summary>
    private const string VertexShader = """
        float4 main(uint id : SV_VertexID) : SV_Position {
            float2 uv = float2((id << 1) & 2, id & 2);
            return float4(uv.x * 2 - 1, 1 - uv.y * 2, 0, 1);
        }
        """;
    /// <summary>
    /// The six float4 values in StudioConstants must stay in the same order and size as Parameters
    /// and the 96-byte constant buffer.
    /// </summary>
    private const string Header = """
        Texture2D<float4> studioSource : register(t0);
        Texture2D<float4> studioBackground : register(t1);
        cbuffer StudioConstants : register(b0) { float4 studioClock; float4 studioBounds; float4 studioSurfaceOrigin; float4 studioSampleX; float4 studioSampleY; float4 studioClip; };

        """;
    /// <summary>
    /// Un-premultiplies the ink as base and maps the pixel through the sampling rows into
    /// bounds-relative space, e.g. bounds (10,20,100,50) and source point (60,45) give local
    /// (0.5,0.5). The StudioText result is then premultiplied by ink alpha and composited
    /// source-over onto the background. With clipping on, an edge at 10.25 and pixel x 10 give
    /// coverage round(0.25·255)/255 = 64/255.
    /// </summary>
    private const string Footer = """

        float4 main(float4 position : SV_Position) : SV_Target {
            int2 pixel = int2(position.xy);
            float4 source = studioSource.Load(int3(pixel,0));
            float4 base = float4(source.rgb / max(source.a,0.00001),1);
            // WPF's legacy shader UVs address pixel corners. D3D11 SV_Position addresses centres.
            float3 pixelPosition = float3(position.xy - 0.5 + studioSurfaceOrigin.xy,1);
            float2 sourcePosition = float2(dot(pixelPosition,studioSampleX.xyz),dot(pixelPosition,studioSampleY.xyz));
            float2 local = (sourcePosition - studioBounds.xy) / max(studioBounds.zw,1);
            float4 result = saturate(StudioText(local,base,studioClock.x,studioClock.y));
            result.a *= source.a;
            result.rgb *= result.a;
            float4 background = studioBackground.Load(int3(pixel,0));
            float4 combined = result + background * (1-result.a);
            // Preserve the BGRA8 intermediate quantisation before WPF's outer clip.
            if (studioClip.y != 0) {
                combined = floor(saturate(combined) * 255 + 0.5) / 255;
                float coverage = floor(saturate(studioClip.x - pixelPosition.x) * 255 + 0.5) / 255;
                combined *= coverage;
            }
            return combined;
        }
        """;
    /// <summary>
    /// Float un-premultiply for 16-bit output; zero alpha yields transparent black instead of
    /// dividing by zero.
    /// </summary>
    private const string StraightWideShader = """
        Texture2D<float4> source:register(t0);
        float4 main(float4 position:SV_Position):SV_Target {
            float4 value=source.Load(int3(int2(position.xy),0));
            return float4(value.a>0?value.rgb/value.a:float3(0,0,0),value.a);
        }
        """;
    /// <summary>
    /// Un-premultiplies on rounded 8-bit values with rounded integer division, e.g. rgb 64 at alpha
    /// 128 gives (64·255+64)/128 = 128; alpha 0 or 255 leaves colour unchanged.
    /// </summary>
    private const string StraightShader = """
        Texture2D<float4> source : register(t0);
        float4 main(float4 position : SV_Position) : SV_Target {
            uint4 bytes = (uint4)round(source.Load(int3(int2(position.xy),0)) * 255);
            if (bytes.a != 0 && bytes.a != 255)
                bytes.rgb = min(255u,(bytes.rgb * 255u + bytes.a / 2u) / bytes.a);
            return float4(bytes) / 255;
        }
        """;
    /// <summary>
    /// The legacy header and footer are used only to check that the fragment also compiles as
    /// ps_2_0; uv·studioClock.zw turns normalised coordinates into pixels.
    /// </summary>
    private const string LegacyHeader = """
        sampler2D studioSource : register(s0);
        float4 studioClock : register(c0);
        float4 studioBounds : register(c1);

        """;
    private const string LegacyFooter = """

        float4 main(float2 uv:TEXCOORD):COLOR {
            float4 source=tex2D(studioSource,uv);
            float4 base=float4(source.rgb/max(source.a,0.00001),1);
            float2 local=(uv*studioClock.zw-studioBounds.xy)/max(studioBounds.zw,1);
            float4 result=saturate(StudioText(local,base,studioClock.x,studioClock.y));
            result.a*=source.a;return float4(result.rgb*result.a,result.a);
        }
        """;

    private Format OutputFormat => highPrecision ? Format.R16G16B16A16_UNorm : Format.B8G8R8A8_UNorm;
    public GpuAdapter Adapter { get; private set; }
    /// <summary>
    /// Per pixel: 8 bytes for the two BGRA8 source textures plus output, readback and (once
    /// created) the straight target. For example 1920×1080 at BGRA8 without straight alpha is 16
    /// bytes per pixel, 33,177,600 bytes.
    /// </summary>
    public long SurfaceBytes => (long)width * height * (8 + (highPrecision ? 8 : 4) * (straightOutput is null ? 2 : 3));

    private GpuTextRenderer(int width, int height, GpuTextRegion? region, Matrix3x2? sampling, bool highPrecision)
    {
        // The cap allows 20 or 40 bytes per pixel within 512 MiB, so 8192×8192 is rejected even at
        // BGRA8 (1,342,177,280 bytes).
        if (width is < 1 or > 8192 || height is < 1 or > 8192 || (long)width * height * (highPrecision ? 40 : 20) > 512L * 1024 * 1024) throw new ArgumentOutOfRangeException(nameof(width), "GPU prototype surface budget exceeded.");
        // Without a region the whole surface is used with zero offset; a supplied region is
        // validated against the same size.
        this.region = region ?? new(0, 0, width, height, 0, 0);
        this.region.Validate(width, height);
        // Default sampling only shifts pixels back by the region offset.
        this.sampling = sampling ?? Matrix3x2.CreateTranslation(-this.region.OffsetX, -this.region.OffsetY);
        if (!float.IsFinite(this.sampling.M11) || !float.IsFinite(this.sampling.M12) || !float.IsFinite(this.sampling.M21)
            || !float.IsFinite(this.sampling.M22) || !float.IsFinite(this.sampling.M31) || !float.IsFinite(this.sampling.M32))
            throw new ArgumentOutOfRangeException(nameof(sampling), "Sampling coordinates must be finite.");
        this.width = width; this.height = height; this.highPrecision = highPrecision;
        stride = checked(width * (highPrecision ? 8 : 4));
    }

    public static GpuTextRenderer Create(int width, int height, ReadOnlySpan<byte> ink, ReadOnlySpan<byte> background,
        string shader, Vector4 bounds, uint? requiredVendor = null, GpuTextRegion? region = null,
        Matrix3x2? sampling = null, bool highPrecision = false)
    {
        // If Initialize fails, every resource created so far is released before the exception is
        // rethrown.
        var renderer = new GpuTextRenderer(width, height, region, sampling, highPrecision);
        try { renderer.Initialize(ink, background, shader, bounds, requiredVendor); return renderer; }
        catch { renderer.Dispose(); throw; }
    }
    public static bool TryCreate(int width, int height, ReadOnlySpan<byte> ink, ReadOnlySpan<byte> background,
        string shader, Vector4 bounds, out GpuTextRenderer? renderer, out string? reason, uint? requiredVendor = null,
        GpuTextRegion? region = null, Matrix3x2? sampling = null, bool highPrecision = false)
    {
        // Only these exception kinds become false with a reason; argument errors from validation
        // still propagate.
        try { renderer = Create(width, height, ink, background, shader, bounds, requiredVendor, region, sampling, highPrecision); reason = null; return true; }
        catch (Exception ex) when (ex is SharpGenException or NotSupportedException or DllNotFoundException or InvalidDataException) { renderer = null; reason = ex.Message; return false; }
    }

    private T Own<T>(T resource) where T : IDisposable { resources.Add(resource); return resource; }
    private void Initialize(ReadOnlySpan<byte> ink, ReadOnlySpan<byte> background, string shader, Vector4 textBounds, uint? requiredVendor)
    {
        // The input frames are always BGRA8, even when the output is 16-bit.
        if (ink.Length != width * height * 4 || background.Length != width * height * 4) throw new ArgumentException("Expected complete BGRA8 frames.");
        if (string.IsNullOrWhiteSpace(shader) || shader.Length > 32768) throw new InvalidDataException("Invalid text shader size.");
        if (!float.IsFinite(textBounds.X) || !float.IsFinite(textBounds.Y) || !float.IsFinite(textBounds.Z) || !float.IsFinite(textBounds.W) || textBounds.Z <= 0 || textBounds.W <= 0)
            throw new ArgumentException("Invalid ink bounds.");
        bounds = textBounds;
        // The legacy bytecode is discarded; a compile failure here stops creation before any
        // device is made.
        Direct3D11ShaderCompiler.Compile($"{LegacyHeader}{shader}{LegacyFooter}", "ps_2_0", 0);
        // For 16-bit output the 8-bit quantisation line is removed from the footer, while the
        // reveal coverage still applies.
        byte[] pixelBytecode = Direct3D11ShaderCompiler.Compile($"{Header}{shader}{(highPrecision ? Footer.Replace("combined = floor(saturate(combined) * 255 + 0.5) / 255;", "") : Footer)}", "ps_5_0", ShaderFlags.IeeeStrictness);
        using var factory = DXGI.CreateDXGIFactory1<IDXGIFactory6>();
        // Enumeration ends when the call fails past the last adapter.
        for (uint index = 0; factory.EnumAdapterByGpuPreference(index, GpuPreference.HighPerformance, out IDXGIAdapter1 candidate).Success; index++)
        {
            using (candidate) {
                var description = candidate.Description1;
                // Software adapters and adapters from any other vendor than a requested one are
                // skipped.
                if ((description.Flags & AdapterFlags.Software) != 0 || (requiredVendor is { } vendor && description.VendorId != vendor)) continue;
                var created = D3D11.D3D11CreateDevice(candidate, DriverType.Unknown, DeviceCreationFlags.BgraSupport,
                    [FeatureLevel.Level_11_0], out var createdDevice, out var level, out var createdContext);
                // A failed device creation releases any partial objects and moves on to the next
                // adapter.
                if (created.Failure) { createdContext?.Dispose(); createdDevice?.Dispose(); continue; }
                device = Own(createdDevice); context = Own(createdContext);
                Adapter = new(
                    description.Description, description.VendorId, checked((long)description.DedicatedVideoMemory), level.ToString());
                break;
            }
        }
        if (device is null) throw new NotSupportedException(requiredVendor is { } required
            ? $"No hardware adapter from requested vendor 0x{required:X4} supports Direct3D feature level 11.0."
            : "No hardware adapter supports Direct3D feature level 11.0.");
        var vertex = Own(device.CreateVertexShader(Direct3D11ShaderCompiler.Compile(VertexShader, "vs_5_0", ShaderFlags.None)));
        pixelShader = Own(device.CreatePixelShader(pixelBytecode));
        // Source textures use BGRA8 regardless of OutputFormat, matching the uploaded frames with
        // a row pitch of width times 4.
        var inkTexture = Create(BindFlags.ShaderResource, source: true);
        var backgroundTexture = Create(BindFlags.ShaderResource, source: true);
        context.UpdateSubresource(ink, inkTexture, 0, (uint)(width * 4)); context.UpdateSubresource(background, backgroundTexture, 0, (uint)(width * 4));
        inkView = Own(device.CreateShaderResourceView(inkTexture)); backgroundView = Own(device.CreateShaderResourceView(backgroundTexture));
        output = Create(BindFlags.RenderTarget | BindFlags.ShaderResource); outputView = Own(device.CreateShaderResourceView(output));
        // The staging texture has no bind flags and only CPU read access, so it can serve only as
        // a copy destination.
        readback = Create(0, ResourceUsage.Staging, CpuAccessFlags.Read);
        target = Own(device.CreateRenderTargetView(output));
        // 96 bytes holds the six Vector4 fields of Parameters.
        constants = Own(device.CreateBuffer(new BufferDescription(96, BindFlags.ConstantBuffer)));
        var rasterizer = Own(device.CreateRasterizerState(new(CullMode.None, FillMode.Solid)));
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList);
        context.VSSetShader(vertex); context.PSSetShader(pixelShader);
        context.PSSetShaderResource(0, inkView); context.PSSetShaderResource(1, backgroundView);
        context.PSSetConstantBuffer(0, constants); context.RSSetState(rasterizer); context.RSSetViewport(0, 0, width, height, 0, 1);
        context.OMSetRenderTargets(target, null);
    }

    public unsafe void Render(double time, double duration, Span<byte> pixels, CancellationToken token = default,
        double? revealEdge = null, bool straightAlpha = false)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        if (Environment.CurrentManagedThreadId != thread) throw new InvalidOperationException("GPU context is thread-affine.");
        // Time, duration and reveal edge are sent as float, so values outside the float range are
        // refused.
        if (!double.IsFinite(time) || !double.IsFinite(duration) || duration <= 0 || Math.Abs(time) > float.MaxValue || duration > float.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(time));
        if (pixels.Length != stride * height) throw new ArgumentException("Expected a complete BGRA8 destination.");
        if (revealEdge is { } limit && (!double.IsFinite(limit) || Math.Abs(limit) > float.MaxValue)) throw new ArgumentOutOfRangeException(nameof(revealEdge));
        // Cooperative cancellation is sampled before any GPU command is queued.
        token.ThrowIfCancellationRequested();
        // SampleX holds the first column (M11, M21, M31), so dot((x,y,1), SampleX) equals the X of
        // a System.Numerics row-vector transform; SampleY does the same for Y.
        Parameters parameters = new()
        {
            Clock = new((float)time, (float)duration, region.CanvasWidth, region.CanvasHeight),
            Bounds = bounds,
            Origin = new(region.X, region.Y, 0, 0),
            SampleX = new(sampling.M11, sampling.M21, sampling.M31, 0),
            SampleY = new(sampling.M12, sampling.M22, sampling.M32, 0),
            Clip = new((float)(revealEdge ?? 0), revealEdge is null ? 0 : 1, 0, 0)
        };
        context.UpdateSubresource(ref parameters, constants);
        // Slot 0, the shader and the target are rebound on every call because a previous
        // straight-alpha pass changed them.
        context.PSSetShaderResource(0, inkView);
        context.PSSetShaderResource(1, backgroundView);
        context.PSSetShader(pixelShader);
        context.OMSetRenderTargets(target, null);
        context.Draw(3, 0);
        if (straightAlpha) {
            // The straight-alpha target and shader are made on first request and reused; they
            // count toward SurfaceBytes from then on.
            if (straightOutput is null) {
                straightOutput = Own(device.CreateTexture2D(new Texture2DDescription(OutputFormat, (uint)width, (uint)height,
                    1, 1, BindFlags.RenderTarget)));
                straightTarget = Own(device.CreateRenderTargetView(straightOutput));
                straightShader = Own(device.CreatePixelShader(Direct3D11ShaderCompiler.Compile(highPrecision ? StraightWideShader : StraightShader,
                    "ps_5_0", ShaderFlags.IeeeStrictness)));
            }
            context.OMSetRenderTargets(straightTarget, null);
            // The first pass's output is now read as a shader resource while the second pass
            // writes to the straight target.
            context.PSSetShaderResource(0, outputView);
            context.PSSetShader(straightShader);
            context.Draw(3, 0);
        }
        // Staging is a copy destination, not a target or render pass.
        context.CopyResource(readback, straightAlpha ? straightOutput! : output);
        var mapped = context.Map(readback, 0, MapMode.Read, Vortice.Direct3D11.MapFlags.None);
        try {
            // A cancellation raised after the GPU work still unmaps the staging texture through
            // the finally block.
            token.ThrowIfCancellationRequested();
            // Rows are copied one at a time because the mapped RowPitch can be larger than stride.
            for (int row = 0; row < height; row++) new ReadOnlySpan<byte>((void*)(mapped.DataPointer + (nint)((long)row * mapped.RowPitch)), stride).CopyTo(pixels.Slice(row * stride, stride));
        } finally { context.Unmap(readback, 0); }
    }

    public void Dispose()
    {
        // A second Dispose call does nothing.
        if (disposed) return;
        if (Environment.CurrentManagedThreadId != thread) throw new InvalidOperationException("Dispose GPU context on its creating thread.");
        // Clearing state unbinds views and shaders before the objects are released.
        disposed = true; context?.ClearState();
        // Release runs in reverse creation order, so views go before the textures and device they
        // came from.
        for (int i = resources.Count - 1; i >= 0; i--) resources[i].Dispose();
        resources.Clear();
    }

    /// <summary>
    /// Textures get the shared width and height; source textures are BGRA8 and all others use
    /// OutputFormat.
    /// </summary>
    private ID3D11Texture2D Create(BindFlags binding, ResourceUsage usage = ResourceUsage.Default, CpuAccessFlags access = CpuAccessFlags.None, bool source = false)
    {
        var description = new Texture2DDescription(source ? Format.B8G8R8A8_UNorm : OutputFormat, (uint)width, (uint)height, 1, 1, binding, usage, access);
        return Own(device.CreateTexture2D(description));
    }
    /// <summary>
    /// Sequential layout keeps the field order equal to the StudioConstants cbuffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Parameters { public Vector4 Clock, Bounds, Origin, SampleX, SampleY, Clip; }
}
