using Microsoft.EntityFrameworkCore;
using LorraTix.Inspection.Manager.Data;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Loads workpack catalogs (and their nested graph) from the database. Encapsulates the
/// <c>Include</c>/<c>ThenInclude</c> graph so other code does not duplicate it.
/// </summary>
public class WorkpackCatalogLoader
{
    private readonly IDbContextFactory<InspectionContext> _dbFactory;

    public WorkpackCatalogLoader(IDbContextFactory<InspectionContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    /// <summary>
    /// Loads a catalog with its full checksheet/field/photo/document/device graph and the
    /// catalog-level ADHD details. Returns null when no catalog has the given id.
    /// </summary>
    public async Task<Catalog?> LoadCatalogAsync(Guid catalogId)
    {
        // Each call opens and disposes its own context, so the returned graph is detached and
        // anything not included here stays unloaded.
        await using var db = await _dbFactory.CreateDbContextAsync();

        // Repeated Checksheets/Sections paths must repeat the same ItemNo ordering, since EF Core
        // rejects differing filters on one navigation. AsSplitQuery avoids one joined result
        // multiplying rows across sections, photos, documents and devices.
        var response = await db.Catalogs
            .Include(c => c.Checksheets)
                .ThenInclude(cs => cs.Sections.OrderBy(section => section.ItemNo))
                .ThenInclude(section => section.Fields.OrderBy(field => field.ItemNo))
                .ThenInclude(field => field.InspectionQuestion)
            .Include(c => c.Checksheets)
                .ThenInclude(cs => cs.Sections.OrderBy(section => section.ItemNo))
                .ThenInclude(section => section.Sections.OrderBy(subSection => subSection.ItemNo))
                .ThenInclude(subSection => subSection.Fields.OrderBy(field => field.ItemNo))
                .ThenInclude(field => field.InspectionQuestion)
            .Include(cat => cat.Checksheets)
                .ThenInclude(cs => cs.Photos)
            .Include(cat => cat.Checksheets)
                .ThenInclude(cs => cs.Documents)
            .Include(cat => cat.Checksheets)
                .ThenInclude(cs => cs.AssociatedDevices)
            .AsSplitQuery()
            .FirstOrDefaultAsync(c => c.Id == catalogId);

        // A missing catalog skips the ADHD query and returns null.
        if (response != null)
        {
            // ADHD details are queried separately by CatalogId rather than through
            // the include chain above.
            response.Adhd = await db.Set<AdhdDetail>()
                .Where(ad => ad.CatalogId == catalogId)
                .ToListAsync();
        }

        return response;
    }
}
