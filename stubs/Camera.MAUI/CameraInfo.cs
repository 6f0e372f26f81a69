// Stand-in for Camera.MAUI's camera and microphone descriptions and its small enums.
namespace Camera.MAUI;

public class CameraInfo(string name, CameraPosition position, bool hasFlashUnit, List<Size> availableResolutions)
{
    public string Name { get; } = name;
    public CameraPosition Position { get; } = position;
    public bool HasFlashUnit { get; } = hasFlashUnit;
    public List<Size> AvailableResolutions { get; } = availableResolutions;
}

public class MicrophoneInfo;

public enum CameraPosition { Back }

public enum CameraResult { Success, NoCameraSelected }

public enum ImageFormat { JPEG }
