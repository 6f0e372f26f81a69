/*
 * Model for adhd.json: three maps from a string key to lists of UserDefect, Defect and Action
 * records.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.ADHD;

public class Adhd
{
    public const string Filename = "adhd.json";
    public Dictionary<string, List<UserDefect>> UserDefect { get; set; }
    public Dictionary<string, List<Defect>> Defect { get; set; }
    public Dictionary<string, List<Action>> Action { get; set; }
}
