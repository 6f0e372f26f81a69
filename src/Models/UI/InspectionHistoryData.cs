namespace LorraTix.Models.UI;

/// <summary>
/// What the history view shows for one field: its title, its initial value and its earlier values
/// keyed by revision.
/// </summary>
public struct InspectionHistoryData
{
    public string Title { get; set; }
    public string? InitialValue { get; set; }
    public Dictionary<string, string>? History { get; set; }
}
