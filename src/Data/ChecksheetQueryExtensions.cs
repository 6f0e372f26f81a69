using LorraTix.Inspection.Manager.Models.Workpack;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Data;

public static class ChecksheetQueryExtensions
{
    /// <summary>
    /// Includes what the checksheet form shows: sections and their nested sections in item order,
    /// their fields in item order with the inspection question, and the associated devices.
    /// Repeated paths keep the same ordering, since EF Core rejects differing filters on one
    /// navigation.
    /// </summary>
    public static IQueryable<Checksheet> IncludeForms(this IQueryable<Checksheet> query)
    {
        return query
            .Include(cs => cs.Sections.OrderBy(section => section.ItemNo))
                .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo))
                .ThenInclude(field => field.InspectionQuestion)
            .Include(cs => cs.Sections.OrderBy(section => section.ItemNo))
                .ThenInclude(section => section.Sections.OrderBy(subSection => subSection.ItemNo))
                .ThenInclude(subSection => subSection.Fields.OrderBy(field => field.ItemNo))
                .ThenInclude(field => field.InspectionQuestion)
            .Include(cs => cs.AssociatedDevices);
    }
}
