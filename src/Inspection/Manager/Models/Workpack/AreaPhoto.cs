/*
 * A photo held in a catalog's AreaPhotos list, with two free-text fields and a deletion flag; its
 * Catalog navigation uses the WorkpackId inherited from Photo as the foreign key.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class AreaPhoto : Photo
    {
        public string Other1 { get; set; } = "";
        public string Other2 { get; set; } = "";
        public bool IsDeleted { get; set; }

        [JsonIgnore]
        [ForeignKey("WorkpackId")]
        public virtual Catalog? Catalog { get; set; } = null!;

    }
}
