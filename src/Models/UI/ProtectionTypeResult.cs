namespace LorraTix.Models.UI;

/// <summary>
/// What the protection type selector returns on Confirm.
/// </summary>
public class ProtectionTypeResult
{
    public List<string>? SelectedProtectionTypes { get; set; }
    public string? ManualInputValue { get; set; }
    public string? IsSimpleValue { get; set; }
}
