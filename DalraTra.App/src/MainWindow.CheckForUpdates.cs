/*
 * Starts the automatic update check by awaiting CheckUpdatesAsync with manual set to false, inside
 * a method callers fire without awaiting.
 */
using Microsoft.Win32;
using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DalraTra.Core;
using DalraTra.Gpu;
using Velopack;
using Control = System.Windows.Controls.Control;
using MessageBox = System.Windows.MessageBox;
using MouseButton = System.Windows.Input.MouseButton;

namespace DalraTra.App;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Being async void, this returns to the caller at the first incomplete await inside
    /// CheckUpdatesAsync.
    /// </summary>
    private async void CheckForUpdates() => await CheckUpdatesAsync(manual: false);
}
