/*
 * Attribute that holds a color code string, given when it is applied and read back through
 * ColorCode.
 */
namespace LorraTix.Inspection.Manager.Extensions;

public class ColorCodeAttribute(string colorCode) : Attribute
{
    public string ColorCode { get; } = colorCode;
}
