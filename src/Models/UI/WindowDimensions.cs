namespace LorraTix.Models.UI;

/// <summary>
/// Size of the browser viewport in pixels, as reported by getWindowSize.js.
/// </summary>
public class WindowDimensions
{
    public int Width { get; set; }
    public int Height { get; set; }
}
