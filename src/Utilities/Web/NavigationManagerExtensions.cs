using System.ComponentModel;
using System.Web;
using Microsoft.AspNetCore.Components;

namespace LorraTix.Utilities.Web;

public static class NavigationManagerExtensions
{
    /// <summary>
    /// Reads the query parameter <paramref name="key"/> of the current address. False, with the
    /// default value, when it is absent or cannot be read as <typeparamref name="T"/>.
    /// </summary>
    public static bool TryGetQueryString<T>(this NavigationManager navigationManager, string key, out T value)
    {
        var text = HttpUtility.ParseQueryString(navigationManager.ToAbsoluteUri(navigationManager.Uri).Query)[key];
        if (text != null)
        {
            try
            {
                value = (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromInvariantString(text)!;
                return true;
            }
            catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException) { }
        }

        value = default!;
        return false;
    }
}
