/*
 * A device record keyed by the pair of Certificate and CatalogId, so a certificate is stored once
 * per catalog and that one row can be linked to many checksheets.
 */
using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    [PrimaryKey("Certificate", "CatalogId")]
    public class AssociatedDevice
    {
        /// <summary>
        /// Excluded from JSON, so a device read from a file has no catalog until
        /// RemapLinkedEntities sets it.
        /// </summary>
        [JsonIgnore]
        public Guid CatalogId { get; set; }
        public string? Description { get; set; }
        public string? Manufacturer { get; set; }
        public string? Model { get; set; }
        [Required]
        public string Certificate { get; set; }
        public string? ExRating { get; set; }
        public string? Group { get; set; }
        public string? Tmax { get; set; }
        public string? Ip { get; set; }

        /// <summary>
        /// Excluded from JSON so that serializing a checksheet's devices does not lead back into
        /// the checksheets.
        /// </summary>
        [JsonIgnore]
        public List<Checksheet> Checksheets { get; set; }
    }
}
