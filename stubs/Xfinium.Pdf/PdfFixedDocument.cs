// Stand-in for Xfinium.Pdf.PdfFixedDocument and its form (Xfinium.Pdf.Forms): the AcroForm of an
// existing PDF, read with PdfPig. Fields are found by their name; a text field gives its value.
using UglyToad.PdfPig;
using UglyToad.PdfPig.AcroForms.Fields;
using Xfinium.Pdf.Forms;

namespace Xfinium.Pdf
{
    public class PdfFixedDocument
    {
        public PdfFixedDocument(Stream stream)
        {
            using var pdf = PdfDocument.Open(stream);
            var fields = pdf.TryGetForm(out var form) ? form.Fields : [];
            Form = new PdfDocumentForm(fields.Select(field => field is AcroTextField text
                ? new PdfTextBoxField(text.Information.PartialName, text.Value)
                : new PdfField(field.Information.PartialName)));
        }

        public PdfDocumentForm Form { get; }
    }
}

namespace Xfinium.Pdf.Forms
{
    public class PdfDocumentForm(IEnumerable<PdfField> fields)
    {
        public PdfFieldCollection Fields { get; } = new(fields);
    }

    public class PdfFieldCollection(IEnumerable<PdfField> fields)
    {
        private readonly List<PdfField> _fields = fields.ToList();

        /// <summary>The field of that name, or null.</summary>
        public PdfField? this[string name] => _fields.FirstOrDefault(field => field.Name == name);
    }

    public class PdfField(string? name)
    {
        public string? Name { get; } = name;
    }

    public class PdfTextBoxField(string? name, string? text) : PdfField(name)
    {
        public string? Text { get; } = text;
    }
}
