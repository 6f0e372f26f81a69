/*
 * Code-behind for a Razor component showing one AdhdDetail: it maps the priority code and runtime
 * type to labels, toggles the removed flag through a fresh database context, and adds a red
 * background class while locked.
 */
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;
using Microsoft.AspNetCore.Components;
using Microsoft.EntityFrameworkCore;
using Telerik.FontIcons;

namespace LorraTix.Components.Inspections;

public partial class AdhdDisplay : ComponentBase
{

    [Inject]
    private IDbContextFactory<InspectionContext> DbFactory { get; set; }

    [Parameter]
    public AdhdDetail Adhd { get; set; }

    [Parameter]
    public bool IsLocked { get; set; } = true;

    /// <summary>
    /// Codes "1" to "3" map to High, Medium and Low; any other value, null included, shows
    /// Unassigned.
    /// </summary>
    private string PriorityText => Adhd.Priority switch
    {
        "1" => "High",
        "2" => "Medium",
        "3" => "Low",
        _ => "Unassigned"
    };

    private string TypeName => Adhd.GetType().Name;
    /// <summary>
    /// UserDefect and Defect both show as Defect; unmatched types show Unknown.
    /// </summary>
    private string Type => Adhd.GetType().Name switch
    {
        nameof(UserDefect) => "Defect",
        nameof(Defect) => "Defect",
        "Action" => "Action",
        _ => "Unknown"
    };

    public async Task OnEditAsync()
    {
        // Each call opens its own context, so Update attaches Adhd before SaveChangesAsync writes
        // it.
        await using var dbContext = await DbFactory.CreateDbContextAsync();
        // Flips rather than sets, so a second call restores the original value.
        Adhd.IsRemoved = !Adhd.IsRemoved;
        dbContext.Update(Adhd);
        await dbContext.SaveChangesAsync();
    }

    private string GetDefectHighlightClass()
    {
        return "form-control tw-text-black font-size " + (IsLocked ? "!tw-bg-red-400" : string.Empty);
    }
}
