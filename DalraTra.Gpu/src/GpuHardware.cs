/*
 * Picks a hardware adapter in high-performance order and creates a Direct3D 11 device with BGRA
 * support at feature level 11.0 on it. Adapters are skipped if they are software, come from a
 * different vendor than the one required, or, when a monitor handle is given, have no output on
 * that monitor. If no adapter matches the monitor, the search runs again without the monitor
 * filter. The returned object owns the device and context and releases both on Dispose.
 */
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;

namespace DalraTra.Gpu;

/// <summary>
/// One Direct3D 11 device with its immediate context on a hardware adapter. Layers that render
/// through their own renderer still receive one, so the adapter they report and the device's
/// lifetime belong to the layer.
/// </summary>
public sealed class GpuHardware : IDisposable
{
    internal GpuHardware(ID3D11Device device, ID3D11DeviceContext context, GpuAdapter adapter)
    {
        Device = device;
        Context = context;
        Adapter = adapter;
    }

    internal ID3D11Device Device { get; }
    internal ID3D11DeviceContext Context { get; }
    public GpuAdapter Adapter { get; }

    public static GpuHardware Open(uint? requiredVendor, nint? monitor = null)
    {
        using IDXGIFactory6 factory = DXGI.CreateDXGIFactory1<IDXGIFactory6>();
        // The loop ends at the first index where enumeration fails, which is how DXGI marks the
        // end of the list; the using disposes each adapter, including skipped ones.
        for (uint index = 0;
            factory.EnumAdapterByGpuPreference(
                index,
                GpuPreference.HighPerformance,
                out IDXGIAdapter1? adapter).Success;
            index++)
        using (adapter)
        {
            AdapterDescription1 description = adapter.Description1;
            if ((description.Flags & AdapterFlags.Software) != 0 ||
                requiredVendor is not null && description.VendorId != requiredVendor.Value)
            {
                continue;
            }

            if (monitor is not null)
            {
                nint expected = monitor.Value;
                bool found = false;
                // Every output is scanned without breaking early, and each one is disposed; found
                // becomes true if any output's monitor handle equals the requested one.
                for (uint outputIndex = 0;
                    adapter.EnumOutputs(outputIndex, out IDXGIOutput? output).Success;
                    outputIndex++)
                using (output)
                {
                    if (output.Description.Monitor == expected)
                    {
                        found = true;
                    }
                }

                if (!found)
                {
                    continue;
                }
            }

            // DriverType.Unknown is required when an explicit adapter is passed; because only 11.0
            // is requested, creation either yields 11.0 or fails.
            Result result = D3D11.D3D11CreateDevice(
                adapter,
                DriverType.Unknown,
                DeviceCreationFlags.BgraSupport,
                [FeatureLevel.Level_11_0],
                out ID3D11Device? device,
                out FeatureLevel level,
                out ID3D11DeviceContext? context);
            if (result.Failure)
            {
                // Releases any partly created objects before moving on to the next adapter.
                context?.Dispose();
                device?.Dispose();
                continue;
            }

            return new GpuHardware(device, context, new GpuAdapter(
                description.Description,
                description.VendorId,
                checked((long)description.DedicatedVideoMemory),
                level.ToString()));
        }

        if (monitor is not null)
        {
            // The retry passes null, so this recursion happens at most once.
            return Open(requiredVendor, null);
        }

        throw new NotSupportedException(requiredVendor is null
            ? "No hardware adapter supports Direct3D feature level 11.0."
            : $"No hardware adapter from requested vendor 0x{requiredVendor.Value:X4} supports Direct3D feature level 11.0.");
    }

    public void Dispose()
    {
        Context.Dispose();
        Device.Dispose();
    }
}
