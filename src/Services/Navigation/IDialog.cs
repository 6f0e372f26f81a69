/*
 * Contract for a dialog: Open shows it, Close takes a nullable result, and ResultTask exposes a
 * result asynchronously.
 */
namespace LorraTix.Services.Navigation;

public interface IDialog
{
    Task<object?> ResultTask{ get; }
    
    void Close(object? result);

    void Open();
}
