namespace DalraTra.Gpu;

/// <summary>
/// One layer's frames on a GPU device: the render callback fills a frame buffer for a layer
/// time, release frees the renderer and the device together.
/// </summary>
public sealed class SharedLayerTexture : IDisposable
{
    private readonly GpuHardware device;
    private readonly Action<double, double, byte[], CancellationToken> render;
    private readonly Action release;
    private bool disposed;

    public SharedLayerTexture(GpuHardware device, int width, int height,
        Action<double, double, byte[], CancellationToken> render, Action release)
    {
        this.device = device;
        Width = width;
        Height = height;
        this.render = render;
        this.release = release;
    }

    /// <summary>The layer's frame size in pixels.</summary>
    public int Width { get; }
    public int Height { get; }
    /// <summary>The adapter the layer renders on, for reports.</summary>
    public string Adapter => device.Adapter.Name;

    public void Render(double time, double duration, byte[] pixels, CancellationToken token)
    {
        ObjectDisposedException.ThrowIf(disposed, this);
        render(time, duration, pixels, token);
    }

    /// <summary>Runs release at most once.</summary>
    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        release();
    }
}
