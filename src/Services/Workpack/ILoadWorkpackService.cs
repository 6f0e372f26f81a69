/*
 * Contract that asynchronously loads a Catalog from an id, a name and a path.
 */
using LorraTix.Inspection.Manager.Models.Workpack;

namespace LorraTix.Services.Workpack;

public interface ILoadWorkpackService
{
    Task<Catalog> LoadAsync(Guid id, string name, string path);
}
