using DalraTra.Core;

namespace DalraTra.Core.Tests;

/// <summary>Autosave and crash recovery as the window's MainWindow.Recovery.cs runs them.</summary>
public sealed class RecoveryTests : IDisposable
{
    readonly string folder = Directory.CreateTempSubdirectory("dalratra-recovery-").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>A one-title project; titles live in the project, so no media file is needed.</summary>
    internal static StudioProject Titled(string folder, string name = "Test") => new(7, name,
        [new(Path.Combine(folder, "title.txt"), MediaKind.Title, 0, TimeSpan.FromSeconds(2), TextDocument: new([new TextCue(0, 2, "Hallo")], "Hallo"))],
        [new ProjectTrack(TrackKind.Text, "Text 1", [new ProjectClip(0, 1, 2, 0, Guid.NewGuid())], Guid.NewGuid())]);

    /// <summary>A window's lease on its draft, opened as StartRecoveryAsync opens it.</summary>
    static FileStream Lease(string draft) => new(draft + ".running", FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);

    /// <summary>
    /// One run crashed (its lease went with the process, no ".closed"), one closed normally, one is
    /// still running. The next start offers only the crashed draft; after it is recovered, clean-up
    /// removes the finished drafts and spares the running and the own session.
    /// </summary>
    [Fact]
    public async Task DraftOfACrashedRunIsFoundOnTheNextStart()
    {
        var recovery = Directory.CreateDirectory(Path.Combine(folder, "Recovery")).FullName;
        string Draft() => Path.Combine(recovery, $"{DateTime.Now:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.palkasvideo.json");
        var mine = Path.Combine(folder, "mine.palkasvideo.json");
        var crashed = Draft();
        using (Lease(crashed))
            await ProjectRecovery.SaveAsync(crashed, Titled(folder, "Entwurf") with { Recovery = new(mine, new(false), "ABC") });
        var closed = Draft();
        await ProjectRecovery.SaveAsync(closed, Titled(folder));
        await File.WriteAllTextAsync(closed + ".closed", "x");
        var running = Draft();
        await ProjectRecovery.SaveAsync(running, Titled(folder));
        using var otherSession = Lease(running);

        var own = Draft();
        using var ownLease = Lease(own);
        var backups = new RecoveryBackupFiles(recovery, own);
        var offered = Assert.Single(backups.Scan(), b => !b.Closed && !b.Active);
        Assert.Equal(crashed, offered.Path);
        using (var retained = backups.TryLease(crashed, true))
        {
            Assert.NotNull(retained);
            var project = await ProjectStorage.LoadAsync(crashed, Path.Combine(folder, "cache"));
            var location = ProjectRecoveryLocation.Resolve(project, crashed, StudioPreferences.Default, recovery, true);
            Assert.Equal(("Entwurf", true, mine, "ABC"), (project.Name, location.IsRecovery, location.ProjectPath, location.SavedSignature));
        }
        await File.WriteAllTextAsync(crashed + ".closed", "Recovered");

        var (_, removed, skipped) = backups.Clear(backups.Scan(), false);
        Assert.Equal((2, 2), (removed, skipped));
        Assert.Equal(new[] { running, running + ".running", own + ".running" }.Order(), Directory.GetFiles(recovery).Order());
    }

    /// <summary>
    /// After a capture the project goes to the session folder as a backup and to the open plain
    /// project file; an open package is only reported, never rewritten.
    /// </summary>
    [Fact]
    public async Task CaptureCheckpointWritesBackupAndPlainProjectOnly()
    {
        var session = Directory.CreateDirectory(Path.Combine(folder, "Session")).FullName;
        var mine = Path.Combine(folder, "mine.palkasvideo.json");
        var result = await CaptureProjectCheckpoint.SaveAsync(Titled(folder, "Aufnahme"), session, mine, null);
        Assert.Equal((mine, true, Path.Combine(session, "Aufnahme-Projekt.palkasvideo.json")), (result.ProjectPath, result.ProjectSaved, result.BackupPath));
        Assert.Equal("Aufnahme", (await ProjectStorage.LoadAsync(mine, Path.Combine(folder, "cache"))).Name);
        Assert.Equal("Aufnahme", (await ProjectStorage.LoadAsync(result.BackupPath, Path.Combine(folder, "cache"))).Name);

        var package = Path.Combine(folder, "mine.palkasvideo");
        var packed = await CaptureProjectCheckpoint.SaveAsync(Titled(folder), session, package, null);
        Assert.Equal((package, true, false), (packed.ProjectPath, packed.SaveOptions.Package, packed.ProjectSaved));
        Assert.False(File.Exists(package));
    }
}
