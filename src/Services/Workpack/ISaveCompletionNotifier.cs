/*
 * Exposes a TaskCompletionSource<bool> that its owner completes and that others can await.
 */
namespace LorraTix.Services.Workpack;

public interface ISaveCompletionNotifier
{
    TaskCompletionSource<bool> SaveCompleted { get; }
}
