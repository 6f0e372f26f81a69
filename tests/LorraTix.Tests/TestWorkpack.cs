/*
 * Builds a zipped workpack for the import and job tests: a catalog with one checksheet per Sheet,
 * a one-question IQS list, a header and two small attachment files. Anonymous objects are
 * serialized with System.Text.Json, so the snake_case property names appear in the JSON as
 * written. Only the first sheet gets the photo, document and device entries, and the single ADHD
 * defect points at that sheet's dossier, so later sheets carry empty attachment lists. The
 * checkItem field of every sheet has item number 101, the same as the one question, which is how
 * the loaded field finds its question.
 */
using System.IO.Compression;
using System.Text.Json;

namespace LorraTix.Tests;

/// <summary>
/// Writes a small new-format workpack package: iwp_catalog.json with its version, iqs.json,
/// header.json, and a document, a photo, a device and an ADHD entry on the first sheet.
/// </summary>
public static class TestWorkpack
{
    /// <summary>
    /// DossierId also forms the tag number JB-{DossierId}; Area defaults to "Zone 1" and fills both
    /// the sheet's area and its area field.
    /// </summary>
    public record Sheet(long DossierId, string Status, string Area = "Zone 1");

    /// <summary>
    /// Expects at least one sheet, because the ADHD entry reads sheets[0]; an empty call throws
    /// IndexOutOfRangeException. The path is returned so the result can go straight to an import.
    /// </summary>
    public static string Write(string path, params Sheet[] sheets)
    {
        var catalog = new
        {
            name = "test", version = 6,
            iwp = new { created_by = "tests", created_dt = "2024-05-01 08:00:00", type = "Regular", version = "6", app = "1.0", timestamp = 1714550400 },
            proj = new { project_id = 5, project_group_id = 77, project_name = "North Platform", project_job_no = "J-5", description = "Annual inspection", client = "Northsea Ltd", iqs_id = 7 },
            iqs_id = 7, area_photos = Array.Empty<object>(), features = Array.Empty<object>(),
            ics = sheets.Select((sheet, i) => ChecksheetJson(sheet, i == 0)).ToArray(),
            adhd = new[] { new { defects_id = 11, dossier_id = sheets[0].DossierId.ToString(), comment = "dent on lid", priority = "2", actioned_dt = "", item_no = "101", action_type = "", name = "Dent", status = "Open", adhd_type = "UserDefect" } }
        };
        // Item number 101 is the question that each sheet's checkItem field 101 is linked to on
        // import.
        var question = new { iqs_id = 7, item_no = 101, inspection = "Enclosure undamaged", insp_grade = "D", ex_group = "d", ex_group_label = "Flameproof", prot_d = 1, prefill = "[\"OK\"]" };
        var header = new { sections = new[] { Section(1, "equipment_data", Field(1, "tag_no", "text", "")) } };

        // Opening in Create mode fails on an existing file, so any package left by an earlier call
        // is removed first; File.Delete does nothing if the file is missing.
        File.Delete(path);
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        Add(zip, "iwp_catalog.json", JsonSerializer.Serialize(catalog));
        Add(zip, "iqs.json", JsonSerializer.Serialize(new[] { question }));
        Add(zip, "header.json", JsonSerializer.Serialize(header));
        // Entry name matches the document's file "loop.pdf" in other_doc, and the next entry
        // matches the photo's filename.
        Add(zip, "other_doc/loop.pdf", "%PDF-1.4");
        Add(zip, "photos/front.jpg", "jpeg");
        return path;
    }

    private static object ChecksheetJson(Sheet sheet, bool withAttachments) => new
    {
        blank_cs_id = "", created_at = "2024-05-01 08:00:00", dossier_id = sheet.DossierId, type = 0, project_group_id = 77,
        grade = "D", status = sheet.Status, tag_no = $"JB-{sheet.DossierId}", description = "Junction box", area = sheet.Area, location = "Deck 2",
        associated_devices_history = new { },
        photos = withAttachments ? new object[] { new { id = Guid.NewGuid(), comment = "front", filename = "front.jpg", taken_dt = "2024-05-02 09:00:00" } } : [],
        documents = withAttachments ? new object[] { new { document_id = "900", doc_type = "external_doc", document_no_issued = "D-900", description = "Loop diagram", file = "loop.pdf" } } : [],
        associated_devices = withAttachments ? new object[] { new { certificate = "PTB 01 ATEX 1001", description = "Gland" } } : [],
        sections = new[]
        {
            Section(1, "equipment_data", Field(1, "tag_no", "text", $"JB-{sheet.DossierId}"), Field(2, "area", "text", sheet.Area)),
            Section(2, "iqs", subsections: [Section(1, "ex_group_d", Field(101, "101", "checkItem", "OK"))]),
            Section(999, "sign_off", Field(0, "inspector", "signature", ""))
        }
    };

    /// <summary>
    /// Overload for sections without subsections; it passes an empty subsection array.
    /// </summary>
    private static object Section(int itemNo, string fieldName, params object[] fields) => Section(itemNo, fieldName, [], fields);

    /// <summary>
    /// Subsections go into "sections", which gives the nesting iqs &gt; ex_group_d &gt; field 101.
    /// </summary>
    private static object Section(int itemNo, string fieldName, object[] subsections, params object[] fields) => new
    {
        item_no = itemNo, field_name = fieldName, name = fieldName, fields_history = new { }, fields, sections = subsections
    };

    private static object Field(int itemNo, string fieldName, string inputType, string value) => new
    {
        item_no = itemNo, field_name = fieldName, name = fieldName, input_type = inputType, value, value_history = new { }, comment_history = new { }, dropdown_value_history = new { }
    };

    private static void Add(ZipArchive zip, string name, string content)
    {
        // Disposing the writer flushes the text and closes the entry stream before the next entry
        // is created.
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(content);
    }
}
