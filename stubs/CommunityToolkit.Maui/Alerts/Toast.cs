// Stand-in for CommunityToolkit.Maui.Alerts.Toast: there is no screen to pop it up on, so the text
// goes to the console.
namespace CommunityToolkit.Maui.Alerts;

public interface IToast
{
    Task Show(CancellationToken token = default);
}

public sealed class Toast(string text) : IToast
{
    public static IToast Make(string message) => new Toast(message);

    public Task Show(CancellationToken token = default)
    {
        Console.WriteLine($"[toast] {text}");
        return Task.CompletedTask;
    }
}
