/*
 * Maps dialog types to registered dialog instances, so a caller can open a dialog by its type and
 * await its result cast to the type it expects.
 */
namespace LorraTix.Services.Navigation;
public class DialogService
{
    private readonly Dictionary<Type, IDialog> _dialogs = [];

    public Task<T> OpenAsync<T>(Type dialogType)
    {
        if (_dialogs.TryGetValue(dialogType, out var dialog))
        {
            dialog.Open();
            // The untyped result is cast to T only after the dialog's task completes.
            return dialog.ResultTask.ContinueWith(t => (T)t.Result);
        }
        throw new ArgumentException($"No dialog of type {dialogType} was found.");
    }


    public void Register(Type dialogType, IDialog dialog)
    {
        _dialogs[dialogType] = dialog;
    }


    public void Unregister<TDialog>(TDialog dialog) where TDialog : IDialog
    {
        _dialogs.Remove(dialog.GetType());
    }
}
