namespace LorraTix.Services.Camera;

/// <summary>
/// Exposure compensation of the camera, where the platform offers it.
/// </summary>
public interface IExposureService
{
    bool IsSupported { get; }
    float MinExposure { get; }
    float MaxExposure { get; }
    float ExposureStep { get; }

    void SetExposureCompensation(float value);
}
