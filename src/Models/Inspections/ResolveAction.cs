namespace LorraTix.Models.Inspections;

/// <summary>
/// Indicates the action taken by the user when they could not be resolved.
/// </summary>
public enum ResolveAction
{
    /// <summary>
    /// No change was made by user, user literally just quits
    /// </summary>
    Unchanged,
    /// <summary>
    /// Left value as blank.
    /// </summary>
    MakeBlank,
    /// <summary>
    /// Removed usage from the component in the checksheet.
    /// </summary>
    Remove,
    /// <summary>
    /// Represents an option reserved for indicating that the issue is not currently resolved.
    /// </summary>
    NotResolved
}
