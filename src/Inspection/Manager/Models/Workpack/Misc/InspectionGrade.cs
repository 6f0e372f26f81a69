namespace LorraTix.Inspection.Manager.Models.Workpack.Misc;

/// <summary>
/// Single-letter grade codes. ContinuousSupervision uses X, not its initial.
/// </summary>
public static class InspectionGrade
{
    public const string Detailed = "D";
    public const string Close = "C";
    public const string Visual = "V";
    public const string ContinuousSupervision = "X";

    /// <summary>
    /// The name of a grade code, e.g. "D" gives "Detailed"; any other code is returned unchanged.
    /// </summary>
    public static string GetDisplayName(string grade) => grade switch
    {
        Detailed => "Detailed",
        Close => "Close",
        Visual => "Visual",
        ContinuousSupervision => "Continuous Supervision",
        _ => grade
    };
}
