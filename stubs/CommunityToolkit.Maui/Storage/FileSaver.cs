// Stand-in for CommunityToolkit.Maui.Storage.FileSaver: no save dialog here; the file goes into the
// folder named by LORRATIX_SAVE_DIR (default ~/LorraTix).
namespace CommunityToolkit.Maui.Storage;

public interface IFileSaver
{
    Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default);
}

public record FileSaverResult(string? FilePath, Exception? Exception)
{
    public bool IsSuccessful => Exception is null;
}

public sealed class FileSaver : IFileSaver
{
    public static IFileSaver Default { get; } = new FileSaver();

    private static string Folder => Environment.GetEnvironmentVariable("LORRATIX_SAVE_DIR") is { Length: > 0 } folder
        ? folder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "LorraTix");

    /// <summary>
    /// Writes the stream from its current position to its end. A failure keeps the path it was
    /// writing to, so the caller can tell it from a cancelled save (no path).
    /// </summary>
    public async Task<FileSaverResult> SaveAsync(string fileName, Stream stream, CancellationToken cancellationToken = default)
    {
        var path = Path.Combine(Folder, string.Join("_", fileName.Split(Path.GetInvalidFileNameChars())));
        try
        {
            Directory.CreateDirectory(Folder);
            await using var file = File.Create(path);
            await stream.CopyToAsync(file, cancellationToken);
            return new FileSaverResult(path, null);
        }
        catch (OperationCanceledException ex)
        {
            return new FileSaverResult(null, ex);
        }
        catch (Exception ex)
        {
            return new FileSaverResult(path, ex);
        }
    }
}
