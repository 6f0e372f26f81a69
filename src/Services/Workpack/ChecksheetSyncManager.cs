/*
 * Holds the one-slot semaphore that serializes ChecksheetStateManager's context and cache access.
 */
namespace LorraTix.Services.Workpack;

public class ChecksheetSyncManager
{
    public System.Threading.SemaphoreSlim SaveSemaphore { get; } = new(1, 1);
}
