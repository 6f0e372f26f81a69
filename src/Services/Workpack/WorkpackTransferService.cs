/*
 * Builds a zip archive of a catalog and its selected checksheets, and uploads a stream to an HTTP
 * endpoint with a PUT request. TransferAsync rebuilds Paths.TransferFolder from scratch in a fixed
 * order: it loads the checksheets, clears external document ids, writes the catalog JSON, copies
 * the side files, copies photos and documents, writes one JSON file per checksheet, and finally
 * zips the folder. Every stage writes beneath that one folder, so the initial delete must run
 * first. The photo, document and checksheet stages each create their own semaphore, and each
 * semaphore allows MaxConcurrentFileCopies operations at a time. Both public methods hold a
 * keep-awake request until they return.
 */
using System.Buffers;
using System.Net.Http.Headers;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Inspection.Manager.Serialization;
using LorraTix.Models.Web;
using LorraTix.Services.Device;
using LorraTix.Services.IO;
using LorraTix.Utilities.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace LorraTix.Services.Workpack;

public class WorkpackTransferService
{
    /// <summary>
    /// One context, created in the constructor and kept for the life of the service, serves both
    /// GetChecksheets and CreateCatalog.
    /// </summary>
    private readonly InspectionContext _db;
    private readonly ILogger<WorkpackTransferService> _logger;

    private readonly IKeepAwakeService _keepAwake;

    // Bounded file-copy concurrency so a field device's I/O queue isn't overwhelmed.
    private const int MaxConcurrentFileCopies = 4;

    public WorkpackTransferService(IDbContextFactory<InspectionContext> factory,
        ILogger<WorkpackTransferService> logger, IKeepAwakeService keepAwake)
    {
        // Short-lived context used for bulk loading; lazy loading is disabled.
        var ctx = factory.CreateDbContext();
        ctx.ChangeTracker.LazyLoadingEnabled = false;
        // Because lazy loading is off, the serialized objects contain only the navigations that
        // GetChecksheets and CreateCatalog explicitly Include.
        _db = ctx;
        _logger = logger;
        _keepAwake = keepAwake;
    }

    public async Task<FileStream> TransferAsync(Guid catalogId, IEnumerable<Checksheet> selectedChecksheets)
    {
        // Keep the device awake during the transfer.
        using var awake = _keepAwake.RequestActive();

        // Delete old transfer folders
        if (Directory.Exists(Paths.TransferFolder))
        {
            // The folder is deleted recursively so that no files from an earlier transfer end up
            // in the zip. The later File.Copy calls also depend on this, because File.Copy without
            // overwrite throws if the destination file already exists.
            Directory.Delete(Paths.TransferFolder, true);
        }

        // Get checksheets
        var checksheets = GetChecksheets(selectedChecksheets.Select(ics => ics.Id), catalogId);

        // Reset external document identifiers for transfer.
        NormalizeDocumentIdsForTransfer(checksheets);

        // Create catalog
        await CreateCatalog(catalogId, checksheets);

        // Copy IQs
        CopyIqs(catalogId);

        // Copy ADHD
        CopyAdhd(catalogId);

        // Copy BU Map EQ.
        CopyBuMapEq(catalogId);

        // Copy photos
        await CopyPhotosAsync(checksheets);

        // Copy docs
        await CopyDocumentsAsync(checksheets);

        // Create ics files
        await CreateChecksheets(checksheets);

        // Zip folder and return
        return await DirectoryService.CreateZipAsync(Paths.TransferFolder);
    }

