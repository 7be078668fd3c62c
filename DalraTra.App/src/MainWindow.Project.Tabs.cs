/*
 * Wraps the asynchronous save, save-as and open routines in fire-and-forget methods; the boolean
 * selects save-as.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Windows;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    private async void SaveProject() => await SaveProjectAsync(false);
    private async void SaveProjectAs() => await SaveProjectAsync(true);

    private async void OpenProject() => await OpenProjectAsync();
}
