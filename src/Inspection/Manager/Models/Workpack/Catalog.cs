/*
 * The root of a workpack catalog, holding its metadata, project header, area photos, checksheets
 * and related records, with some JSON keys shortened through JsonPropertyName. Id and WorkpackPath
 * are JsonIgnore, so they are never read from or written to the catalog file. The file also
 * declares small classes for blank checksheet file names, creation metadata and the project
 * header.
 */
using System.ComponentModel.DataAnnotations.Schema;
using System.Text.Json.Serialization;
using LorraTix.Inspection.Manager.Models.Workpack.ADHD;

namespace LorraTix.Inspection.Manager.Models.Workpack
{
    public class Catalog
    {
        [JsonIgnore]
        public Guid Id { get; set; }
        public string Name { get; set; }

        [JsonIgnore]
        public string? WorkpackPath { get; set; }

        /// <summary>
        /// CurrentVersion is a constant and is not serialized. The instance Version defaults to
        /// null, so a catalog read from JSON that has no version field keeps null rather than 0.
        /// </summary>
        public const int CurrentVersion = 6;
        public int? Version { get; set; } = null;
        [JsonPropertyName("iwp")]
        public Metadata MetaData { get; set; }

        [JsonPropertyName("proj")]
        public Project Project { get; set; }
        public List<AreaPhoto> AreaPhotos { get; set; }
        public static readonly string Filename = "iwp_catalog.json";
        [JsonPropertyName("ics")]
        public List<Checksheet> Checksheets { get; set; }
        /// <summary>
        /// Stays in JSON, but EF Core maps no column for it.
        /// </summary>
        [NotMapped]
        public List<string>? Features { get; set; }

        public ICollection<AdhdDetail>? Adhd { get; set; }

        /// <summary>
        /// This is kept apart from Project.IqsId, and nothing here keeps the two equal.
        /// </summary>
        public int IqsId { get; set; }
    }

    /// <summary>
    /// Default file names for four blank checksheet PDFs. A class with the same name is also
    /// declared in the Misc namespace, so a caller's using directives decide which one it gets.
    /// </summary>
    public class BlankChecksheetTemplate
    {
        public string Visual { get; set; } = "visual.pdf";
        public string Close { get; set; } = "close.pdf";
        public string Detailed { get; set; } = "detailed.pdf";
        public string ContinuousSupervision { get; set; } = "cs.pdf";
    }

    /// <summary>
    /// Creation details written under the key iwp. Its Version is a string that defaults to "5" and
    /// is separate from the integer Catalog.Version.
    /// </summary>
    public class Metadata
    {
        public string CreatedBy { get; set; } = "";
        public string CreatedDt { get; set; } = "";
        public string Type { get; set; } = "Regular";
        public string Version { get; set; } = "5";
        [JsonPropertyName("app")]
        public string AppVersion { get; set; } = "";
        public double Timestamp { get; set; }
    }

    /// <summary>
    /// Project header under the key proj. Description and Client have no JsonPropertyName, so their
    /// JSON names come from whichever naming policy the serializer uses.
    /// </summary>
    public class Project
    {
        [JsonPropertyName("project_id")]
        public int Id { get; set; }

        [JsonPropertyName("project_group_id")]
        public int GroupId { get; set; }

        [JsonPropertyName("project_name")]
        public string Name { get; set; } = "";

        [JsonPropertyName("project_job_no")]
        public string JobNo { get; set; }
        public string Description { get; set; }
        public string Client { get; set; }

        [JsonPropertyName("standards_framework")]
        public int StandardsFramework { get; set; }

        [JsonPropertyName("iqs_id")]
        public int IqsId { get; set; }

        [JsonPropertyName("iqs_description")]
        public string IqsDescription { get; set; } = "";

        [JsonPropertyName("iqs_hash")]
        public string IqsHash { get; set; } = "";
    }
}
