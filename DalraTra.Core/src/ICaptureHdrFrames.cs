/*
 * Declares a disposable contract whose Read takes a pixel byte array and a cancellation token and
 * returns a nullable double.
 */
using System;
using System.Threading;

namespace DalraTra.Core;

public interface ICaptureHdrFrames : IDisposable
{
    double? Read(byte[] pixels, CancellationToken token);
}
