/*
 * Helpers over ChecksheetStatus: a colour lookup read from a ColorCode attribute on each enum
 * member, four functions that step a status forward or back, and three predicates that group
 * statuses. The stages run NotStarted, InProgress, Completed, ReviewInProgress, ReviewCompleted,
 * ApprovalInProgress, ApprovalCompleted, and the step functions wrap around at the ends.
 */
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Serialization;
using LorraTix.Inspection.Manager.Extensions;

namespace LorraTix.Inspection.Manager.Models.Workpack.Misc;

public static class ChecksheetStatusExtensions
{

    /// <summary>
    /// Finds the enum member by name through reflection and takes its first ColorCodeAttribute. A
    /// member without that attribute, or a value that is not a named member, makes the array index
    /// throw.
    /// </summary>
    public static string GetColorCode(this ChecksheetStatus status)
    {
        MemberInfo[] memberInfo = typeof(ChecksheetStatus).GetMember(status.ToString());
        return ((ColorCodeAttribute)memberInfo[0].GetCustomAttributes(typeof(ColorCodeAttribute), false)[0]).ColorCode;
    }

    /// <summary>
    /// Moves one stage forward. ApprovalCompleted, and any other unlisted value, falls to the
    /// default and wraps to NotStarted.
    /// </summary>
    public static ChecksheetStatus Rotate(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.NotStarted => ChecksheetStatus.InProgress,
            ChecksheetStatus.InProgress => ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => ChecksheetStatus.ReviewInProgress,
            ChecksheetStatus.ReviewInProgress => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => ChecksheetStatus.ApprovalInProgress,
            ChecksheetStatus.ApprovalInProgress => ChecksheetStatus.ApprovalCompleted,
            _ => ChecksheetStatus.NotStarted
        };
    }

    /// <summary>
    /// Jumps to the next completed stage: NotStarted and InProgress go to Completed, review stages
    /// go to ReviewCompleted, and approval stages go to ApprovalCompleted. ApprovalCompleted falls
    /// to the default and returns Completed, so repeated calls cycle through Completed,
    /// ReviewCompleted and ApprovalCompleted.
    /// </summary>
    public static ChecksheetStatus RotateComplete(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.NotStarted => ChecksheetStatus.Completed,
            ChecksheetStatus.InProgress => ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewInProgress => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => ChecksheetStatus.ApprovalCompleted,
            ChecksheetStatus.ApprovalInProgress => ChecksheetStatus.ApprovalCompleted,
            _ => ChecksheetStatus.Completed
        };
    }

    /// <summary>
    /// The reverse jump: approval stages drop to ReviewCompleted and review stages drop to
    /// Completed. Everything else, including Completed and NotStarted, lands on InProgress.
    /// </summary>
    public static ChecksheetStatus RotateReverseComplete(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.ApprovalCompleted => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ApprovalInProgress => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => ChecksheetStatus.Completed,
            ChecksheetStatus.ReviewInProgress => ChecksheetStatus.Completed,
            _ => ChecksheetStatus.InProgress
        };
    }

    /// <summary>
    /// Moves one stage back, mirroring Rotate. NotStarted falls to the default and wraps to
    /// ApprovalCompleted.
    /// </summary>
    public static ChecksheetStatus RotateReverse(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.ApprovalCompleted => ChecksheetStatus.ApprovalInProgress,
            ChecksheetStatus.ApprovalInProgress => ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => ChecksheetStatus.ReviewInProgress,
            ChecksheetStatus.ReviewInProgress => ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => ChecksheetStatus.InProgress,
            ChecksheetStatus.InProgress => ChecksheetStatus.NotStarted,
            _ => ChecksheetStatus.ApprovalCompleted
        };
    }

    public static bool IsInspecting(this ChecksheetStatus status)
    {
        return status == ChecksheetStatus.NotStarted || status == ChecksheetStatus.InProgress;
    }

    /// <summary>
    /// All three completed stages count here, so a true result does not say whether review or
    /// approval has taken place.
    /// </summary>
    public static bool IsCompleted(this ChecksheetStatus status)
    {
        return status == ChecksheetStatus.Completed || 
               status == ChecksheetStatus.ReviewCompleted ||
               status == ChecksheetStatus.ApprovalCompleted;
    }

    /// <summary>
    /// ApprovalInProgress also counts as in review. Together, the three predicates cover the seven
    /// stages named here, each exactly once.
    /// </summary>
    public static bool IsInReview(this ChecksheetStatus status)
    {
        return status == ChecksheetStatus.ReviewInProgress || status == ChecksheetStatus.ApprovalInProgress;
    }
}
