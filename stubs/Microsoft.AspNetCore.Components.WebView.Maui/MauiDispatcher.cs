// Stand-in for the MAUI BlazorWebView's dispatcher: runs Blazor's work on the view's MAUI dispatcher.
using IMauiDispatcher = Microsoft.Maui.Dispatching.IDispatcher;

namespace Microsoft.AspNetCore.Components.WebView.Maui;

internal sealed class MauiDispatcher(IMauiDispatcher dispatcher) : Dispatcher
{
    public override bool CheckAccess() => !dispatcher.IsDispatchRequired;

    public override Task InvokeAsync(Action workItem) => Run(() => { workItem(); return Task.FromResult(true); });

    public override Task InvokeAsync(Func<Task> workItem) => Run(async () => { await workItem(); return true; });

    public override Task<TResult> InvokeAsync<TResult>(Func<TResult> workItem) => Run(() => Task.FromResult(workItem()));

    public override Task<TResult> InvokeAsync<TResult>(Func<Task<TResult>> workItem) => Run(workItem);

    private Task<TResult> Run<TResult>(Func<Task<TResult>> workItem)
    {
        if (CheckAccess())
        {
            try { return workItem(); }
            catch (Exception e) { return Task.FromException<TResult>(e); }
        }
        var done = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.Dispatch(async () =>
        {
            try { done.SetResult(await workItem()); }
            catch (Exception e) { done.SetException(e); }
        });
        return done.Task;
    }
}
