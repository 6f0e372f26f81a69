using System;
using System.Threading.Tasks;

namespace LorraTix.Services.IO;

public class DirectoryService
{
    /// <summary>
    /// Zips the folder into a uniquely named file in the cache directory and returns it open for
    /// reading. The caller disposes the stream; the zip file is not deleted here.
    /// </summary>
    public static async Task<FileStream> CreateZipAsync(string folderPath)
    {
        var filename = Path.Combine(FileSystem.CacheDirectory, Guid.NewGuid() + ".zip");

        if (File.Exists(filename))
            File.Delete(filename);

        // CreateFromDirectory is synchronous, so it runs on the thread pool.
        await Task.Run(() =>
        {
            System.IO.Compression.ZipFile.CreateFromDirectory(folderPath, filename);
        });

        return new FileStream(
            filename,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
    }

    /// <summary>
    /// Copies only top-level files. Names already present in the destination are kept, not
    /// overwritten.
    /// </summary>
    public static async Task CopyFilesFromFolderAsync(string fromFolderPath, string toFolderPath)
    {
        // If the source doesn't exist, just exit
        if (!Directory.Exists(fromFolderPath))
            return;

        // Create the destination folder if it doesn't exist
        if (!Directory.Exists(toFolderPath))
            Directory.CreateDirectory(toFolderPath);

        // Enumerate only the top-level files
        var files = Directory.EnumerateFiles(fromFolderPath);

        // Copy each file, preserving its name
        foreach (var file in files)
        {
            string fileName = Path.GetFileName(file);
            string destPath = Path.Combine(toFolderPath, fileName);

            // If a file with the same name already exists in the destination, skip it
            if (!File.Exists(destPath))
            {
                // Read asynchronously
                await using var sourceStream = new FileStream(file, FileMode.Open, FileAccess.Read);
                // CreateNew throws if the file appears between the Exists check and this line.
                await using var destinationStream = new FileStream(destPath, FileMode.CreateNew, FileAccess.Write);

                await sourceStream.CopyToAsync(destinationStream);
            }
        }
    }



}
