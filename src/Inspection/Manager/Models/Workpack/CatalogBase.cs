/*
 * Carries only the nullable Version, so deserializing a catalog file into it reads that one field
 * and skips every other property.
 */
using System.Text.Json.Serialization;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class CatalogBase
    {
        public int? Version { get; set; } = null;
    }
}
