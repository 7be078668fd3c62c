/*
 * Opens a Windows process-loopback audio client for the target process, with the target's Exclude
 * flag selecting the capture mode. Open packs the target into unmanaged parameter blocks, starts
 * the asynchronous activation, and blocks until Completion hands over the AudioClient. Completion
 * owns that memory and frees it in its callback. A shared lock and the Abandoned flag make sure
 * that a client arriving after Open has given up is disposed rather than left open.
 */
using System.IO;
using System.Runtime.InteropServices;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using NAudio.Wasapi.CoreAudioApi.Interfaces;
using DalraTra.Core;

namespace DalraTra.App;

internal static class ProcessAudioActivation
{
    internal static bool Supported => OperatingSystem.IsWindowsVersionAtLeast(10, 0, 20348, 0);

    internal static string Unsupported => UiStrings.T(
        "Getrennter Anwendungston benötigt Windows Build 20348 oder neuer (Windows 11). Gemischter PC-Ton bleibt separat wählbar.",
        "Separate application audio requires Windows build 20348 or newer (Windows 11). Mixed system audio remains available separately.");

    internal static AudioClient Open(ProcessAudioTarget target)
    {
        if (!Supported) throw new IOException(Unsupported);
        if (target.ProcessId <= 0) throw new IOException("Application audio requires a live process.");
        var completion = new Completion();
        IActivateAudioInterfaceAsyncOperation? operation = null;
        try
        {
            // Both blocks live in unmanaged memory and are referenced by pointer until the
            // callback frees them; Variant wraps Parameters together with its size.
            completion.Parameters = Marshal.AllocCoTaskMem(Marshal.SizeOf<Parameters>());
            Marshal.StructureToPtr(new Parameters
            {
                Type = 1,
                ProcessId = (uint)target.ProcessId,
                Mode = target.Exclude ? 1 : 0
            }, completion.Parameters, false);
            completion.Variant = Marshal.AllocCoTaskMem(Marshal.SizeOf<Variant>());
            Marshal.StructureToPtr(new Variant
            {
                Type = 65,
                Size = (uint)Marshal.SizeOf<Parameters>(),
                Data = completion.Parameters
            }, completion.Variant, false);
            Guid iid = typeof(IAudioClient).GUID;
            int activateError = ActivateAudioInterfaceAsync("VAD\\Process_Loopback", ref iid,
                completion.Variant, completion, out operation);
            // An immediate failure frees the blocks here, because otherwise only the callback
            // frees them.
            if (activateError < 0)
            {
                completion.Free();
                Marshal.ThrowExceptionForHR(activateError);
            }
            // Blocks the caller for at most eight seconds; a timeout throws TimeoutException,
            // which falls into the catch below.
            return completion.Ready.Task.WaitAsync(TimeSpan.FromSeconds(8)).GetAwaiter().GetResult();
        }
        catch
        {
            // Under the lock, setting Abandoned makes a later callback dispose its client, and a
            // client already delivered is disposed here, so none stays open once Open throws.
            lock (completion.Gate)
            {
                completion.Abandoned = true;
                if (completion.Ready.Task.IsCompletedSuccessfully)
                    completion.Ready.Task.Result.Dispose();
            }
            throw;
        }
        finally
        {
            if (operation != null) Marshal.ReleaseComObject(operation);
            // Keeps the handler reachable until Open returns.
            GC.KeepAlive(completion);
        }
    }

    [DllImport("Mmdevapi.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int ActivateAudioInterfaceAsync(string device, ref Guid iid, nint parameters,
        IActivateAudioInterfaceCompletionHandler completion, out IActivateAudioInterfaceAsyncOperation operation);

    /// <summary>
    /// The field order and types form the native layout that StructureToPtr copies.
    /// </summary>
    internal struct Parameters
    {
        internal int Type;
        internal uint ProcessId;
        internal int Mode;
    }

    /// <summary>
    /// Explicit offsets give a 24-byte block holding a type tag, the payload size and a pointer to
    /// Parameters.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    internal struct Variant
    {
        [FieldOffset(0)] internal ushort Type;
        [FieldOffset(8)] internal uint Size;
        [FieldOffset(16)] internal nint Data;
    }

    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    private sealed class Completion : IActivateAudioInterfaceCompletionHandler, IProcessAudioAgileMarker
    {
        /// <summary>
        /// Continuations run asynchronously, so code awaiting Ready does not run inside the
        /// callback while Gate is held.
        /// </summary>
        internal readonly TaskCompletionSource<AudioClient> Ready =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal readonly object Gate = new();
        internal bool Abandoned;
        internal nint Parameters;
        internal nint Variant;

        internal void Free()
        {
            if (Variant != nint.Zero)
            {
                Marshal.FreeCoTaskMem(Variant);
                Variant = nint.Zero;
            }
            if (Parameters != nint.Zero)
            {
                Marshal.FreeCoTaskMem(Parameters);
                Parameters = nint.Zero;
            }
        }

        /// <summary>
        /// Runs when activation finishes. In every case it frees the unmanaged blocks, and it
        /// releases the raw interface only when no AudioClient took it over.
        /// </summary>
        public void ActivateCompleted(IActivateAudioInterfaceAsyncOperation operation)
        {
            object? unknown = null;
            lock (Gate)
            {
                try
                {
                    operation.GetActivateResult(out int status, out unknown);
                    Marshal.ThrowExceptionForHR(status);
                    var client = new AudioClient((IAudioClient)unknown);
                    unknown = null; // AudioClient owns and releases the activated interface.
                    if (Abandoned) client.Dispose();
                    else Ready.TrySetResult(client);
                }
                catch (Exception exception)
                {
                    if (!Abandoned) Ready.TrySetException(exception);
                }
                finally
                {
                    if (unknown != null && Marshal.IsComObject(unknown))
                        Marshal.ReleaseComObject(unknown);
                    Free();
                }
            }
        }
    }
}
