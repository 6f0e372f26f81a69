/*
 * One shape for all three ADHD record kinds. The empty subclasses exist only so that one table can
 * tell the kinds apart.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.ADHD;

using Microsoft.EntityFrameworkCore;

/// <summary>
/// The key is the pair of DefectsId and CatalogId. The same DefectsId may repeat across catalogs
/// but not within one catalog.
/// </summary>
[PrimaryKey (nameof(DefectsId), nameof(CatalogId))]
public class AdhdDetail // Underlying type for UserDefect, Defect, Action
{
    public int DefectsId { get; set; }
    public Guid CatalogId { get; set; }
    public string? Comment { get; set; }
    public string? CommentInsp { get; set; }
    public string? CommentPrefill { get; set; }
    public string? DossierId { get; set; }
    public string Priority { get; set; }
    public string ActionedDt { get; set; }
    public string ItemNo { get; set; }
    public string ActionType { get; set; }
    public string Name { get; set; }
    public string Status { get; set; }
    public bool IsRemoved { get; set; }
    /// <summary>
    /// This property shares its name with the AdhdType discriminator column set up in
    /// InspectionContext.
    /// </summary>
    public string AdhdType { get; set; }
}

public class UserDefect : AdhdDetail {}
public class Defect : AdhdDetail {}
public class Action : AdhdDetail {}
