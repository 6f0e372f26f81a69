/*
 * Holds one inspection question template and turns its raw prefill JSON into a plain list of
 * strings.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data;
using System.Text.Json;

public class InspectionQuestion
{

    public const string Filename = "iqs.json";
    public Guid Id { get; set; }
    public int IqsId { get; set; }
    public int InspectionsId { get; set; }
    public int ProjectId { get; set; }
    public int TemplateRev { get; set; }
    public int ItemNo { get; set; }
    public string Inspection { get; set; } = "";
    public string InspGrade { get; set; } = "";
    public string Segment { get; set; } = "";
    public int DustGas { get; set; }
    public int ProtD { get; set; }
    public int ProtE { get; set; }
    public int ProtNr { get; set; }
    public int ProtN { get; set; }
    public int ProtI { get; set; }
    public int ProtM { get; set; }
    public int ProtT { get; set; }
    public int ProtDip { get; set; }
    public int ProtP { get; set; }
    public string ExGroup { get; set; }
    public string ExGroupLabel { get; set; }
    /// <summary>
    /// Raw JSON text: an array whose entries are strings or objects carrying a "t" property.
    /// </summary>
    public string Prefill { get; set; } = "";
    //converted when the database is queried
    public List<string> Prefills { get; set; } = new List<string>();
    /// <summary>
    /// Fills Prefills from Prefill. For example, ["a", {"t":"b"}, 5] gives ["a","b"]. Entries of
    /// any other kind, and objects without "t", are skipped.
    /// </summary>
    public void ParsePrefills()
    {
        // A null or empty Prefill clears the list instead of being parsed.
        if (string.IsNullOrEmpty(Prefill))
        {
            Prefills = new List<string>();
            return;
        }

        // Prefill must be valid JSON with an array at its root, or parsing or enumerating it
        // throws.
        using var doc = JsonDocument.Parse(Prefill);
        var list = new List<string>();

        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // parse each array entry as a string, to also be backwards compatible when the prefills 
            // were stored as strings and not objects
            if (el.ValueKind == JsonValueKind.String)
            {
                list.Add(el.GetString() ?? "");
            }
            else if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty("t", out var t))
            {
                list.Add(t.GetString() ?? "");
            }
        }

        // The list is assigned only after a full pass, so a throw partway through leaves the
        // previous Prefills in place.
        Prefills = list;
    }

    public int PriorityZ0 { get; set; }
    public int PriorityZ1 { get; set; }
    public int PriorityZ2 { get; set; }
}

/// <summary>
/// The string identifiers used for field input kinds.
/// </summary>
public static class InputType
{
    public const string TextInput = "text";
    public const string Dropdown = "dropdown";
    public const string ProtectionType = "protection-type";
    public const string CheckItem = "checkItem";
    public const string Signature = "signature";
    public const string AdditionalItem = "additional-item";
    public const string Review = "review";

    /// <summary>
    /// Signature and Review are the input kinds listed as keeping no history.
    /// </summary>
    public static readonly string[] NoHistoryTypes = { Signature, Review };
}
