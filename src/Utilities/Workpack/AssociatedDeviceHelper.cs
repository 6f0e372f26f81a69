namespace LorraTix.Utilities.Workpack;

public static class AssociatedDeviceHelper
{
    /// <summary>
    /// The key two certificates are compared by: trimmed and upper-cased, so " ptb 01 " and
    /// "PTB 01" name the same device. Null gives an empty key.
    /// </summary>
    public static string NormalizeCertificate(string? certificate)
        => (certificate ?? "").Trim().ToUpperInvariant();
}
