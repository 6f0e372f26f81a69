/*
 * The base photo record that AreaPhoto and ChecksheetPhoto derive from, keyed by Id plus
 * WorkpackId. TakenDt defaults to the UTC time at construction, and a deserialized value
 * overwrites it.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    [PrimaryKey("Id", "WorkpackId")]
    public class Photo
    {
        public Guid Id { get; set; }

        [JsonIgnore]
        public Guid WorkpackId { get; set; }
        public string Comment { get; set; } = "";
        public string Filename { get; set; } = "";
        public DateTime TakenDt { get; set; } = DateTime.UtcNow;
    }
}
