/*
 * Case helpers for identifiers. For example, "ItemNo" becomes "item_no" with ToSnakeCase and "Item
 * No" with IndentPascalCase.
 */
using System.Text.RegularExpressions;

namespace LorraTix.Inspection.Manager.Extensions;

public static class StringExtensions
{
    public static string ToSnakeCase(this string str)
    {
        return string.Concat(str.Select((x, i) => i > 0 && char.IsUpper(x) ? "_" + x : x.ToString())).ToLower();
    }

    public static string IndentPascalCase(this string input)
    {
        return Regex.Replace(input, @"(\B[A-Z])", @" $1");
    }
}
