using LorraTix.Services.Navigation;
using Microsoft.AspNetCore.Components;

namespace LorraTix.Components;

/// <summary>
/// A dialog that DialogService opens by its type: it registers itself under its own type when
/// initialised, and each Open gives a fresh ResultTask that Close completes.
/// </summary>
public abstract class DialogBase : ComponentBase, IDialog, IDisposable
{
    private TaskCompletionSource<object?> _result = new(TaskCreationOptions.RunContinuationsAsynchronously);

    [Inject]
    protected DialogService DialogService { get; set; } = null!;

    public bool IsVisible { get; set; }

    public Task<object?> ResultTask => _result.Task;

    protected override void OnInitialized()
    {
        DialogService.Register(GetType(), this);
    }

    public virtual void Open()
    {
        _result = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        IsVisible = true;
        _ = InvokeAsync(StateHasChanged);
    }

    public void Close(object? result = null)
    {
        IsVisible = false;
        _ = InvokeAsync(StateHasChanged);
        _result.TrySetResult(result);
    }

    /// <summary>
    /// Unregisters under the runtime type, the key it was registered with.
    /// </summary>
    public virtual void Dispose()
    {
        DialogService.Unregister((dynamic)this);
    }
}
