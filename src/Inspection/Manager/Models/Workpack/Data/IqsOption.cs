/*
 * Holds the single IQS option code "NC" as a shared string constant.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack.Data;

public static class IqsOption
{
    public const string NC = "NC";
}
