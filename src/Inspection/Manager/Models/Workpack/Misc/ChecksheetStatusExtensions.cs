using System.ComponentModel.DataAnnotations;
using System.Reflection;
using System.Text.Json.Serialization;
using LorraTix.Inspection.Manager.Extensions;

namespace LorraTix.Inspection.Manager.Models.Workpack.Misc;

public static class ChecksheetStatusExtensions
{

    /// <summary>
    /// Reads the ColorCode attribute on the enum member. It throws IndexOutOfRangeException if the
    /// member lacks the attribute or the value is not a defined member.
    /// </summary>
    public static string GetColorCode(this ChecksheetStatus status)
    {
        MemberInfo[] memberInfo = typeof(ChecksheetStatus).GetMember(status.ToString());
        return ((ColorCodeAttribute)memberInfo[0].GetCustomAttributes(typeof(ColorCodeAttribute), false)[0]).ColorCode;
    }

    /// <summary>
    /// Moves one step forward. ApprovalCompleted and any undefined value wrap to NotStarted, e.g.
    /// ApprovalInProgress → ApprovalCompleted → NotStarted.
    /// </summary>
    public static ChecksheetStatus Rotate(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.NotStarted => Misc.ChecksheetStatus.InProgress,
            ChecksheetStatus.InProgress => Misc.ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => Misc.ChecksheetStatus.ReviewInProgress,
            ChecksheetStatus.ReviewInProgress => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => Misc.ChecksheetStatus.ApprovalInProgress,
            ChecksheetStatus.ApprovalInProgress => Misc.ChecksheetStatus.ApprovalCompleted,
            _ => Misc.ChecksheetStatus.NotStarted
        };
    }

    /// <summary>
    /// Jumps to the next finished stage: Completed, then ReviewCompleted, then ApprovalCompleted.
    /// ApprovalCompleted and undefined values return to Completed, so repeated calls cycle.
    /// </summary>
    public static ChecksheetStatus RotateComplete(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.NotStarted => Misc.ChecksheetStatus.Completed,
            ChecksheetStatus.InProgress => Misc.ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewInProgress => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => Misc.ChecksheetStatus.ApprovalCompleted,
            ChecksheetStatus.ApprovalInProgress => Misc.ChecksheetStatus.ApprovalCompleted,
            _ => Misc.ChecksheetStatus.Completed
        };
    }

    /// <summary>
    /// Falls back to the previous finished stage. Completed, InProgress, NotStarted and undefined
    /// values all land on InProgress.
    /// </summary>
    public static ChecksheetStatus RotateReverseComplete(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.ApprovalCompleted => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ApprovalInProgress => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => Misc.ChecksheetStatus.Completed,
            ChecksheetStatus.ReviewInProgress => Misc.ChecksheetStatus.Completed,
            _ => Misc.ChecksheetStatus.InProgress
        };
    }

    /// <summary>
    /// Exact inverse of Rotate; NotStarted and undefined values wrap to ApprovalCompleted.
    /// </summary>
    public static ChecksheetStatus RotateReverse(this ChecksheetStatus currentStatus)
    {
        return currentStatus switch
        {
            ChecksheetStatus.ApprovalCompleted => Misc.ChecksheetStatus.ApprovalInProgress,
            ChecksheetStatus.ApprovalInProgress => Misc.ChecksheetStatus.ReviewCompleted,
            ChecksheetStatus.ReviewCompleted => Misc.ChecksheetStatus.ReviewInProgress,
            ChecksheetStatus.ReviewInProgress => Misc.ChecksheetStatus.Completed,
            ChecksheetStatus.Completed => Misc.ChecksheetStatus.InProgress,
            ChecksheetStatus.InProgress => Misc.ChecksheetStatus.NotStarted,
            _ => Misc.ChecksheetStatus.ApprovalCompleted
        };
    }

    /// <summary>
    /// For the seven statuses handled here, IsInspecting, IsCompleted and IsInReview never overlap.
    /// ReviewCompleted counts as completed, not in review.
    /// </summary>
    public static bool IsInspecting(this ChecksheetStatus status)
    {
        return status == Misc.ChecksheetStatus.NotStarted || status == Misc.ChecksheetStatus.InProgress;
    }

    public static bool IsCompleted(this ChecksheetStatus status)
    {
        return status == Misc.ChecksheetStatus.Completed || 
               status == Misc.ChecksheetStatus.ReviewCompleted ||
               status == ChecksheetStatus.ApprovalCompleted;
    }

    public static bool IsInReview(this ChecksheetStatus status)
    {
        return status == Misc.ChecksheetStatus.ReviewInProgress || status == Misc.ChecksheetStatus.ApprovalInProgress;
    }
}
