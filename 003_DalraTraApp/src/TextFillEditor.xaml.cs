using System.Windows;
using Microsoft.Win32;
using DalraTra.Core;

namespace DalraTra.App;

/// <summary>
/// Bundles the dialog, preview and transport; Result yields the chosen style, or null.
/// </summary>
internal sealed record TextFillSession(
    StudioDialog Dialog, TextDesignView Preview, ShaderPreviewTransport Transport,
    Func<CueStyle?> Result);
