namespace LorraTix.Services.Camera;

/// <summary>
/// The camera's torch (flash light), where the platform has one.
/// </summary>
public interface ITorchService
{
    bool IsSupported { get; }

    void SetTorch(bool on);
}
