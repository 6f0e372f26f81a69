/*
 * Lets a user pick a photo from the gallery, or a PDF or image from the file system, and stores it
 * as a document on a checksheet. Both entry points filter by extension and then hand off. Images
 * go through ResizeImage into a temporary cache file, and PDFs are size-checked and copied. Either
 * way the content type is then verified by the file validation service before SaveAttachmentAsync
 * runs. SaveAttachmentAsync copies the file into the workpack's documents folder under a name that
 * doesn't clash, adds a Document row through the tracked checksheet, saves, and broadcasts
 * DocumentAttachedMessage. Cancellation and rejections come back as AttachmentResult values rather
 * than exceptions, and temporary files are removed in finally blocks.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Messages;
using LorraTix.Services.IO;
using LorraTix.Utilities.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace LorraTix.Services.Workpack;


public class ChecksheetAttachmentService
{
    /// <summary>
    /// SaveAttachmentAsync calls SaveChangesAsync on this context, so any other pending changes
    /// tracked by the same context are saved along with the new document.
    /// </summary>
    private readonly InspectionContext _db;
    private readonly IFileValidationService _fileValidationService;

    public ChecksheetAttachmentService(InspectionContext db, IFileValidationService fileValidationService)
    {
        _db = db;
        _fileValidationService = fileValidationService;
    }

    /// <summary>
    /// Accepts JPEG, PNG, GIF and HEIC/HEIF by extension. HEIC/HEIF is re-encoded to JPEG, and the
    /// picked file name is replaced by a numbered "External Photo" name.
    /// </summary>
    public async Task<AttachmentResult> AttachPhotoFromGalleryAsync(Checksheet checksheet)
    {
        var photo = await MediaPicker.Default.PickPhotoAsync(new MediaPickerOptions
        {
            Title = "Select a photo to attach"
        });

        if (photo is null)
        {
            return AttachmentResult.Cancelled();
        }

        var ext = Path.GetExtension(photo.FileName).ToLowerInvariant();

        var isJpegOrPngOrGif = ext == ".jpg" || ext == ".jpeg" || ext == ".png" || ext == ".gif";
        var isHeicOrHeif = ext == ".heic" || ext == ".heif";

        if (!isJpegOrPngOrGif && !isHeicOrHeif)
        {
            return AttachmentResult.Error("Only JPEG, PNG, and GIF images are supported.", "Unsupported format");
        }

        var srcPath = photo.FullPath;
        // A HEIC source keeps its own extension in srcPath while the temp file gets .jpg, so
        // ResizeImage sees isHeic and always re-encodes.
        var outputExtension = isHeicOrHeif ? ".jpg" : ext;

        // Counts this checksheet's existing photo attachments to number the new one. Images
        // attached through the file picker share the same description, so they are counted too.
        // With 2 existing, the name becomes "External Photo 3.jpg".
        var existingDocCount = await _db.Checksheets
            .Where(c => c.Id == checksheet.Id)
            .SelectMany(c => c.Documents)
            .Where(d => d.Type == "external_doc" && d.Description == "User attached photo")
            .CountAsync();

        var newFileName = $"External Photo {existingDocCount + 1}{outputExtension}";

        return await ProcessAndAttachImageAsync(checksheet, srcPath, newFileName, outputExtension);
    }

    /// <summary>
    /// Keeps the picked file's own name. PDFs are only size-checked and copied, and images go
    /// through the same resize path as gallery photos.
    /// </summary>
    public async Task<AttachmentResult> AttachDocumentFromFilesAsync(Checksheet checksheet)
    {
        var result = await FilePicker.Default.PickAsync(new PickOptions
        {
            PickerTitle = "Select a PDF or Image to attach"
        });

        if (result is null)
        {
            return AttachmentResult.Cancelled();
        }

        var extension = Path.GetExtension(result.FileName).ToLowerInvariant();
        var isPdf = extension == ".pdf";
        var isImage = extension == ".jpg" || extension == ".jpeg" || extension == ".png" || extension == ".gif";

        if (!isPdf && !isImage)
        {
            return AttachmentResult.Error("Only PDF or image files are supported.", "Unsupported file type");
        }

        // The path passed on is the one this helper returns, not the picker's FullPath.
        var srcPath = await Paths.CopyFileToAppSandboxIfNeededAsync(result);

        if (isPdf)
        {
            return await ProcessAndAttachPdfAsync(checksheet, srcPath, result.FileName, extension);
        }

        return await ProcessAndAttachImageAsync(checksheet, srcPath, result.FileName, extension);
    }

    private async Task<AttachmentResult> ProcessAndAttachImageAsync(Checksheet checksheet, string srcPath, string originalFileName, string extension)
    {
        // A GUID in the cache file name keeps concurrent attachments from sharing a temp file.
        var tempPath = Path.Combine(FileSystem.CacheDirectory, $"temp_attach_{Guid.NewGuid()}{extension}");

        try
        {
            // Decoding and encoding run on a thread-pool thread instead of the caller's.
            await Task.Run(() => ResizeImage(srcPath, tempPath));

            // Checks the bytes ResizeImage produced, not the source. Where ResizeImage fell back
            // to a raw copy, that means the original content.
            var fileType = await _fileValidationService.GetFileTypeAsync(tempPath);
            if (fileType is not ("JPEG" or "PNG" or "GIF"))
            {
                return AttachmentResult.Error($"The file appears to be a '{fileType}' file, which is not supported. Only image files (JPEG, PNG, GIF) are allowed.", "Invalid file type");
            }

            await SaveAttachmentAsync(checksheet, tempPath, originalFileName, extension, "User attached photo");
            return AttachmentResult.Success();
        }
        finally
        {
            // Runs on success, on a rejected type and on exceptions. The permanent copy, if any,
            // was already made by SaveAttachmentAsync.
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private async Task<AttachmentResult> ProcessAndAttachPdfAsync(Checksheet checksheet, string srcPath, string originalFileName, string extension)
    {
        var tempPath = Path.Combine(FileSystem.CacheDirectory, $"temp_attach_{Guid.NewGuid()}{extension}");

        try
        {
            // 20 × 1024 × 1024 = 20,971,520 bytes. The check uses a strict greater-than, so a file
            // of exactly that size is accepted.
            const long MaxPdfSizeBytes = 20 * 1024 * 1024; // 20 MB limit for PDFs

            var fileInfo = new FileInfo(srcPath);
            if (fileInfo.Length > MaxPdfSizeBytes)
            {
                return AttachmentResult.Error("The selected PDF is too large. Maximum file size for PDFs is 20MB.", "File too large");
            }

            // Copy to a temporary local file first to check its actual content header
            File.Copy(srcPath, tempPath, overwrite: true);

            // The validator also accepts images, but this path is only reached for a .pdf
            // extension.
            if (!await _fileValidationService.IsValidPdfOrImageAsync(tempPath))
            {
                var fileType = await _fileValidationService.GetFileTypeAsync(tempPath);
                return AttachmentResult.Error($"The file appears to be a '{fileType}' file, which is not supported. Only PDF and image files (JPEG, PNG, GIF) are allowed.", "Invalid file type");
            }

            await SaveAttachmentAsync(checksheet, tempPath, originalFileName, extension, "User attached document");
            return AttachmentResult.Success();
        }
        finally
        {
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }
        }
    }

    private async Task SaveAttachmentAsync(Checksheet checksheet, string tempPath, string originalFileName, string extension, string description)
    {
        // Attachments are stored per workpack, not per checksheet. CreateDirectory does nothing if
        // the folder already exists.
        var destDir = Paths.Documents(checksheet.WorkpackId);
        Directory.CreateDirectory(destDir);

        var cleanName = Path.GetFileNameWithoutExtension(originalFileName);
        // Each run of characters that are invalid on the running platform becomes one underscore,
        // and leading or trailing underscores are trimmed, so "a?b" gives "a_b" where '?' is
        // invalid. A name left empty or whitespace-only falls back to "attachment".
        var safeName = string.Join("_", cleanName.Split(Path.GetInvalidFileNameChars(), StringSplitOptions.RemoveEmptyEntries)).Trim('_');
        if (string.IsNullOrWhiteSpace(safeName))
        {
            safeName = "attachment";
        }

        var newFileName = safeName + extension;

        var destPath = Path.Combine(destDir, newFileName);
        // If "Photo.jpg" exists, the loop tries "Photo_1.jpg", then "Photo_2.jpg", and so on until
        // a free name is found.
        int counter = 1;
        while (File.Exists(destPath))
        {
            newFileName = $"{safeName}_{counter}{extension}";
            destPath = Path.Combine(destDir, newFileName);
            counter++;
        }

        // overwrite is false, so a file created at destPath after the loop's check makes this
        // throw rather than replace it.
        File.Copy(tempPath, destPath, overwrite: false);

        // The Id is "att_" plus 32 hex digits (GUID format N). NoIssued takes the final,
        // de-duplicated name without its extension.
        var attachment = new Document
        {
            WorkpackId = checksheet.WorkpackId,
            Id = $"att_{Guid.NewGuid():N}",
            Filename = newFileName,
            Type = "external_doc",
            DispLink = string.Empty,
            NoIssued = Path.GetFileNameWithoutExtension(newFileName),
            Description = description
        };

        // Reloads the checksheet with its Documents through this context so that Add is tracked.
        // FirstAsync throws if no row matches the Id, and by then the file copy above has already
        // been made.
        var trackedChecksheet = await _db.Checksheets
            .Include(c => c.Documents)
            .FirstAsync(c => c.Id == checksheet.Id);

        trackedChecksheet.Documents.Add(attachment);
        await _db.SaveChangesAsync();

        // Sent only after SaveChangesAsync completes without throwing.
        WeakReferenceMessenger.Default.Send(new DocumentAttachedMessage
        {
            ChecksheetId = checksheet.Id,
            DocumentId = attachment.Id
        });
    }

    /// <summary>
    /// Writes an upright image to destPath, shrunk to fit within 1920×1920 and encoded at quality
    /// 80, as PNG when destPath ends in .png and as JPEG otherwise. The source bytes are copied
    /// unchanged when decoding fails, when resizing returns null, or when nothing needs changing.
    /// </summary>
    internal static void ResizeImage(string sourcePath, string destPath)
    {
        try
        {
            using var inputStream = File.OpenRead(sourcePath);
            using var codec = SkiaSharp.SKCodec.Create(inputStream);
            if (codec is null)
            {
                File.Copy(sourcePath, destPath, overwrite: true);
                return;
            }

            using var originalBitmap = SkiaSharp.SKBitmap.Decode(codec);
            if (originalBitmap is null)
            {
                File.Copy(sourcePath, destPath, overwrite: true);
                return;
            }

            var origin = codec.EncodedOrigin;
            var rotatedBitmap = ApplyExifOrientation(originalBitmap, origin);
            
            var ext = Path.GetExtension(sourcePath).ToLowerInvariant();
            var outputExt = Path.GetExtension(destPath).ToLowerInvariant();
            var isHeic = ext == ".heic" || ext == ".heif";

            bool needsResize = rotatedBitmap.Width > 1920 || rotatedBitmap.Height > 1920;
            // An already-upright, non-HEIC image within bounds is copied byte for byte, which
            // avoids recompressing it.
            if (!needsResize && !isHeic && origin == SkiaSharp.SKEncodedOrigin.TopLeft)
            {
                if (rotatedBitmap != originalBitmap)
                    rotatedBitmap.Dispose();
                originalBitmap.Dispose();

                File.Copy(sourcePath, destPath, overwrite: true);
                return;
            }

            SkiaSharp.SKBitmap resizedBitmap;
            if (needsResize)
            {
                // Fits the larger dimension to 1920 and keeps the aspect ratio. For 4032×3024,
                // scale = min(0.4762, 0.6349) = 0.4762, giving 1920×1440 after truncation to int.
                float scale = Math.Min(1920f / rotatedBitmap.Width, 1920f / rotatedBitmap.Height);
                int newWidth = (int)(rotatedBitmap.Width * scale);
                int newHeight = (int)(rotatedBitmap.Height * scale);

                var imageInfo = new SkiaSharp.SKImageInfo(newWidth, newHeight);
                resizedBitmap = rotatedBitmap.Resize(imageInfo, SkiaSharp.SKFilterQuality.High);

                if (resizedBitmap is null)
                {
                    if (rotatedBitmap != originalBitmap)
                        rotatedBitmap.Dispose();
                    originalBitmap.Dispose();

                    File.Copy(sourcePath, destPath, overwrite: true);
                    return;
                }
            }
            else
            {
                resizedBitmap = rotatedBitmap;
            }

            try
            {
                using var outputStream = File.Open(destPath, FileMode.Create);
                var format = outputExt == ".png" ? SkiaSharp.SKEncodedImageFormat.Png : SkiaSharp.SKEncodedImageFormat.Jpeg;
                resizedBitmap.Encode(outputStream, format, 80);
            }
            finally
            {
                // The three variables can refer to the same bitmap, so each distinct instance is
                // disposed exactly once.
                if (resizedBitmap != rotatedBitmap)
                    resizedBitmap.Dispose();
                if (rotatedBitmap != originalBitmap)
                    rotatedBitmap.Dispose();
                originalBitmap.Dispose();
            }
        }
        catch
        {
            // Any failure, including a missing file, falls back to a raw copy only if destPath was
            // never created. If the failure came after destPath was opened for encoding, that file
            // is left as it is. An exception from this copy propagates to the caller.
            if (!File.Exists(destPath))
            {
                File.Copy(sourcePath, destPath, overwrite: true);
            }
        }
    }

    /// <summary>
    /// Draws the bitmap onto a new canvas with the transform that undoes the EXIF orientation,
    /// swapping width and height for the four 90° cases. For TopLeft it returns the same instance,
    /// which is why callers compare references before disposing. An origin not listed in the switch
    /// is drawn untransformed.
    /// </summary>
    private static SkiaSharp.SKBitmap ApplyExifOrientation(SkiaSharp.SKBitmap bitmap, SkiaSharp.SKEncodedOrigin origin)
    {
        if (origin == SkiaSharp.SKEncodedOrigin.TopLeft)
            return bitmap;

        bool swap = origin is SkiaSharp.SKEncodedOrigin.LeftTop or SkiaSharp.SKEncodedOrigin.RightTop or SkiaSharp.SKEncodedOrigin.RightBottom or SkiaSharp.SKEncodedOrigin.LeftBottom;

        int w = bitmap.Width;
        int h = bitmap.Height;

        int newW = swap ? h : w;
        int newH = swap ? w : h;

        var rotated = new SkiaSharp.SKBitmap(newW, newH, false); // false means not opaque
        using var canvas = new SkiaSharp.SKCanvas(rotated);

        switch (origin)
        {
            case SkiaSharp.SKEncodedOrigin.TopRight: // Flip horizontal
                // Mirrors around x = w/2, so source (x, y) lands at (w − x, y).
                canvas.Scale(-1, 1, w / 2f, 0);
                break;
            case SkiaSharp.SKEncodedOrigin.BottomRight: // Rotate 180
                // Source (x, y) lands at (w − x, h − y).
                canvas.RotateDegrees(180, w / 2f, h / 2f);
                break;
            case SkiaSharp.SKEncodedOrigin.BottomLeft: // Flip vertical
                // Source (x, y) lands at (x, h − y).
                canvas.Scale(1, -1, 0, h / 2f);
                break;
            case SkiaSharp.SKEncodedOrigin.LeftTop: // Transpose
                // The scale is applied to points first, then the −90° rotation, so source (x, y)
                // lands at (y, x).
                canvas.RotateDegrees(-90);
                canvas.Scale(-1, 1);
                break;
            case SkiaSharp.SKEncodedOrigin.RightTop: // Rotate 90 CW
                // Source (x, y) lands at (newW − y, x), with newW equal to the source height.
                canvas.Translate(newW, 0);
                canvas.RotateDegrees(90);
                break;
            case SkiaSharp.SKEncodedOrigin.RightBottom: // Transverse
                // Source (x, y) lands at (newW - y, newH - x).
                canvas.Translate(newW, newH);
                canvas.RotateDegrees(90);
                canvas.Scale(-1, 1);
                break;
            case SkiaSharp.SKEncodedOrigin.LeftBottom: // Rotate 90 CCW
                // Source (x, y) lands at (y, newH − x), with newH equal to the source width.
                canvas.Translate(0, newH);
                canvas.RotateDegrees(-90);
                break;
        }

        canvas.DrawBitmap(bitmap, 0, 0);
        return rotated;
    }
}

/// <summary>
/// An Error result leaves both IsSuccess and IsCancelled false, so callers recognise it by neither
/// flag being set while ErrorMessage and ErrorTitle are filled.
/// </summary>
public record AttachmentResult
{
    public bool IsSuccess { get; init; }
    public bool IsCancelled { get; init; }
    public string? ErrorMessage { get; init; }
    public string? ErrorTitle { get; init; }

    public static AttachmentResult Success() => new() { IsSuccess = true };

    public static AttachmentResult Cancelled() => new() { IsCancelled = true };

    public static AttachmentResult Error(string message, string title) => new()
    {
        ErrorMessage = message,
        ErrorTitle = title
    };
}
