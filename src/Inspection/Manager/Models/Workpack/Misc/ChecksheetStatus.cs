/*
 * Checksheet states, each tagged with a hex colour through ColorCode; states in progress share an
 * orange and completed states share a green.
 */
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

using LorraTix.Inspection.Manager.Extensions;

namespace LorraTix.Inspection.Manager.Models.Workpack.Misc;

/// <summary>
/// The converter writes an EnumMember value where one is given, e.g. NotStarted as "Not Started";
/// CRIT equals NotStarted, so both are the same value.
/// </summary>
[JsonConverter(typeof(JsonStringEnumMemberConverter))]
public enum ChecksheetStatus
{
    [ColorCode("#404040")]
    [EnumMember(Value = "Not Started")] NotStarted,

    /// <summary>
    /// Second name of the untouched state, NotStarted.
    /// </summary>
    [ColorCode("#404040")]
    [EnumMember(Value = "Not Started")] CRIT = NotStarted,

    /// <summary>
    /// Takes the value 1, because the implicit numbering continues from CRIT, which is 0.
    /// </summary>
    [ColorCode("#d6742a")]
    [EnumMember(Value = "In Progress")] InProgress,

    [ColorCode("#6dac3c")]
    Completed,

    // Review Process
    [ColorCode("#d6742a")] ReviewInProgress,
    [ColorCode("#6dac3c")] ReviewCompleted,

    // Approval Process
    [ColorCode("#d6742a")] ApprovalInProgress,
    [ColorCode("#6dac3c")] ApprovalCompleted
}
