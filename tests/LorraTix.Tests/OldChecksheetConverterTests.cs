/*
 * Runs OldChecksheetConverter on a catalog whose checksheet PDF and blank checksheet PDF each
 * carry a transport JSON in a form field named cs_transport. It then checks what the conversion
 * wrote onto the Checksheet and into the header file. WritePdfForm builds those PDFs by hand.
 * TempPaths points every path lookup at a temporary folder, which Dispose removes.
 * ConvertChecksheetAsync must run before CreateHeaderFileAsync.
 */
using System.Text;
using LorraTix.Inspection.Manager.Models.Workpack;
using LorraTix.Inspection.Manager.Models.Workpack.Data;
using LorraTix.Services.IO;
using LorraTix.Services.Workpack;

namespace LorraTix.Tests;

public class OldChecksheetConverterTests : IDisposable
{
    /// <summary>
    /// Equipment fields each with a label and an org value, one field with an empty label, a
    /// sign-off field with only a label, and one associated device; the assertions check each of
    /// these kinds.
    /// </summary>
    private const string Transport = """
        {"equipment_data": {"tag_no": {"label": "Tag No", "org": "P-101"},
                            "is_simple": {"label": "Simple Apparatus", "org": "Y"},
                            "exr_prot": {"label": "Protection", "org": "Ex d IIB T4"},
                            "other_1": {"label": "Gland", "org": "M20"},
                            "other_assoc_eq_details": {"label": "", "org": "2x M20 plugs"}},
         "sign_off": {"inspector": {"label": "Inspector"}},
         "associated_devices": [{"certificate": "PTB 01 ATEX 1001", "model": "JB-4"}]}
        """;

    /// <summary>
    /// A new temporary root per test instance.
    /// </summary>
    private readonly TempPaths _paths = new();

    /// <summary>
    /// Removes the root and everything the converter wrote under it.
    /// </summary>
    public void Dispose() => Directory.Delete(_paths.Root, true);

    [Fact]
    public async Task V4Conversion_BuildsTheChecksheetAndHeaderFromTheTransportFieldOfThePdfForms()
    {
        var catalogId = Guid.NewGuid();
        // Grade starts as CS; the conversion is expected to replace it with X.
        var checksheet = new Checksheet { Id = Guid.NewGuid(), WorkpackId = catalogId, Filename = "cs1.pdf", Grade = "CS" };
        var catalog = new Catalog { Id = catalogId, Checksheets = [checksheet] };
        // The same transport goes into the checksheet's own PDF and into the workpack's blank
        // checksheet PDF.
        WritePdfForm(_paths.GetChecksheetPath(catalogId.ToString(), "cs1.pdf"), "cs_transport", Transport);
        WritePdfForm(_paths.GetChecksheetPdfPath(catalogId), "cs_transport", Transport);
        var question = new InspectionQuestion { Id = Guid.NewGuid(), ItemNo = 101, ExGroup = "d", ExGroupLabel = "Flameproof" };

        // As LoadOldWorkpackService calls it.
        var converter = new OldChecksheetConverter(_paths);
        await converter.ConvertChecksheetAsync(catalog, [question]);
        await converter.CreateHeaderFileAsync(catalog);

        // Flattens all converted fields into one map by name; ToDictionary throws on a repeated
        // name, so the test also requires the field names to be unique.
        var fields = checksheet.Sections!.Where(s => s.Fields != null).SelectMany(s => s.Fields!).ToDictionary(f => f.FieldName);
        Assert.Equal("X", checksheet.Grade);
        Assert.Equal("P-101", fields["tag_no"].InitialValue);
        // The org value Y of is_simple is expected to become the field value 1.
        Assert.Equal("1", fields["is_simple"].Value);
        Assert.Equal(["i"], checksheet.ProtectionType);
        Assert.Equal(("Gland", "M20"), (fields["other_1"].Name, fields["other_1"].InitialValue));
        // A field whose label is empty still keeps its org value as the initial value.
        Assert.Equal("2x M20 plugs", fields["other_assoc_eq_details"].InitialValue);
        Assert.Equal("Inspector", fields["inspector"].Name);
        Assert.Equal("PTB 01 ATEX 1001", Assert.Single(checksheet.AssociatedDevices!).Certificate);
        // The header file written by CreateHeaderFileAsync must include the other_1 label.
        Assert.Contains("\"Gland\"", await File.ReadAllTextAsync(_paths.GetHeaderPath(catalogId)));
    }

    /// <summary>A one-page PDF whose AcroForm holds one text field with that value.</summary>
    internal static void WritePdfForm(string path, string fieldName, string value)
    {
        // Objects 1 to 4 in array order: the catalog with an AcroForm listing field 4, the page
        // tree, one page listing field 4 as its annotation, and the text-field widget. The value
        // is hex-encoded, so quotes, braces and parentheses in the JSON need no PDF escaping.
        string[] objects =
        [
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Annots [4 0 R] >>",
            $"<< /FT /Tx /T ({fieldName}) /V <{Convert.ToHexString(Encoding.ASCII.GetBytes(value))}> /Type /Annot /Subtype /Widget /Rect [0 0 100 20] /P 3 0 R >>"
        ];
        var pdf = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            // Records each object's start offset before writing it, for the xref table; character
            // counts equal byte counts because the file is all ASCII.
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = pdf.Length;
        // Entry 0 is the free head of the list, so four objects give a table of five entries.
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset, generation 00000 and n for in use; every line is 20
        // bytes long.
        offsets.ForEach(offset => pdf.Append($"{offset:D10} 00000 n \n"));
        // startxref holds the xref table's offset, so a reader can find the table from the end of
        // the file.
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
    }

    /// <summary>The app's folder layout (PathService) under a temporary folder instead of the app data folder.</summary>
    private sealed class TempPaths : IPathService
    {
        /// <summary>
        /// Created once per instance under the system temp folder.
        /// </summary>
        public string Root { get; } = Directory.CreateTempSubdirectory("lorratix-").FullName;
        public string GetWorkpackPath(Guid catalogId) => Path.Combine(Root, "Workpacks", catalogId.ToString());
        /// <summary>
        /// Takes the workpack id as a string but builds the same Workpacks/{id} folder as
        /// GetWorkpackPath.
        /// </summary>
        public string GetChecksheetPath(string workpackId, string filename) => Path.Combine(Root, "Workpacks", workpackId, "ics", filename);
        public string GetHeaderPath(Guid workpackId) => Path.Combine(GetWorkpackPath(workpackId), "header.json");
        public string GetTransportJsonPath(Guid workpackId) => Path.Combine(GetWorkpackPath(workpackId), "cs_transport.json");
        public string GetChecksheetPdfPath(Guid workpackId) => Path.Combine(GetWorkpackPath(workpackId), "blank_cs", "cs.pdf");
        public string GetDocumentPath(Guid workpackId, Document doc) => Path.Combine(GetWorkpackPath(workpackId), "other_doc", doc.Filename);
        public string GetPhotoPath(Guid workpackId, Photo photo) => Path.Combine(GetWorkpackPath(workpackId), "photos", photo.Filename);
    }
}