    /// <summary>
    /// The method never throws. Any failure, including an exception, comes back as (false,
    /// message), and on success the message is null.
    /// </summary>
    public async Task<(bool Success, string ErrorMessage)> UploadToEndpointAsync(string endpoint, Stream stream, IProgress<double> progress)
    {
        using var awake = _keepAwake.RequestActive();
        try
        {
            using var httpClient = new HttpClient();
            // The stream is sent in 81920-byte chunks, and progress is reported through the given
            // IProgress as the upload proceeds.
            var content = new ProgressableStreamContent(stream, 81920, progress);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            // Cap the archive at 2 GiB.
            content.Headers.Add("x-goog-content-length-range", "0,2147483648");

            using var request = new HttpRequestMessage(HttpMethod.Put, endpoint) { Content = content };

            // ResponseHeadersRead returns as soon as the headers arrive, so an error body is read
            // only through the capped ReadSmallBodyAsync.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

            if (response.IsSuccessStatusCode)
                return (true, null);

            var raw = await ReadSmallBodyAsync(response);
            // The endpoint is logged without its query string, and the raw response body is logged
            // as well.
            _logger.LogWarning("Upload to endpoint {Endpoint} failed with response: {Response}", RedactEndpoint(endpoint), raw);
            return (false, MapUploadError(raw));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Upload to endpoint {Endpoint} threw an exception.", RedactEndpoint(endpoint));
            return (false, MapUploadError(ex.Message));
        }
    }

    private static string RedactEndpoint(string endpoint)
    {
        var queryStart = endpoint?.IndexOf('?') ?? -1;
        return queryStart >= 0 ? endpoint![..queryStart] : endpoint;
    }

