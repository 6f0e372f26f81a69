using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;

namespace LorraTix.Models.Inspections;

/// <summary>
/// One checksheet pair of a merge: the sheet of each workpack (either may be missing) and what is
/// done with each.
/// </summary>
public class ChecksheetResolveOption
{
    public Guid Checksheet1Id { get; set; }
    public Checksheet? Checksheet1 { get; set; }
    public ResolveAction Checksheet1ResolveAction { get; set; }

    public Guid Checksheet2Id { get; set; }
    public Checksheet? Checksheet2 { get; set; }
    public ResolveAction Checksheet2ResolveAction { get; set; }

    public bool IsAuto { get; set; }

    public List<DataField> Differences { get; set; } = new();

    /// <summary>
    /// The same for both sheets of the pair, so the merge grid shows them in one group.
    /// </summary>
    public string GroupKey => $"{(Checksheet1 ?? Checksheet2)?.DisplayedTagNo} ({Checksheet1Id}/{Checksheet2Id})";
}
