namespace LorraTix.Services.Camera;

public partial class TorchService : ITorchService
{

    public bool IsSupported =>
#if IOS || ANDROID
        _platform.IsSupported;
#else
        false;
#endif

    public void SetTorch(bool on)
    {
#if IOS || ANDROID
        _platform.SetTorch(on);
#endif
    }
}
