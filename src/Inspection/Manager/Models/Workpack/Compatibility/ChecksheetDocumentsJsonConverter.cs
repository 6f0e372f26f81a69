/*
 * Reads older checksheet JSON, where documents were a keyed dictionary, into the current
 * Checksheet whose documents are a list.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Compatibility;

using System.Text.Json;
using System.Text.Json.Serialization;

public class ChecksheetDocumentsJsonConverter : JsonConverter<Checksheet>
{
    // Handles conversion of the old Documents dictionary to a new List of Documents
    public override Checksheet Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ChecksheetV4 is a different type from Checksheet, so this converter is not called again
        // for it and the nested read does not recurse.
        var checksheet = JsonSerializer.Deserialize<ChecksheetV4>(ref reader, options);
        // Only the members listed here are copied. Any other Checksheet member, such as Sections,
        // keeps its default.
        return new Checksheet
        {
            DossierId = checksheet!.DossierId,
            BlankCsId = checksheet.BlankCsId,
            Type = checksheet.Type,
            InspectionType = checksheet.InspectionType,
            Grade = checksheet.Grade,
            Filename = checksheet.Filename,
            ProjectId = checksheet.ProjectId,
            ProjectGroupId = checksheet.ProjectGroupId,
            Status = checksheet.Status,
            TagNo = checksheet.TagNo,
            Description = checksheet.Description,
            Area = checksheet.Area,
            Location = checksheet.Location,
            InspectedOn = checksheet.InspectedOn,
            Photos = checksheet.Photos,
            Documents = checksheet.Documents.Select(static x => x.Value).ToList(),
        };
    }

    public override void Write(Utf8JsonWriter writer, Checksheet value, JsonSerializerOptions options)
    {
    }
}

public class ChecksheetV4 : Checksheet
{
    /// <summary>
    /// Hides the base list so the old dictionary form can be bound during reading.
    /// </summary>
    public new Dictionary<string, Document> Documents { get; set; } = new();
}
