/*
 * Contract for keeping the device active: RequestActive returns an IDisposable handle and IsActive
 * reports the state.
 */
namespace LorraTix.Services.Device;

public interface IKeepAwakeService
{
    IDisposable RequestActive();
    bool IsActive { get; }
}
