/*
 * Renders one signature field of a form: a label, then either sign-off details when the field
 * already has a value or sign buttons when it is empty, then a disabled TelerikSignature that only
 * displays the stored signature image. Signing never writes to Data here. The chosen Inspector is
 * sent out through OnSign, so Data changes only if the parent's handler updates it. Saved details
 * from SignatureService are read on each parameter set to enable the "Sign as" button. A newly
 * drawn signature is stored there before OnSign fires.
 */
using System.Linq.Expressions;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Services.Navigation;
using LorraTix.Services.Workpack;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Telerik.Blazor;
using Telerik.Blazor.Components;
using Telerik.DataSource;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections;

public class SignatureBox : ComponentBase
{
    private const FontIcon SavedSignatureIcon = (FontIcon)198;

    /// <summary>
    /// Becomes true in OnParametersSet once SignatureService returns stored details. Nothing here
    /// sets it back to false.
    /// </summary>
    private bool _isSignatureSet = false;

    private string _savedInspectorName;

    [Inject]
    private DialogService DialogService { get; set; }

    [Inject]
    private SignatureService SignatureService { get; set; }

    [Parameter]
    public DataField Data { get; set; }

    [Parameter]
    public bool Enabled { get; set; } = true;

    [Parameter]
    public EventCallback<Inspector> OnSign { get; set; }

    /// <summary>
    /// Holds the inspector built from the most recent completed SignaturePopup and is replaced on
    /// each one.
    /// </summary>
    public Inspector SignPerson { get; set; } = new Inspector();

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // ColSpan sets the Bootstrap column width on extra-large screens. For example, ColSpan 6
        // gives "col-xl-6".
        builder.AddAttribute(1, "class", "mb-3 col-12 col-xl-" + Data.ColSpan.ToString() + " tw-max-w-[325px]");

        builder.OpenElement(2, "label");
        builder.AddAttribute(3, "class", "form-label");
        builder.AddContent(4, Data.Name);
        builder.CloseElement();

        // A Value other than the empty string counts as signed, and the sign buttons give way to
        // read-only details. A null Value is not equal to string.Empty, so it also takes this
        // branch.
        if (Data.Value != string.Empty)
        {
            builder.OpenElement(5, "input");
            builder.AddAttribute(6, "id", "icsField" + Data.ItemNo.ToString());
            builder.AddAttribute(7, "class", "form-control");
            // Shows the last update converted to local time. When LastUpdate is null, the
            // attribute value is null and Blazor leaves the value attribute out.
            builder.AddAttribute(8, "value", Data.LastUpdate?.ToLocalTime());
            builder.AddAttribute(9, "readonly");
            builder.CloseElement();

            builder.AddMarkupContent(10, "\r\n        ");

            builder.OpenElement(11, "input");
            builder.AddAttribute(12, "id", "icsField" + Data.ItemNo.ToString());
            builder.AddAttribute(13, "class", "form-control");
            builder.AddAttribute(14, "readonly");
            // Description uses the standard bind pattern: FormatValue for display, a binder on
            // onchange that writes back to Data.Description, and SetUpdatesAttributeName so the
            // renderer treats value as the bound attribute.
            builder.AddAttribute(15, "value", BindConverter.FormatValue(Data.Description));
            builder.AddAttribute(16, "onchange", EventCallback.Factory.CreateBinder(this, value => Data.Description = value, Data.Description));
            builder.SetUpdatesAttributeName("value");
            builder.CloseElement();
        }
        else
        {
            builder.OpenComponent<TelerikStackLayout>(17);
            builder.AddComponentParameter(18, "Orientation", StackLayoutOrientation.Horizontal);
            builder.AddComponentParameter(19, "Spacing", "5px");
            // When Enabled is false, the buttons are hidden with "invisible" rather than removed,
            // so they keep their space in the layout.
            builder.AddComponentParameter(20, "Class", Enabled ? "" : "invisible");
            builder.AddAttribute(21, "ChildContent", (RenderFragment)(stack =>
            {
                stack.OpenComponent<TelerikButton>(22);
                stack.AddComponentParameter(23, "Icon", SavedSignatureIcon);
                stack.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SignWithSavedDetails));
                // The saved-signature button stays disabled until OnParametersSet has found stored
                // details.
                stack.AddComponentParameter(25, "Enabled", _isSignatureSet);
                stack.AddAttribute(26, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddMarkupContent(27, "\r\n                Sign as ");
                    button.AddContent(28, _savedInspectorName);
                }));
                stack.CloseComponent();

                stack.AddMarkupContent(29, "\r\n            ");

                stack.OpenComponent<TelerikButton>(30);
                stack.AddComponentParameter(31, "ThemeColor", "primary");
                stack.AddComponentParameter(32, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateNewSignature));
                stack.AddAttribute(33, "ChildContent", (RenderFragment)(button =>
                {
                    button.AddMarkupContent(34, "\r\n                New signature\r\n            ");
                }));
                stack.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenComponent<TelerikSignature>(35);
        builder.AddComponentParameter(36, "Class", "form-control");
        builder.AddComponentParameter(37, "Width", "300px");
        builder.AddComponentParameter(38, "Height", "200px");
        builder.AddComponentParameter(39, "PopupScale", 2d);
        builder.AddComponentParameter(40, "BackgroundColor", "#00000000");
        builder.AddComponentParameter(41, "StrokeWidth", 2d);
        builder.AddComponentParameter(42, "Smooth", true);
        // The pad is always disabled and only displays Data.Value. New signatures are drawn in
        // SignaturePopup instead.
        builder.AddComponentParameter(43, "Enabled", false);
        builder.AddComponentParameter(44, "Value", Data.Value);
        // Any value the pad reports is written straight into Data.Value.
        builder.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => Data.Value = value));
        builder.AddComponentParameter(46, "ValueExpression", (Expression<Func<string>>)(() => Data.Value));
        builder.CloseComponent();

        builder.CloseElement();

        builder.AddMarkupContent(47, "\r\n");
        builder.OpenComponent<SignaturePopup>(48);
        builder.CloseComponent();
    }

    /// <summary>
    /// Runs on every parameter update, so details saved to the store since the last update enable
    /// the button on the next render. When nothing is stored, the early return leaves the earlier
    /// state unchanged.
    /// </summary>
    protected override void OnParametersSet()
    {
        var inspector = LoadInspectorDetails();
        if (inspector == null)
        {
            return;
        }

        _isSignatureSet = true;
        _savedInspectorName = inspector.Name;
    }

    private Inspector LoadInspectorDetails()
    {
        return SignatureService.Get();
    }

    /// <summary>
    /// Reads the store at click time, so OnSign receives whatever Get returns then.
    /// </summary>
    private Task SignWithSavedDetails()
    {
        return OnSign.InvokeAsync(LoadInspectorDetails());
    }

    private async Task CreateNewSignature(Microsoft.AspNetCore.Components.Web.MouseEventArgs args)
    {
        // Waits for the popup's result. A null result means the popup was dismissed without a
        // signature.
        var result = await DialogService.OpenAsync<Inspector>(typeof(SignaturePopup));

        // user wanted to exit
        if (result == null)
        {
            return;
        }

        // Copies only Signature and Name into a new Inspector.
        SignPerson = new Inspector()
        {
            Signature = result.Signature,
            Name = result.Name
        };

        // Saves the new details before notifying the parent, so later renders and other callers of
        // Get see them.
        SignatureService.Set(SignPerson);

        // The parent's handler finishes before this component asks for a re-render.
        await OnSign.InvokeAsync(SignPerson);
        StateHasChanged();
    }
}
