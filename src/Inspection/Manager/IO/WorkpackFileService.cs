/*
 * Unzips a workpack archive into a directory on a thread-pool thread, so callers can await it.
 */
using System.IO.Compression;

namespace LorraTix.Inspection.Manager.IO;

public class WorkpackFileService
{
    public static Task ExtractAsync(string srcPath, string destPath)
    {
        return Task.Run(() => ZipFile.ExtractToDirectory(srcPath, destPath));
    }
}