    // Reads at most 64 KiB of the response body; falls back to the status line on failure.
    private static async Task<string> ReadSmallBodyAsync(HttpResponseMessage response)
    {
        try
        {
            const int maxBytes = 64 * 1024;
            await using var stream = await response.Content.ReadAsStreamAsync();
            // The pool may hand back an array longer than 4096 bytes, which is why each read is
            // sized from buffer.Length.
            var buffer = ArrayPool<byte>.Shared.Rent(4096);
            try
            {
                var total = 0;
                using var ms = new MemoryStream(maxBytes);
                while (total < maxBytes)
                {
                    // The last read is clipped so the total never exceeds 64 KiB. For example,
                    // after 63488 bytes, toRead becomes at most 2048.
                    var toRead = Math.Min(buffer.Length, maxBytes - total);
                    var read = await stream.ReadAsync(buffer.AsMemory(0, toRead));
                    if (read <= 0)
                        break;
                    await ms.WriteAsync(buffer.AsMemory(0, read));
                    total += read;
                }
                // The bytes are decoded as UTF-8. A multi-byte character cut off at the 64 KiB
                // limit decodes to a replacement character.
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }
        catch
        {
            // If reading the body fails, this returns a status line such as "502 Bad Gateway"
            // instead.
            return $"{(int)response.StatusCode} {response.ReasonPhrase}";
        }
    }

    private Checksheet[] GetChecksheets(IEnumerable<Guid> ids, Guid catalogId)
    {
        // Sections are included twice so that two levels load: top-level sections with their
        // fields, and subsections with their fields. Only subsection fields are filtered, dropping
        // fields whose inspection question has InspGrade "S".
        var selected = _db.Checksheets
            .Include(ics => ics.AssociatedDevices)
            .Include(ics => ics.Sections.OrderBy(section => section.ItemNo))
            .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo))
            .Include(ics => ics.Sections.OrderBy(section => section.ItemNo))
            .ThenInclude(section => section.Sections.OrderBy(subSection => subSection.ItemNo))
            .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo)
                .Where(field => field.InspectionQuestion == null || field.InspectionQuestion.InspGrade != "S"))
            .Include(ics => ics.Photos)
            .Include(ics => ics.Documents)
            // Only the selected checksheets of this catalog, read without tracking.
            .Where(ics => ids.Contains(ics.Id) && ics.WorkpackId == catalogId)
            .Distinct()
            .AsNoTracking()
            .ToArray();

        foreach (var ics in selected)
        {
            // The checksheets are untracked, so these assignments change only the objects that get
            // serialized, never the database. The file name matches the one
            // SaveAsJsonThrottledAsync writes.
            ics.Filename = ics.Id + ".json";

            // A checksheet with DossierId 0 gets its own id as BlankCsId.
            if (ics.DossierId == 0)
            {
                ics.BlankCsId = ics.Id.ToString();
            }
        }

        return selected;
    }

    private static void NormalizeDocumentIdsForTransfer(IEnumerable<Checksheet> checksheets)
    {
        foreach (var ics in checksheets)
        {
            // A checksheet with null Documents, or with no "external_doc" entries, is left
            // untouched.
            if (ics.Documents?.Any(d => d.Type == "external_doc") != true)
            {
                continue;
            }

            foreach (var document in ics.Documents.Where(d => d.Type == "external_doc"))
            {
                // Setting the id to "0" affects only the serialized copies, because these entities
                // are untracked.
                document.Id = "0";
            }
        }
    }

    private static async Task CopyPhotosAsync(IEnumerable<Checksheet> checksheets)
    {
        // Ensure directory exists
        Directory.CreateDirectory(Path.Combine(Paths.TransferFolder, "photos"));

        var photos = checksheets.SelectMany(ics => ics.Photos).ToList();

        using var semaphore = new SemaphoreSlim(MaxConcurrentFileCopies);
        // All copy tasks are started at once, and the semaphore lets only four of them run at a
        // time. Photos are not deduplicated, so two photos with the same Filename target the same
        // destination path.
        await Task.WhenAll(photos.Select(photo => CopyPhotoThrottledAsync(photo, semaphore)));
    }

    private static async Task CopyPhotoThrottledAsync(ChecksheetPhoto photo, SemaphoreSlim semaphore)
    {
        await semaphore.WaitAsync();
        try
        {
            // Select source file
            var sourcePath = Path.Combine(Paths.Photos(photo.WorkpackId), photo.Filename);

            // Select destination file
            var destinationPath = Path.Combine(Paths.TransferFolder, "photos", photo.Filename);

            // Copy photo
            await CopyFileAsync(sourcePath, destinationPath);
        }
        finally
        {
            semaphore.Release();
        }
    }

    private static async Task CopyFileAsync(string sourcePath, string destinationPath)
    {
        // Asynchronous, sequential-scan streams with an 81920-byte buffer.
        await using var sourceStream = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        // FileMode.Create truncates any existing destination file. FileShare.None stops other
        // handles from opening that file while the copy runs.
        await using var destStream = new FileStream(
            destinationPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 81920,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        await sourceStream.CopyToAsync(destStream);
    }

    private static async Task CopyDocumentsAsync(IEnumerable<Checksheet> checksheets)
    {
        // Ensure directory exists
        var destFolder = Path.Combine(Paths.TransferFolder, "other_doc");
        Directory.CreateDirectory(destFolder);

        // Documents are deduplicated by Filename, and the first one wins. For example, if two
        // checksheets both reference "spec.pdf", that file is copied once.
        var documents = checksheets
            .SelectMany(ics => ics.Documents ?? [])
            .Where(doc => !string.IsNullOrWhiteSpace(doc.Filename))
            .Where(doc => doc.Type == "external_doc")
            .GroupBy(d => d.Filename)
            .Select(g => g.First())
            .ToList();

        using var semaphore = new SemaphoreSlim(MaxConcurrentFileCopies);
        await Task.WhenAll(documents.Select(doc => CopyDocumentThrottledAsync(doc, destFolder, semaphore)));
    }

    private static async Task CopyDocumentThrottledAsync(
        Document doc,
        string destFolder,
        SemaphoreSlim semaphore)
    {
        await semaphore.WaitAsync();
        try
        {
            var sourcePath = Path.Combine(Paths.Documents(doc.WorkpackId), doc.Filename);
            var destinationPath = Path.Combine(destFolder, doc.Filename);

            // This check also skips a file that is already in the folder before the copy begins.
            if (!File.Exists(destinationPath))
            {
                await CopyFileAsync(sourcePath, destinationPath);
            }
        }
        catch (FileNotFoundException)
        {
            // Missing source documents are skipped.
            return;
        }
        finally
        {
            semaphore.Release();
        }
    }

    private static async Task CreateChecksheets(IEnumerable<Checksheet> checksheets)
    {
        // Ensure directory exists
        Directory.CreateDirectory(Path.Combine(Paths.TransferFolder, "ics"));

        using var semaphore = new SemaphoreSlim(MaxConcurrentFileCopies);
        // Each checksheet becomes its own file under "ics", named after its id.
        await Task.WhenAll(checksheets.Select(cs => SaveAsJsonThrottledAsync(cs, semaphore)));
    }

    private static async Task SaveAsJsonThrottledAsync(Checksheet checksheet, SemaphoreSlim semaphore)
    {
        await semaphore.WaitAsync();
        try
        {
            // The serializer comes from the project's Serialization namespace. Its output
            // therefore reflects the filtered includes and the id changes made earlier in the
            // transfer.
            var json = JsonSerializer.Serialize(checksheet);
            await File.WriteAllTextAsync(
                Path.Combine(Paths.TransferFolder, "ics", checksheet.Id + ".json"),
                json);
        }
        finally
        {
            semaphore.Release();
        }
    }

    private async Task CreateCatalog(Guid catalogId, Checksheet[] checksheets)
    {
        // First throws if the catalog id does not exist, and that exception aborts the whole
        // transfer.
        var catalog = _db.Catalogs
            .Include(cat => cat.Adhd)
            // Read-only path, no tracking needed.
            .AsNoTracking()
            .First(cat => cat.Id == catalogId);

        // The collection is replaced so that the catalog JSON embeds exactly the selected
        // checksheets and nothing else.
        catalog.Checksheets = [ ];
        catalog.Checksheets.AddRange(checksheets);
        var json = JsonSerializer.Serialize(catalog);

        var filePath = Path.Combine(Paths.TransferFolder, Catalog.Filename);
        // The directory is created first because Catalog.Filename may contain a subfolder.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        await File.WriteAllTextAsync(filePath, json, CancellationToken.None);
    }

    private static void CopyIqs(Guid catalogId)
    {
        var destinationPath = Path.Combine(Paths.TransferFolder, "iqs.json");
        // Unlike the ADHD and BU map files, a missing IQs file is not caught, so it fails the
        // transfer.
        File.Copy(Paths.Iqs(catalogId), destinationPath);
    }

    private static void CopyAdhd(Guid catalogId)
    {
        var destinationPath = Path.Combine(Paths.TransferFolder, "adhd.json");
        try
        {
            // A missing source file leaves adhd.json out of the archive. Other IO errors still
            // propagate to the caller.
            File.Copy(Paths.Adhd(catalogId), destinationPath);
        }
        catch (FileNotFoundException)
        {
            // Ignore
        }
    }

    private static void CopyBuMapEq(Guid catalogId)
    {
        var destinationPath = Path.Combine(Paths.TransferFolder, "bu-map-eq.json");
        try
        {
            // This behaves like CopyAdhd: if the source file is missing, bu-map-eq.json is simply
            // omitted from the archive.
            File.Copy(Paths.BuMapEq(catalogId), destinationPath);
        }
        catch (FileNotFoundException)
        {
            // Ignore
        }
    }

    private static string MapUploadError(string rawErrorMessage)
    {
        if (string.IsNullOrWhiteSpace(rawErrorMessage))
        {
            return "Upload failed due to an unexpected error. Please try again.";
        }

        // Only a response that contains both the AccessDenied code and the storage.objects.delete
        // permission maps to the "already used" message. Any other raw text, whether a response
        // body or an exception message, is returned to the caller as it is.
        if (rawErrorMessage.Contains("<Code>AccessDenied</Code>", StringComparison.OrdinalIgnoreCase)
            && rawErrorMessage.Contains("storage.objects.delete", StringComparison.OrdinalIgnoreCase))
        {
            return "This QR code has already been used. Please generate a new QR code and try again.";
        }

        return rawErrorMessage;
    }
}
