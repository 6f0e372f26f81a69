#if ANDROID
using LorraTix.Platforms.Android.ExposureServices;
#endif
namespace LorraTix.Services.Camera;

public partial class ExposureService : IExposureService
{

    public bool IsSupported =>
#if ANDROID
        _platform.IsSupported;
#else
        false;
#endif

    public float MinExposure =>
#if ANDROID
        _platform.MinExposure;
#else
        0;
#endif

    public float MaxExposure =>
#if ANDROID
        _platform.MaxExposure;
#else
        0;
#endif

    public float ExposureStep =>
#if ANDROID
        _platform.ExposureStep;
#else
        0;
#endif

    public void SetExposureCompensation(float value)
    {
#if ANDROID
        _platform.SetExposureCompensation(value);
#endif
    }
}
