/*
 * Compiles shader source with the D3DCompiler at entry point main for the given profile, returning
 * the bytecode or throwing InvalidDataException with the compiler's errors.
 */
namespace DalraTra.Gpu;

using System.IO;
using System.Text;

using SharpGen.Runtime;

using Vortice.D3DCompiler;
using Vortice.Direct3D;

static class Direct3D11ShaderCompiler {
  internal static unsafe byte[] Compile(string source, string profile, ShaderFlags flags = ShaderFlags.None) {
    byte[] sourceBytes = Encoding.UTF8.GetBytes(source);
    Blob? shaderCode = null;
    Blob? shaderErrors = null;
    try {
      fixed (byte* sourcePointer = sourceBytes) {
        // The length passed is the UTF-8 byte count, which exceeds the character count for
        // non-ASCII source.
        if (Compiler.Compile(sourcePointer, (PointerUSize)(nuint)sourceBytes.Length, "StudioGpuShader", null, null, "main", profile, flags, EffectFlags.None, out shaderCode, out shaderErrors).Failure)
          throw new InvalidDataException(shaderErrors?.AsString() ?? "GPU shader compilation failed.");
        // ToArray copies the bytes, so the blob can be disposed in finally.
        return shaderCode!.AsMemory().ToArray();
      }
    } finally {
      shaderErrors?.Dispose();
      shaderCode?.Dispose();
    }
  }
}
