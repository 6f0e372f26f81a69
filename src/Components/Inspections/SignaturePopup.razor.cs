/*
 * Dialog that blanks one reused Inspector's name and signature on every open, then hands that
 * object to Close after valid submission.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using Telerik.Blazor.Components;

namespace LorraTix.Components.Inspections;

public partial class SignaturePopup : DialogBase
{

    Inspector SignPerson { get; set; } = new();

    public override void Open()
    {
        // The same instance is reset rather than replaced, so any earlier reference to a returned
        // Inspector is cleared too.
        SignPerson.Name = "";
        SignPerson.Signature = "";
        base.Open();
    }

    private void HandleValidSubmit()
    { 
        Close(this.SignPerson);
    }
}
