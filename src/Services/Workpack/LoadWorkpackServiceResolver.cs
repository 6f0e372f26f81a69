/*
 * Picks the workpack loader for a folder by reading its catalog file as CatalogBase: catalogs with
 * a Version go to the first non-old loader, those without go to LoadOldWorkpackService.
 */
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Serialization;

namespace LorraTix.Services.Workpack;

public class LoadWorkpackServiceResolver(IEnumerable<ILoadWorkpackService> workpackServices)
{
    private IEnumerable<ILoadWorkpackService> WorkpackServices { get; } = workpackServices;

    public ILoadWorkpackService Resolve(string workpackPath)
    {
        var catalog =
            JsonSerializer.Deserialize<CatalogBase>(File.ReadAllText(Path.Combine(workpackPath, Catalog.Filename)));

        // First throws if no injected service matches the chosen branch.
        return catalog.Version.HasValue
            ? WorkpackServices.First(svc => svc is not LoadOldWorkpackService)
            : WorkpackServices.First(svc => svc is LoadOldWorkpackService);
    }
}
