namespace LorraTix.Services.Camera;

/// <summary>
/// Volume keys act as a camera shutter. ShutterPressed is raised only between Start and Stop.
/// </summary>
public interface IVolumeShutterService
{
    /// <summary>
    /// The shutter has been manually pressed
    /// </summary>
    event Action ShutterPressed;

    /// <summary>
    /// Start observing volume key presses.
    /// </summary>
    void Start();

    /// <summary>
    /// Stop observing volume key presses.
    /// </summary>
    void Stop();
}
