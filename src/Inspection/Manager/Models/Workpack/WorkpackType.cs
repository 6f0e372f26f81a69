/*
 * Workpack category names as strings, with Default naming one of them.
 */
namespace LorraTix.Inspection.Manager.Models.Workpack;

public static class WorkpackType
{
    /// <summary>
    /// Constants may refer to one declared later, so Default resolves to "Regular".
    /// </summary>
    public const string Default = Regular;

    // work pack categories/stages
    public const string Regular = "Regular";
    public const string Transfer = "Transfer";
    public const string Backup = "Backup";
}
