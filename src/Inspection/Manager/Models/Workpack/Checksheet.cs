/*
 * A stored and serialized inspection checksheet for one tagged item, holding its status,
 * descriptive text and child lists of photos, documents, associated devices and form sections. It
 * belongs to a Catalog through WorkpackId, and both are kept out of JSON. Identity is Id alone:
 * Equals and GetHashCode ignore every other field, so two instances with the same Id match in sets
 * and dictionaries even when their contents differ.
 */
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using System.Web;
using LorraTix.Inspection.Manager.Models.Workpack.Misc;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using System.ComponentModel.DataAnnotations.Schema;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class Checksheet
    {
        [JsonIgnore]
        public Guid Id { get; set; }
        public string BlankCsId { get; set; } = "";
        public DateTime CreatedAt { get; set; }
        public long DossierId { get; set; }
        public ChecksheetType Type { get; set; }
        [JsonPropertyName("insp_type")]
        public string InspectionType { get; set; } = "";
        public int ProjectId { get; set; }
        public int ProjectGroupId { get; set; }
        public string Grade { get; set; } = "C";
        public ChecksheetStatus Status { get; set; } 
        public List<string> ProtectionType { get; set; } = new List<string>();
        public string Filename { get; set; } = "";
        public string TagNo { get; set; } = "";
        /// <summary>
        /// TagNo may hold URL-encoded text, and this decodes it for display; for example "P%2F101"
        /// becomes "P/101" and "A+1" becomes "A 1".
        /// </summary>
        [JsonIgnore] public string DisplayedTagNo => HttpUtility.UrlDecode(TagNo);
        public string Description { get; set; } = "";
        public string Area { get; set; } = "";
        public string Location { get; set; } = "";
        public bool IsDeleted { get; set; }
        public bool IsTransferred { get; set; }
        public DateTime? InspectedOn { get; set; }
        public bool IsLocked { get; set; }
        public Dictionary<string, List<string>> AssociatedDevicesHistory { get; set; } = new Dictionary<string, List<string>>();
        /// <summary>
        /// These lists are nullable, but RemapLinkedEntities requires Photos, Documents and
        /// AssociatedDevices to be non-null.
        /// </summary>
        public List<ChecksheetPhoto>? Photos { get; set; }
        public List<Document>? Documents { get; set; }
        public List<AssociatedDevice>? AssociatedDevices { get; set; }
        public List<ChecksheetSection>? Sections { get; set; }
       
        [JsonIgnore]
        [ForeignKey("Catalog")]
        public Guid WorkpackId { get; set; }
        [JsonIgnore]
        public Catalog Catalog { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as Checksheet;
            return other != null && Id == other.Id;
        }

        /// <summary>
        /// The hash depends only on Id, so changing Id while the checksheet sits in a HashSet or is
        /// used as a dictionary key makes it unreachable there.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }
    }
}
