/*
 * Flags a Windows build below 22000, re-reading the OS version on every access.
 */
namespace LorraTix.Helpers;

public static class WindowsVersionHelper
{
    public static bool IsWindows10OrOlder =>
        Environment.OSVersion.Version.Build < 22000;
}
