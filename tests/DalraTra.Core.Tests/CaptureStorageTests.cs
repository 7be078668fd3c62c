using DalraTra.Core;

namespace DalraTra.Core.Tests;

public sealed class CaptureStorageTests : IDisposable
{
    readonly string root = Directory.CreateTempSubdirectory("dalratra-storage-").FullName;

    public void Dispose() => Directory.Delete(root, true);

    [Fact]
    public void SessionFolderAndReservedNamesNeverReuseAnEarlierRecording()
    {
        var created = new DateTime(2026, 5, 4, 21, 30, 0);
        var first = CaptureSessionFolder.Create(root, "AC/DC live.", created);
        var second = CaptureSessionFolder.Create(root, "AC/DC live.", created);
        Assert.Equal(Path.Combine(root, "2026-05-04_21-30-00 · AC_DC live"), first);
        Assert.Equal(first + " (2)", second);

        var registry = new CaptureRegistry(Path.Combine(root, "captures.json"));
        var preview = Path.Combine(root, "preview");
        var a = registry.Reserve(first, "Konzert", camera: true, microphone: true, preview, 540);
        File.WriteAllText(a.Camera, "");
        var b = registry.Reserve(first, "Konzert", camera: true, microphone: false, preview, 540, screen: true);

        Assert.Equal(a.Origin.Number + 1, b.Origin.Number);
        Assert.EndsWith("_Capture0002_Screen.mp4", b.Screen);
        Assert.Null(b.Microphone);
        Assert.Throws<IOException>(() => registry.Reserve(Path.Combine(preview, "inside"), "Konzert", true, false, preview, 540));
        var asset = registry.Register(new MediaAsset(a.Camera, MediaKind.Video), a.Origin);
        Assert.Equal([a.Camera], registry.OriginalPaths());
        Assert.True(registry.Owns(asset));
    }

    /// <summary>
    /// A take recorded into the protected buffer reaches the recording folder: tracked, completed,
    /// copied and verified, relocated in the registry, then released from the buffer; the journal
    /// is read back by a later start. The window asks for a fallback on another drive; this machine
    /// keeps both in one temp folder, so the drive check is left to ValidateFolders below.
    /// </summary>
    [Fact]
    public async Task BufferedRecordingMovesToTheRecordingFolderThroughItsJournal()
    {
        var primary = CaptureSessionFolder.Create(Path.Combine(root, "Aufnahmen"), "Konzert", DateTime.Now);
        var journals = Path.Combine(root, "CaptureTransfers");
        Assert.Throws<IOException>(() => CaptureStorageBuffer.ValidateFolders(primary, Path.Combine(primary, "Puffer")));
        Assert.Throws<IOException>(() => CaptureStorageBuffer.ValidateFolders(primary, Path.Combine(root, "Puffer")));
        Assert.True(StorageVolume.Read(primary) is { Capacity: > 0 } volume && primary.StartsWith(volume.Path));

        var registry = new CaptureRegistry(Path.Combine(root, "captures.json"));
        var input = new CaptureInput(Guid.NewGuid(), CaptureInputKind.Microphone, "Mikrofon", "endpoint");
        await using (var storage = CaptureStorageBuffer.Create(primary, Path.Combine(root, "Puffer"), journals, checkDifferentVolume: false))
        {
            var files = registry.ReserveSources(storage.BufferFolder, "Konzert", [input], Path.Combine(root, "preview"), 540)[input.Id];
            storage.Track(files);
            await File.WriteAllBytesAsync(files.Microphone, Enumerable.Range(0, 100_000).Select(i => (byte)i).ToArray());
            // The window's progress bar: a live take is moving, a closed one awaits confirmation,
            // a copied one its release; only then is nothing active.
            (CaptureStorageTransferPhase, int, bool) Shown() => (storage.Status.Phase, storage.Status.PercentComplete, storage.Status.Active);
            Assert.Equal((CaptureStorageTransferPhase.Moving, 0, true), Shown());
            storage.CompleteFile(files.Microphone);
            Assert.Equal((CaptureStorageTransferPhase.Confirming, 0, true), Shown());
            registry.Register(new MediaAsset(files.Microphone, MediaKind.Audio), files.Origin);
            // A second studio cannot take over a journal in use.
            Assert.ThrowsAny<IOException>(() => CaptureStorageBuffer.Open(storage.JournalPath));

            await storage.CopyPassAsync();
            var copied = Assert.Single(storage.Completed);
            Assert.Equal((CaptureStorageTransferPhase.Finalizing, 100, true), Shown());
            Assert.True(registry.RelocateVerifiedCopy(copied.Source, copied.Target, copied.TargetModified));
            storage.Release(copied);
            Assert.Equal((CaptureStorageTransferPhase.None, 100, false), Shown());

            Assert.Equal(Path.Combine(primary, Path.GetFileName(files.Microphone)), copied.Target);
            Assert.False(File.Exists(files.Microphone));
            Assert.Equal(100_000, new FileInfo(copied.Target).Length);
            Assert.Equal([copied.Target], registry.OriginalPaths());
            storage.Finish();
        }

        await using var reopened = CaptureStorageBuffer.Open(Directory.EnumerateFiles(journals, "*.json").Single());
        Assert.Equal(primary, reopened.PrimaryFolder);
        Assert.Empty(reopened.Completed);
        Assert.Equal((true, 0, 0L), (reopened.Status.Finished, reopened.Status.Pending, reopened.Status.TotalBytes));
    }

    /// <summary>
    /// A take tracked before the recorder creates its file leaves the drive available; a marker
    /// that disappears and comes back counts one failover and one return.
    /// </summary>
    [Fact]
    public async Task RecordingDriveFailsOverOnceAndComesBack()
    {
        var primary = Directory.CreateDirectory(Path.Combine(root, "Aufnahmen")).FullName;
        var input = new CaptureInput(Guid.NewGuid(), CaptureInputKind.Microphone, "Mikrofon", "endpoint");
        await using var storage = CaptureStorageBuffer.Create(primary, Path.Combine(root, "Puffer"), Path.Combine(root, "CaptureTransfers"), checkDifferentVolume: false);
        var files = new CaptureRegistry(Path.Combine(root, "captures.json"))
            .ReserveSources(storage.BufferFolder, "Konzert", [input], Path.Combine(root, "preview"), 540)[input.Id];
        storage.Track(files);
        (bool, int, int, CaptureStorageTransferPhase) Shown() => (storage.Status.PrimaryAvailable, storage.Status.Failovers, storage.Status.Returns, storage.Status.Phase);

        await storage.CopyPassAsync();
        Assert.Equal((true, 0, 0, CaptureStorageTransferPhase.Moving), Shown());

        await File.WriteAllBytesAsync(files.Microphone, new byte[1000]);
        var marker = Directory.GetFiles(primary, ".albenia-storage-*").Single();
        File.Move(marker, marker + ".weg");
        await storage.CopyPassAsync();
        await storage.CopyPassAsync();
        Assert.Equal((false, 1, 0, CaptureStorageTransferPhase.Failed), Shown());
        File.Move(marker + ".weg", marker);
        await storage.CopyPassAsync();
        Assert.Equal((true, 1, 1, CaptureStorageTransferPhase.Moving), Shown());
    }
}
