// Stand-in for CommunityToolkit.Maui.Core.CameraInfo and the camera enums of .Core.Primitives.
namespace CommunityToolkit.Maui.Core
{
    using CommunityToolkit.Maui.Core.Primitives;

    /// <summary>
    /// This stub has no DeviceId, unlike the toolkit's CameraInfo, which carries one.
    /// </summary>
    public class CameraInfo(string name, CameraPosition position, float minimumZoomFactor, float maximumZoomFactor,
        bool isFlashSupported, IReadOnlyList<Size> supportedResolutions)
    {
        public string Name { get; } = name;
        public CameraPosition Position { get; } = position;
        public float MinimumZoomFactor { get; } = minimumZoomFactor;
        public float MaximumZoomFactor { get; } = maximumZoomFactor;
        public bool IsFlashSupported { get; } = isFlashSupported;
        public IReadOnlyList<Size> SupportedResolutions { get; } = supportedResolutions;
    }
}

namespace CommunityToolkit.Maui.Core.Primitives
{
    public enum CameraPosition { Unknown, Rear, Front }

    public enum CameraFlashMode { Off, On, Auto }
}
