/*
 * Entry point. A worker argument pair runs AiUpscaleJob.Worker and exits with its code. Otherwise
 * Velopack startup runs, the project path is read from the arguments, and the WPF app starts.
 */
using Velopack;
using DalraTra.Core;
using System.Runtime.InteropServices;
using System.Windows;

namespace DalraTra.App;

public static class Program
{
    public static bool WasUpdated { get; private set; }
    internal static string? StartupProjectPath { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        if (args.Length == 2 && args[0] == "--ai-upscale-worker")
        {
            Environment.ExitCode = AiUpscaleJob.Worker(args);
            return;
        }
        // Updates are not applied at startup, and a restart after an update sets WasUpdated.
        VelopackApp.Build()
            .SetAutoApplyOnStartup(false)
            .OnRestarted(_ => WasUpdated = true)
            .Run();
        StartupProjectPath = ProjectLaunch.PathFromArguments(args);
        CaptureCpuPlatform.Configure();
        var app = new App();
        app.InitializeComponent();
        app.Run();
    }
}
