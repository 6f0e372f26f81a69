using System.Threading;

namespace LorraTix.Services.Workpack;

/// <summary>
/// Tracks one-shot warnings raised while importing a workpack.
/// </summary>
public class WorkpackImportWarningService
{
    /// <summary>
    /// 0 means clear and 1 means flagged; Interlocked keeps reads and writes atomic across threads.
    /// </summary>
    private int _missingAssociatedDeviceCertificates;

    /// <summary>
    /// Marks that the imported workpack contains associated devices without certificate files.
    /// </summary>
    public void FlagMissingAssociatedDeviceCertificates()
    {
        Interlocked.Exchange(ref _missingAssociatedDeviceCertificates, 1);
    }

    /// <summary>
    /// Returns true at most once per flag, clearing the warning for subsequent consumers.
    /// </summary>
    public bool TryConsumeMissingAssociatedDeviceCertificatesWarning()
    {
        // Reading and clearing happen in one step, so several flags before a consume yield one
        // warning, and only one concurrent caller gets true.
        return Interlocked.Exchange(ref _missingAssociatedDeviceCertificates, 0) == 1;
    }
}
