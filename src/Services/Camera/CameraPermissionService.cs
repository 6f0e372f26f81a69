namespace LorraTix.Services.Camera;

/// <summary>
/// Asks for the camera permission only when it is not granted yet.
/// </summary>
public class CameraPermissionService
{
    public async Task<PermissionStatus> CheckAndRequestAsync()
    {
        var status = await Permissions.CheckStatusAsync<Permissions.Camera>();
        if (status != PermissionStatus.Granted)
        {
            status = await Permissions.RequestAsync<Permissions.Camera>();
        }
        return status;
    }
}
