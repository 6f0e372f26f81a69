namespace LorraTix.Constants;

/// <summary>
/// Glyph code points. Solid and Regular are font family names, and each glyph needs the family
/// noted beside it.
/// </summary>
public static class FA
{
    public const string Solid = "FASolid";
    public const string Regular = "FARegular";

    // Font Awesome 6 Unicode characters
    public const string Bolt = "\uF0E7";        // fa-bolt (Solid)
    public const string BoltSlash = "\uE0B8";   // fa-bolt-slash (Solid)
    public const string CameraRotate = "\uE0D8"; // fa-camera-rotate (Solid)
    public const string Flashlight = "\uF8B8";   // fa-flashlight (Solid)
    public const string Lightbulb = "\uF0EB";    // fa-lightbulb (Solid)
    public const string Moon = "\uF186";         // fa-moon (Solid)
    public const string SunBright = "\uE28F";    // fa-sun-bright (Solid)
    public const string TrashCan = "\uF2ED";     // fa-trash-can (Solid)
    public const string Xmark = "\uF00D";        // fa-xmark (Solid)
}
