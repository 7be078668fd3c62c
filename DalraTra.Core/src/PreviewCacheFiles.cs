/*
 * Measures and deletes the cache files in one folder whose names match a fixed pattern. Files are
 * skipped if the folder or the file itself is a reparse point. ClearAsync repeats Clear so that
 * files that are briefly locked get more chances.
 */
using System.Text.RegularExpressions;
namespace DalraTra.Core;

public sealed class PreviewCacheFiles(string folder)
{
    /// <summary>
    /// The 64-digit hex parts must be uppercase and the 32-digit parts lowercase, and only the
    /// extensions mp4, mkv, m4a and wav count.
    /// </summary>
    static readonly Regex owned=new(@"^(?:[A-F0-9]{64}(?:-[A-F0-9]{64})?(?:-audio)?(?:-[a-f0-9]{32})?(?:-audio)?|capture-[a-f0-9]{32}(?:-screen|_(?:Camera|Screen)_[a-f0-9]{32})?)\.(mp4|mkv|m4a|wav)$",RegexOptions.CultureInvariant);
    readonly string directory=Path.GetFullPath(folder);
    FileInfo[] OwnedFiles()
    {
        var dir=new DirectoryInfo(directory);
        // A missing folder, or one that is a reparse point, yields no files, so Size returns 0 and
        // Clear deletes nothing.
        if(!dir.Exists||(dir.Attributes&FileAttributes.ReparsePoint)!=0)return Array.Empty<FileInfo>();
        return dir.GetFiles().Where(f=>owned.IsMatch(f.Name)&&(f.Attributes&FileAttributes.ReparsePoint)==0).ToArray();
    }
    public long Size()=>OwnedFiles().Sum(f=>f.Length);
    public async Task<(long Removed,int Remaining)> ClearAsync()
    {
        long removed=0;var remaining=0;
        // Up to eight passes run 150 ms apart, retrying files that failed with IO or access
        // errors; no wait follows the last pass.
        for(var attempt=0;attempt<8;attempt++)
        {
            // Removed bytes add up across passes, while remaining reflects only the latest pass.
            var result=Clear();removed+=result.Removed;remaining=result.Remaining;
            if(remaining==0)break;
            if(attempt<7)await Task.Delay(150);
        }
        return(removed,remaining);
    }
    public (long Removed,int Remaining)Clear()
    {
        long removed=0;var remaining=0;
        foreach(var file in OwnedFiles())
        {
            // Length is read before Delete, so bytes are added only after the delete succeeds.
            try{var size=file.Length;file.Delete();removed+=size;}
            catch(IOException){remaining++;}catch(UnauthorizedAccessException){remaining++;}
        }
        return(removed,remaining);
    }
}
