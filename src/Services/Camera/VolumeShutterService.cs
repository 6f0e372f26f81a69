/*
 * Start and Stop do nothing, and ShutterPressed is never raised here.
 */
using System;

namespace LorraTix.Services.Camera;

public class VolumeShutterService : IVolumeShutterService
{
    public event Action ShutterPressed;

    public void Start()
    {
    }

    public void Stop()
    {
    }

    
}
