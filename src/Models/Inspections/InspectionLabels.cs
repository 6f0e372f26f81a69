/*
 * Holds one shared inspection label string, "General".
 */
namespace LorraTix.Models.Inspections;

public static class InspectionLabels
{
    public const string General = "General";
}
