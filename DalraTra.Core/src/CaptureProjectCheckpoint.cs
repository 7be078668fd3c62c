/*
 * Writes a reference draft under a fixed file name in the capture folder on every call, then also
 * writes the project to the current path unless no path is given or the options ask for a package.
 * The result carries the chosen path, the options, a flag and the backup path. The flag is false
 * only in the package case, where nothing is written to the current path.
 */
using System.IO;
namespace DalraTra.Core;
/// <summary>Speichert einen regulären Referenz- und Autosave-Entwurf für eine laufende Aufnahme.</summary>
public static class CaptureProjectCheckpoint
{ public static async Task<CaptureProjectCheckpointResult> SaveAsync(StudioProject project,string folder,string? currentPath,ProjectSaveOptions? currentOptions,CancellationToken token=default)
  { string backup=Path.Combine(Path.GetFullPath(folder),"Aufnahme-Projekt.palkasvideo.json"); var reference=new ProjectSaveOptions(false,true,true,true,true,true);
    // Recovery is cleared in every written copy. Without a current path, the backup itself becomes
    // the result.
    await ProjectRecovery.SaveAsync(backup,project with{SaveOptions=reference,Recovery=null},token); if(currentPath is null)return new(backup,reference,true,backup);
    // Without given options, the first flag comes from the extension: "a.palkasvideo" gives true
    // and "a.json" gives false.
    var options=currentOptions??new ProjectSaveOptions(currentPath.EndsWith(".palkasvideo",StringComparison.OrdinalIgnoreCase),true,true,true,true,true);
    if(options.Package)return new(currentPath,options,false,backup);
    // Full paths are compared case-insensitively, so a current path equal to the backup is not
    // written twice.
    if(!string.Equals(Path.GetFullPath(currentPath),backup,StringComparison.OrdinalIgnoreCase))
    { if(project.Sources.Any(s=>string.Equals(Path.GetFullPath(s.FilePath),Path.GetFullPath(currentPath),StringComparison.OrdinalIgnoreCase)))throw new IOException("Eine Quelldatei darf nicht als Projekt überschrieben werden / A source file cannot be overwritten as a project.");
      await ProjectRecovery.SaveAsync(currentPath,project with{SaveOptions=options,Recovery=null},token);}
    return new(currentPath,options,true,backup);}
}
