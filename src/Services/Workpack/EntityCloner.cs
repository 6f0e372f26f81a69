/*
 * Deep-copies entities through a JSON round trip, then sets WorkpackId and CatalogId to the given
 * id on each copy when that property exists.
 */
using System.Text.Json;

namespace LorraTix.Services.Workpack;

public static class EntityCloner
{
    public static List<T> CloneLinkedEntities<T>(this IEnumerable<T> entities, Guid workpackId)
    {
        var cloned = JsonSerializer.Deserialize<List<T>>(JsonSerializer.Serialize(entities))!;
		    cloned.ForEach(entity =>
        {
			entity.GetType().GetProperty("WorkpackId")?.SetValue(entity, workpackId);
			entity.GetType().GetProperty("CatalogId")?.SetValue(entity, workpackId);
        });
        return cloned;
    }
}
