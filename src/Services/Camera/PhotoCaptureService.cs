using CommunityToolkit.Maui.Views;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Services.IO;
using Microsoft.EntityFrameworkCore;
using SkiaSharp;

namespace LorraTix.Services.Camera;

/// <summary>
/// Takes a photo with a camera view and stores it for a checksheet as the legacy camera page does:
/// a JPEG turned by the display rotation at photos/&lt;DossierId&gt;_&lt;photoId&gt;.jpg, then its
/// ChecksheetPhoto row. The file is written before the row, so a failed save leaves no record.
/// </summary>
public class PhotoCaptureService(IPathService pathService, InspectionContext db)
{
    private static int RotationDegree =>
        DeviceDisplay.MainDisplayInfo.Rotation switch
        {
            DisplayRotation.Rotation90 => -90,
            DisplayRotation.Rotation180 => 180,
            DisplayRotation.Rotation270 => 90,
            _ => 0
        };

    /// <summary>
    /// Returns the saved file's path. The capture is given up after 3 seconds without an image.
    /// </summary>
    public async Task<string> CaptureAsync(CameraView cameraView, Checksheet checksheet)
    {
        var captured = new TaskCompletionSource<Stream>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnMediaCaptured(object? sender, MediaCapturedEventArgs e) => captured.TrySetResult(e.Media);

        cameraView.MediaCaptured += OnMediaCaptured;
        try
        {
            await cameraView.CaptureImage(CancellationToken.None);
            await using var media = await captured.Task.WaitAsync(TimeSpan.FromSeconds(3));
            return await SavePhotoAsync(checksheet, media);
        }
        finally
        {
            cameraView.MediaCaptured -= OnMediaCaptured;
        }
    }

    private async Task<string> SavePhotoAsync(Checksheet checksheet, Stream media)
    {
        var photoId = Guid.NewGuid();
        var photo = new ChecksheetPhoto
        {
            Id = photoId,
            ChecksheetId = checksheet.Id,
            WorkpackId = checksheet.WorkpackId,
            Filename = $"{checksheet.DossierId}_{photoId}.jpg",
            TakenDt = DateTime.Now
        };
        var path = pathService.GetPhotoPath(photo.WorkpackId, photo);

        using var memoryStream = new MemoryStream();
        await media.CopyToAsync(memoryStream);
        memoryStream.Position = 0;
        using var original = SKBitmap.Decode(memoryStream);
        using var rotated = Rotate(original, RotationDegree);
        await using (var file = File.Create(path))
        {
            rotated.Encode(SKEncodedImageFormat.Jpeg, 100).SaveTo(file);
        }

        db.Add(photo);
        await db.SaveChangesAsync();
        // Detached so the long-lived context does not keep tracking every photo taken.
        db.Entry(photo).State = EntityState.Detached;
        return path;
    }

    private static SKImage Rotate(SKBitmap image, int degrees)
    {
        var bounds = SKMatrix.CreateRotationDegrees(degrees).MapRect(SKRect.Create(image.Width, image.Height));
        using var surface = SKSurface.Create(new SKImageInfo((int)Math.Round(bounds.Width), (int)Math.Round(bounds.Height)));
        surface.Canvas.Translate(-bounds.Left, -bounds.Top);
        surface.Canvas.RotateDegrees(degrees);
        surface.Canvas.DrawBitmap(image, 0, 0);
        return surface.Snapshot();
    }
}
