/*
 * One section of a checksheet form, holding its fields and nested subsections, so that a
 * checksheet's content forms a tree. A section can point to its Checksheet and, when nested, to
 * its parent through OwnedById and OwnedBy, while Sections lists its children. The Identity option
 * asks the database to generate Id.
 */
using System.Text.Json.Serialization;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack.Data
{
    public class ChecksheetSection
    {
        [JsonIgnore]
        [DatabaseGenerated(DatabaseGeneratedOption.Identity)]
        public Guid Id { get; set; }

        [JsonIgnore]
        public Guid? ChecksheetId { get; set; }

        [JsonIgnore]
        public Checksheet? Checksheet { get; set; }

        public int ItemNo { get; set; }
        public string FieldName { get; set; } = "";
        public string Name { get; set; } = "";
        public string InputType { get; set; } = "";

        /// <summary>
        /// Json dict returned contains updated values used to track changes and their user
        /// field changes in a record are stored <value:user guid> 
        /// </summary>
        public Dictionary<string, List<Guid>> FieldsHistory { get; set; } = new Dictionary<string, List<Guid>>();

        /// <summary>
        /// Cascade delete: when EF Core deletes the section, it also deletes the section's
        /// DataField rows.
        /// </summary>
        [DeleteBehavior(DeleteBehavior.Cascade)]
        public List<DataField>? Fields { get; set; }
        public bool IsAdditional { get; set; } = false;

        /// <summary>
        /// True only when Sections is non-null and non-empty; for a null list, null &gt; 0
        /// evaluates to false.
        /// </summary>
        [JsonIgnore]
        public bool HasChildren => Sections?.Count > 0;
        public List<ChecksheetSection>? Sections { get; set; }

        [JsonIgnore]
        public Guid? OwnedById { get; set; }

        [JsonIgnore]
        public ChecksheetSection? OwnedBy { get; set; }
    }
}
