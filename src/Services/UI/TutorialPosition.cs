/*
 * Placement choices for a tutorial step; the overlay sends each one to script as its lowercase
 * name, e.g. "center".
 */
namespace LorraTix.Services.UI;

public enum TutorialPosition
{
    Top,
    Bottom,
    Left,
    Right,
    Center
}
