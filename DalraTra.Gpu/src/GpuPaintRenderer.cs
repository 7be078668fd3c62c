/*
 * Composites uploaded BGRA8 tiles into one Direct3D 11 surface and copies the result into a
 * caller's byte span. The constructor checks sizes and a memory budget. Initialize then uploads
 * every tile, creates the output, straight-alpha and staging surfaces, compiles the HLSL in the
 * string constants, and sets the pipeline state that both render methods rely on. Render draws
 * each tile inside its own viewport, either pixel for pixel or rescaled to a placement, while
 * RenderQuads draws textured quads from four projected corners. Both clear first, can undo
 * premultiplication in a second pass, and read back through a staging texture; every call must
 * stay on the creating thread.
 */
using System.Runtime.InteropServices;
using System.Numerics;
using System.Threading;
using Vortice.D3DCompiler;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace DalraTra.Gpu;

/// Fully synchronous one-surface paint renderer with premultiplied or straight-alpha readback.
public sealed class GpuPaintRenderer : IDisposable {
    /// <summary>
    /// Budget that SurfaceBytes is checked against in the constructor, so oversized surfaces fail
    /// with NotSupportedException before any GPU allocation.
    /// </summary>
    public const long MemoryLimit = 512L * 1024 * 1024;
    public const int TileLimit = 1024;
    private readonly int width, height, stride;
    private readonly bool highPrecision;
    public long SurfaceBytes { get; }
    /// <summary>
    /// Sums 12 bytes per output pixel (output, straight and staging surfaces at 4 bytes each) and 4
    /// bytes per tile pixel, or 8 when the tile has an end image; for example 1920x1080 with no
    /// tiles gives 24,883,200 bytes. An 8192x8192 surface needs 805,306,368 bytes, so it already
    /// exceeds MemoryLimit.
    /// </summary>
    public static long RequiredBytes(int width, int height, IReadOnlyList<GpuPaintTile> tiles) => checked(checked((long)width * height * 12) + tiles.Sum(t => checked((long)t.Width * t.Height * (t.EndPixels == null ? 4 : 8))));
    /// <summary>
    /// Opens its own GpuHardware and registers it through Own before Initialize, so the device sits
    /// first in the resource list and Dispose releases it last.
    /// </summary>
    public static GpuPaintRenderer Create(int width, int height, IReadOnlyList<GpuPaintTile> tiles, uint? requiredVendor = null, bool highPrecision = false) {
        var renderer = new GpuPaintRenderer(width, height, tiles, highPrecision);
        // Own runs before Initialize, so if Initialize throws, the Dispose in the catch also
        // releases the device that was just opened; if Open itself throws, hardware stays null.
        try { renderer.Initialize(tiles, renderer.Own(GpuHardware.Open(requiredVendor))); return renderer; }
        catch { renderer.Dispose(); throw; }
    }
    /// <summary>
    /// Builds the renderer on a device its caller opened and keeps owning, so a prepared layer and
    /// its renderer share one device; a GPU that cannot take the tiles gives its reason instead of
    /// throwing, as GpuTextRenderer.TryCreate does.
    /// </summary>
    public static bool TryCreate(GpuHardware device, int width, int height, IReadOnlyList<GpuPaintTile> tiles,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out GpuPaintRenderer? renderer,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(false)] out string? reason, bool highPrecision = false) {
        try {
            // The caller's device is never passed to Own, so disposing this renderer leaves it
            // open for the caller.
            renderer = new GpuPaintRenderer(width, height, tiles, highPrecision);
            // Construction limit errors surface as NotSupportedException and become a false result
            // with a reason, whereas an invalid tile throws ArgumentException, which the filter
            // below does not catch.
            try { renderer.Initialize(tiles, device); reason = null; return true; }
            catch { renderer.Dispose(); throw; }
        }
        catch (Exception ex) when (ex is SharpGen.Runtime.SharpGenException or NotSupportedException or DllNotFoundException or InvalidDataException) { renderer = null; reason = ex.Message; return false; }
    }
    private GpuPaintRenderer(int width, int height, IReadOnlyList<GpuPaintTile> input, bool highPrecision) {
        // 8192 is the per-axis cap and TileLimit caps the tile count.
        if (width is < 1 or > 8192 || height is < 1 or > 8192 || input.Count > TileLimit) throw new NotSupportedException("GPU paint size/count limit exceeded.");
        this.highPrecision = highPrecision;
        // High precision adds 12 more bytes per pixel, because the three surfaces grow from 4 to 8
        // bytes each; 1920x1080 with no tiles then totals 49,766,400 bytes.
        SurfaceBytes = RequiredBytes(width, height, input) + (highPrecision ? (long)width * height * 12 : 0);
        if (SurfaceBytes > MemoryLimit) throw new NotSupportedException("GPU paint surface budget exceeded (512 MiB).");
        // Each tile must lie wholly inside the surface, hold exactly Width*Height*4 bytes, and
        // carry an end image of the same length if it has one; the long casts keep X+Width from
        // overflowing.
        foreach (var t in input) if (t.X < 0 || t.Y < 0 || t.Width < 1 || t.Height < 1 || (long)t.X + t.Width > width || (long)t.Y + t.Height > height || t.Pixels.Length != (long)t.Width * t.Height * 4 || t.EndPixels is { Length: var e } && e != t.Pixels.Length) throw new ArgumentException("Invalid BGRA8 paint tile.");
        // Stride is bytes per output row: 4 for B8G8R8A8, or 8 for half-float RGBA in high
        // precision. The caller's pixel span must be stride*height long.
        this.width = width; this.height = height; stride = checked(width * (highPrecision ? 8 : 4));
    }
    /// <summary>
    /// Every resource passed through here is released in reverse order by Dispose.
    /// </summary>
    private T Own<T>(T resource) where T : IDisposable { resources.Add(resource); return resource; }
    private Format OutputFormat => highPrecision ? Format.R16G16B16A16_Float : Format.B8G8R8A8_UNorm;
    private void Initialize(IReadOnlyList<GpuPaintTile> input, GpuHardware owner) {
        hardware = owner; var device = hardware.Device; var context = hardware.Context;
        var inputFormat = Format.B8G8R8A8_UNorm;
        foreach (var t in input) {
            var tex = Own(device.CreateTexture2D(new(inputFormat, (uint)t.Width, (uint)t.Height, 1, 1, BindFlags.ShaderResource)));
            // The row pitch of the upload is Width*4, matching the tightly packed BGRA8 arrays the
            // constructor validated.
            context.UpdateSubresource(t.Pixels, tex, 0, (uint)t.Width * 4);
            ID3D11ShaderResourceView? endView = null;
            if (t.EndPixels is { } end) { var endTex = Own(device.CreateTexture2D(new(inputFormat, (uint)t.Width, (uint)t.Height, 1, 1, BindFlags.ShaderResource))); context.UpdateSubresource(end, endTex, 0, (uint)t.Width * 4); endView = Own(device.CreateShaderResourceView(endTex)); }
            // Stores a copy of the tile with its pixel arrays emptied, since the data now lives in
            // GPU textures; only position and size are read later.
            tiles.Add((t with { Pixels = [], EndPixels = null }, Own(device.CreateShaderResourceView(tex)), endView));
        }
        // The output surface is both the paint target and, through outputView, the input to the
        // straight-alpha pass.
        output = Own(device.CreateTexture2D(new(OutputFormat, (uint)width, (uint)height, 1, 1, BindFlags.RenderTarget | BindFlags.ShaderResource)));
        // Receives the un-premultiplied copy; it is only a render target because it is read back
        // by copy, never sampled.
        straight = Own(device.CreateTexture2D(new(OutputFormat, (uint)width, (uint)height, 1, 1, BindFlags.RenderTarget)));
        // CPU-readable staging copy; Render and RenderQuads copy one of the two surfaces into it
        // and map it for reading.
        readback = Own(device.CreateTexture2D(new(OutputFormat, (uint)width, (uint)height, 1, 1, BindFlags.None, ResourceUsage.Staging, CpuAccessFlags.Read)));
        target = Own(device.CreateRenderTargetView(output));
        straightTarget = Own(device.CreateRenderTargetView(straight));
        outputView = Own(device.CreateShaderResourceView(output));
        var vs = Own(device.CreateVertexShader(Direct3D11ShaderCompiler.Compile(VertexShader, "vs_5_0")));
        paintShader = Own(device.CreatePixelShader(Direct3D11ShaderCompiler.Compile(PaintShader, "ps_5_0", ShaderFlags.IeeeStrictness)));
        straightShader = Own(device.CreatePixelShader(Direct3D11ShaderCompiler.Compile(highPrecision ? StraightWideShader : StraightShader, "ps_5_0", ShaderFlags.IeeeStrictness)));
        // The blend state composites the tiles in paint order; the opaque state lets the straight
        // pass overwrite the whole target.
        blend = Own(device.CreateBlendState(BlendDescription.AlphaBlend)); opaque = Own(device.CreateBlendState(BlendDescription.Opaque));
        // Parameters is seven Vector4 values (112 bytes), a multiple of 16 as constant buffers
        // require; its field order matches the cbuffer declared in the HLSL.
        constants = Own(device.CreateBuffer(new((uint)System.Runtime.CompilerServices.Unsafe.SizeOf<Parameters>(), BindFlags.ConstantBuffer)));
        // Topology, vertex shader and constant buffer are bound once here and never rebound, so
        // both render methods depend on this state persisting between calls.
        context.IASetPrimitiveTopology(PrimitiveTopology.TriangleList); context.VSSetShader(vs); context.PSSetConstantBuffer(0, constants); context.VSSetConstantBuffer(0, constants);
        // Culling is off because quad corners may arrive in either winding order.
        context.RSSetState(Own(device.CreateRasterizerState(new(CullMode.None, FillMode.Solid))));
    }

    /// <summary>Composites all paint tiles into the output surface and returns its pixels.</summary>
    public unsafe void Render(ReadOnlySpan<float> opacity, Span<byte> pixels, bool straightAlpha = false, CancellationToken token = default, ReadOnlySpan<GpuPaintPlacement> placements = default) {
        // The immediate context may only be used from the thread that created this instance.
        ObjectDisposedException.ThrowIf(disposed, this); if (thread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("GPU context is thread-affine.");
        // Requires exactly one opacity value per tile, in input order.
        if (opacity.Length != tiles.Count || pixels.Length != stride * height) throw new ArgumentException("Paint/output size mismatch.");
        foreach (var o in opacity) if (!float.IsFinite(o) || o is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(opacity));
        if (!placements.IsEmpty && placements.Length != tiles.Count) throw new ArgumentException("Placement count mismatch.");
        // Placements are either empty, meaning every tile draws at its own position and size, or
        // one per tile, with finite positive sizes up to 16384 and offsets within 32768.
        foreach (var p in placements) if (!float.IsFinite(p.X) || !float.IsFinite(p.Y) || !float.IsFinite(p.Width) || !float.IsFinite(p.Height) || p.Width <= 0 || p.Height <= 0 || p.Width > 16384 || p.Height > 16384 || Math.Abs(p.X) > 32768 || Math.Abs(p.Y) > 32768) throw new ArgumentOutOfRangeException(nameof(placements));
        token.ThrowIfCancellationRequested();
        var context = hardware.Context;
        // Unbinds the output view from slot 0 that a previous straight pass left there, so the
        // output is not bound as shader input and render target at the same time.
        context.PSSetShaderResource(0, null);
        context.OMSetRenderTargets(target); context.ClearRenderTargetView(target, new(0, 0, 0, 0));
        context.OMSetBlendState(blend); context.PSSetShader(paintShader);
        for (int i = 0; i < tiles.Count; i++) {
            // A tile without an end image at zero opacity draws start*0, so it is skipped; with an
            // end image, opacity 0 still draws the start image through the lerp.
            if (opacity[i] <= 0 && tiles[i].End is null) continue;
            token.ThrowIfCancellationRequested();
            var (tile, source, end) = tiles[i];
            var place = placements.IsEmpty ? new GpuPaintPlacement(tile.X, tile.Y, tile.Width, tile.Height) : placements[i];
            // Skips placements lying wholly outside the surface, such as X=-50 with Width=50.
            if (place.X + place.Width <= 0 || place.Y + place.Height <= 0 || place.X >= width || place.Y >= height) continue;
            // Paint packs opacity, an end-image flag and, only when placements are given, the
            // tile's pixel size; a nonzero Paint.z switches the pixel shader to bilinear
            // rescaling, otherwise it loads texels one to one.
            context.UpdateSubresource(new Parameters { Rect = new(place.X, place.Y, place.Width, place.Height), Paint = new(opacity[i], end is null ? 0 : 1, placements.IsEmpty ? 0 : tile.Width, placements.IsEmpty ? 0 : tile.Height) }, constants);
            // Slot 1 is bound to null when the tile has no end image, clearing the previous tile's
            // end view.
            context.PSSetShaderResource(0, source); context.PSSetShaderResource(1, end);
            // The viewport equals the placement rectangle, so the full-surface triangle drawn next
            // is clipped to exactly that area.
            context.RSSetViewport(place.X, place.Y, place.Width, place.Height);
            context.Draw(3, 0);
        }
        if (straightAlpha) {
            // Zeroed parameters make Paint.y 0, so the vertex shader emits its full-surface
            // triangle instead of quad corners.
            context.UpdateSubresource(new Parameters(), constants);
            context.OMSetRenderTargets(straightTarget); context.OMSetBlendState(opaque);
            context.PSSetShaderResource(0, outputView); context.PSSetShader(straightShader);
            context.RSSetViewport(0, 0, width, height); context.Draw(3, 0);
        }
        // Copies whichever surface holds the final pixels into the staging texture before mapping.
        context.CopyResource(readback, straightAlpha ? straight : output);
        var map = context.Map(readback, 0, MapMode.Read);
        try {
            token.ThrowIfCancellationRequested();
            // Copies row by row because the mapped RowPitch can be larger than stride;
            // cancellation is checked before the copy, and the finally block always unmaps.
            for (int y = 0; y < height; y++) new ReadOnlySpan<byte>((void*)(map.DataPointer + y * (long)map.RowPitch), stride).CopyTo(pixels.Slice(y * stride, stride));
        }
        finally { context.Unmap(readback, 0); }
    }
    /// <summary>Composites explicit-transform BGRA quads on the GPU and maps the same paint-order output to premultiplied or straight BGRA.</summary>
    public unsafe void RenderQuads(ReadOnlySpan<GpuPaintQuad> commands, Span<byte> pixels, bool straightAlpha = false, CancellationToken token = default) {
        ObjectDisposedException.ThrowIf(disposed, this); if (thread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("GPU context is thread-affine.");
        // At most 8192 commands are accepted per call.
        if (pixels.Length != stride * height || commands.Length > 8192) throw new ArgumentException("Quad/output size mismatch.");
        // Each command must name an existing tile, have corners that pass Point, and have a
        // finite, non-negative tint whose alpha is at most 1; tint colour has no upper limit.
        foreach (var command in commands) if (command.Tile < 0 || command.Tile >= tiles.Count || !Point(command.A) || !Point(command.B) || !Point(command.C) || !Point(command.D) || !float.IsFinite(command.Tint.X) || !float.IsFinite(command.Tint.Y) || !float.IsFinite(command.Tint.Z) || !float.IsFinite(command.Tint.W) || command.Tint.X < 0 || command.Tint.Y < 0 || command.Tint.Z < 0 || command.Tint.W < 0 || command.Tint.W > 1) throw new ArgumentOutOfRangeException(nameof(commands));
        token.ThrowIfCancellationRequested();
        var context = hardware.Context;
        context.PSSetShaderResource(0, null);
        context.OMSetRenderTargets(target); context.ClearRenderTargetView(target, new(0, 0, 0, 0));
        context.OMSetBlendState(blend); context.PSSetShader(paintShader);
        // Unlike Render, one full-surface viewport serves every quad, because the vertex shader
        // places the corners itself.
        context.RSSetViewport(0, 0, width, height);
        foreach (var command in commands) {
            // Alpha 0 would contribute nothing, so the quad is skipped.
            if (command.Tint.W is <= 0) continue;
            token.ThrowIfCancellationRequested();
            var (_, source, _) = tiles[command.Tile];
            // Paint.y 2 selects the quad path in both shaders; Rect carries the surface size,
            // which the vertex shader uses to map pixel coordinates to clip space.
            context.UpdateSubresource(new Parameters {
                Rect = new(width, height, 0, 0), Paint = new(1, 2, tiles[command.Tile].Tile.Width, tiles[command.Tile].Tile.Height),
                A = new(command.A, 0), B = new(command.B, 0), C = new(command.C, 0), D = new(command.D, 0), Tint = command.Tint
            }, constants);
            context.PSSetShaderResource(0, source); context.PSSetShaderResource(1, null);
            // Six vertices form the two triangles A-B-C and A-C-D.
            context.Draw(6, 0);
        }
        if (straightAlpha) {
            context.UpdateSubresource(new Parameters(), constants);
            context.OMSetRenderTargets(straightTarget); context.OMSetBlendState(opaque);
            context.PSSetShaderResource(0, outputView); context.PSSetShader(straightShader);
            context.RSSetViewport(0, 0, width, height); context.Draw(3, 0);
        }
        context.CopyResource(readback, straightAlpha ? straight : output);
        var map = context.Map(readback, 0, MapMode.Read);
        try {
            token.ThrowIfCancellationRequested();
            for (int y = 0; y < height; y++) new ReadOnlySpan<byte>((void*)(map.DataPointer + y * (long)map.RowPitch), stride).CopyTo(pixels.Slice(y * stride, stride));
        }
        finally { context.Unmap(readback, 0); }
    }
    /// <summary>
    /// Accepts corners with finite pixel coordinates within 65536 and a depth Z between 0.01 and
    /// 1000. The vertex shader uses Z as the clip w, so this keeps the perspective divide away from
    /// zero.
    /// </summary>
    internal static bool Point(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z) && Math.Abs(p.X) <= 65536 && Math.Abs(p.Y) <= 65536 && p.Z is >= .01f and <= 1000;
    private struct Parameters { public Vector4 Rect, Paint, A, B, C, D, Tint; }
    /// <summary>
    /// Quad path: vertex ids 0..5 map to corners 0,1,2,0,2,3 with uv (0,0),(1,0),(1,1),(0,1) for
    /// A..D. Pixel x maps to x/width*2-1, and y is flipped; multiplying by z and setting w=z gives
    /// perspective-correct uv. Otherwise ids 0,1,2 give uv (0,0),(2,0),(0,2), a triangle that
    /// covers the whole viewport.
    /// </summary>
    private const string VertexShader = """
cbuffer Params:register(b0){float4 rect;float4 paint;float4 qa,qb,qc,qd,tint;};
struct Vertex { float4 position:SV_Position;float2 uv:TEXCOORD0; };
Vertex main(uint id:SV_VertexID) {
    Vertex v;
    if(paint.y==2) {
        uint k=id<3?id:(id==3?0:id-2);
        float4 q=k==0?qa:k==1?qb:k==2?qc:qd;
        v.position=float4((q.x/rect.x*2-1)*q.z,(1-q.y/rect.y*2)*q.z,0,q.z);
        v.uv=float2(k==1||k==2?1:0,k>=2?1:0);return v;
    }
    float2 uv=float2((id<<1)&2,id&2);v.position=float4(uv.x*2-1,1-uv.y*2,0,1);v.uv=uv;return v;
}
""";
    /// <summary>
    /// The rescaled paths sample bilinearly around texel centres (the -0.5), and texels outside the
    /// tile read as transparent zero, so edges fade rather than clamp. Quad output multiplies rgb
    /// by tint.rgb*tint.a and alpha by tint.a; the tile paths scale by opacity or blend start
    /// toward end by it.
    /// </summary>
    private const string PaintShader = """
Texture2D<float4> source:register(t0);
Texture2D<float4> endpoint:register(t1);
cbuffer Params:register(b0){float4 rect;float4 paint;float4 qa,qb,qc,qd,tint;};
float4 loadBounded(int2 p) {
    if(any(p<0)||p.x>=paint.z||p.y>=paint.w)return 0;
    return source.Load(int3(p,0));
}
float4 loadEndBounded(int2 p) {
    if(any(p<0)||p.x>=paint.z||p.y>=paint.w)return 0;
    return endpoint.Load(int3(p,0));
}
float4 main(float4 position:SV_Position,float2 tex:TEXCOORD0):SV_Target {
    if(paint.y==2) {
        float2 uv=tex*paint.zw-0.5;int2 q=(int2)floor(uv);float2 f=frac(uv);
        float4 c=lerp(lerp(loadBounded(q),loadBounded(q+int2(1,0)),f.x),lerp(loadBounded(q+int2(0,1)),loadBounded(q+int2(1,1)),f.x),f.y);
        return c*float4(tint.rgb,1)*tint.a;
    }
    if(paint.z>0) {
        float2 uv=(position.xy-rect.xy)/rect.zw*paint.zw-0.5;
        int2 q=(int2)floor(uv);float2 f=frac(uv);
        float4 start=lerp(lerp(loadBounded(q),loadBounded(q+int2(1,0)),f.x),lerp(loadBounded(q+int2(0,1)),loadBounded(q+int2(1,1)),f.x),f.y);
        if(paint.y>0)return lerp(start,lerp(lerp(loadEndBounded(q),loadEndBounded(q+int2(1,0)),f.x),lerp(loadEndBounded(q+int2(0,1)),loadEndBounded(q+int2(1,1)),f.x),f.y),paint.x);
        return start*paint.x;
    }
    int3 p=int3(int2(position.xy-rect.xy),0);
    float4 start=source.Load(p);
    return paint.y>0?lerp(start,endpoint.Load(p),paint.x):start*paint.x;
}
""";
    /// <summary>
    /// Divides colour by alpha to turn premultiplied half-float values into straight ones; pixels
    /// with zero alpha become fully zero.
    /// </summary>
    private const string StraightWideShader = """
Texture2D<float4> source:register(t0);
float4 main(float4 position:SV_Position):SV_Target {
    float4 value=source.Load(int3(int2(position.xy),0));
    return float4(value.a>0?value.rgb/value.a:float3(0,0,0),value.a);
}
""";
    /// <summary>
    /// Works in 8-bit steps with rounded division: rgb 64 over alpha 128 gives (16320+64)/128 =
    /// 128. The result is clamped at 255, and alpha 0 or 255 leaves rgb unchanged.
    /// </summary>
    private const string StraightShader = """
Texture2D<float4> source:register(t0);
float4 main(float4 position:SV_Position):SV_Target {
    uint4 bytes=(uint4)round(source.Load(int3(int2(position.xy),0))*255);
    if(bytes.a!=0&&bytes.a!=255)bytes.rgb=min(255u,(bytes.rgb*255u+bytes.a/2u)/bytes.a);
    return float4(bytes)/255;
}
""";
    public GpuAdapter Adapter => hardware.Adapter;
    private readonly List<IDisposable> resources = [];
    /// <summary>
    /// Captured at construction; Render, RenderQuads and Dispose compare against it.
    /// </summary>
    private readonly int thread = Environment.CurrentManagedThreadId;
    private GpuHardware hardware = null!;
    private ID3D11Texture2D output = null!, readback = null!, straight = null!;
    private ID3D11RenderTargetView target = null!, straightTarget = null!;
    private ID3D11ShaderResourceView outputView = null!;
    private ID3D11PixelShader paintShader = null!, straightShader = null!;
    private ID3D11BlendState blend = null!, opaque = null!;
    private ID3D11Buffer constants = null!;
    /// <summary>
    /// The index matches the opacity and placement spans and GpuPaintQuad.Tile; End is null for
    /// tiles without an end image.
    /// </summary>
    private readonly List<(GpuPaintTile Tile, ID3D11ShaderResourceView View, ID3D11ShaderResourceView? End)> tiles = [];
    private bool disposed;
    public void Dispose() {
        if (disposed) return;
        if (thread != Environment.CurrentManagedThreadId) throw new InvalidOperationException("Dispose GPU context on its creating thread.");
        // Disposing twice returns early. ClearState unbinds everything from the context, including
        // on a device that TryCreate's caller still owns.
        disposed = true; hardware?.Context.ClearState();
        // Reverse order releases views before the textures they were made from, and a device owned
        // by Create goes last.
        for (int i = resources.Count - 1; i >= 0; i--) resources[i].Dispose(); resources.Clear();
    }
}
