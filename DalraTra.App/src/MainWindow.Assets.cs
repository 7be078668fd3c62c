using System.IO;
using DalraTra.Core;

namespace DalraTra.App;

public partial class MainWindow
{
    /// <summary>
    /// Places a library asset at a time on a row, whether it was dropped on the timeline, clicked
    /// in an asset list or picked from a menu. Effects, animations and graphics take the same path
    /// as a personal preset of their kind; media and downloaded files go on their own track.
    /// </summary>
    private async void AddAssetAt(object asset, double time, int row)
    {
        if (IsBusy) return;
        var target = row >= 0 && row < timeline.Tracks.Count ? timeline.Tracks[row] : null;
        try
        {
            switch (asset)
            {
                case StudioPreset preset:
                    ApplyPersonalPreset(preset, time, target);
                    break;
                case EffectKind effect:
                    ApplyPersonalPreset(new StudioPreset(Guid.NewGuid(), EffectLabel(effect), PresetKind.VideoEffect, DateTimeOffset.Now, [],
                        AppearanceRules.Default with { Effect = DefaultEffect(effect) }), time, target);
                    break;
                case AnimationAsset animation:
                    ApplyPersonalPreset(new StudioPreset(Guid.NewGuid(), animation.Motion.Name, PresetKind.Animation, DateTimeOffset.Now, [], Motion: animation.Motion), time, target);
                    break;
                case GraphicAsset graphic:
                    ApplyPersonalPreset(new StudioPreset(Guid.NewGuid(), GraphicLabel(graphic.Kind), PresetKind.Graphic, DateTimeOffset.Now, [],
                        AppearanceRules.Default with { Graphic = new GraphicSettings(graphic.Kind, Animation: graphic.Animation) }), time, target);
                    break;
                case GraphicKind kind:
                    ApplyPersonalPreset(new StudioPreset(Guid.NewGuid(), GraphicLabel(kind), PresetKind.Graphic, DateTimeOffset.Now, [],
                        AppearanceRules.Default with { Graphic = new GraphicSettings(kind) }), time, target);
                    break;
                case MediaAsset source:
                    // The media and its linked sound move together to the drop time.
                    var clip = timeline.AddOnOwnTrack(source);
                    timeline.MoveGroup(timeline.MediaCompanions(clip), time - clip.Start, 0);
                    Timeline.SelectClips([clip]);
                    break;
                case string path when File.Exists(path):
                    // A downloaded library file is imported like any other file.
                    await ImportFilesAsync([path]);
                    break;
            }
        }
        catch (Exception error) when (error is InvalidOperationException or InvalidDataException or MediaImportException)
        {
            Status = UiStrings.Error(error.Message);
        }
    }

    /// <summary>A library template becomes the content of a new untitled project; other library content is imported like files.</summary>
    private async Task ImportCatalogContentAsync(InstalledAsset installed, CatalogKind kind)
    {
        if (kind == CatalogKind.Templates) await LoadProjectPathAsync(installed.Paths[0], template: true);
        else await ImportFilesAsync(installed.Paths);
    }

    /// <summary>
    /// Replacing the clips on the timeline needs the user's consent, and unsaved changes are
    /// settled before the template takes the project's place.
    /// </summary>
    private async Task ImportTemplateAndReplaceTimelineAsync(InstalledAsset installed, CatalogKind kind)
    {
        if (StudioDialog.Confirm(this, UiStrings.T("Vorlage verwenden", "Use template"),
                UiStrings.T("Die Vorlage ersetzt die Cues der Zeitleiste.", "The template replaces the cues on the timeline."),
                UiStrings.T("Abbrechen", "Cancel"), UiStrings.T("Ersetzen", "Replace")) != 1) return;
        if (!await ConfirmUnsavedAsync()) return;
        await ImportCatalogContentAsync(installed, kind);
    }
}
