// Stand-in for Telerik UI for Blazor: the FontIcon enum and TelerikFontIcon. No icon font is
// served, so an icon renders as a span holding a readable glyph, with the k-i- class of its name.
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Telerik.FontIcons;

namespace Telerik.FontIcons
{
    /// <summary>
    /// The names the project uses. It also casts the numbers 138, 141, 196, 198, 233 and 552,
    /// which have no name here; Icons.Glyph draws them after how the project uses them.
    /// </summary>
    public enum FontIcon
    {
        ArrowLeft = 1, ArrowRight, ArrowRotateCw, Camera, Check, CheckboxChecked, ChevronDown,
        ChevronLeft, ChevronRight, Circle, Columns, EyeSlash, File, Image, Menu, Minus, Paperclip,
        Plus, QuestionCircle, Save, Share, Trash, Undo, X, ZoomIn, ZoomOut
    }
}

namespace Telerik.Blazor.Components
{
    public class TelerikFontIcon : ComponentBase
    {
        [Parameter] public FontIcon? Icon { get; set; }
        [Parameter] public string? Class { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder) => Icons.Render(builder, 0, Icon, Class ?? "");
    }

    internal static class Icons
    {
        private static readonly Dictionary<FontIcon, string> Glyphs = new()
        {
            [FontIcon.ArrowLeft] = "←", [FontIcon.ArrowRight] = "→", [FontIcon.ArrowRotateCw] = "↻",
            [FontIcon.Camera] = "◉", [FontIcon.Check] = "✓", [FontIcon.CheckboxChecked] = "☑",
            [FontIcon.ChevronDown] = "▾", [FontIcon.ChevronLeft] = "‹", [FontIcon.ChevronRight] = "›",
            [FontIcon.Circle] = "●", [FontIcon.Columns] = "▥", [FontIcon.EyeSlash] = "⊘",
            [FontIcon.File] = "▤", [FontIcon.Image] = "▨", [FontIcon.Menu] = "☰", [FontIcon.Minus] = "−",
            [FontIcon.Paperclip] = "⌇", [FontIcon.Plus] = "+", [FontIcon.QuestionCircle] = "?",
            [FontIcon.Save] = "⇩", [FontIcon.Share] = "⇗", [FontIcon.Trash] = "⌫", [FontIcon.Undo] = "↶",
            [FontIcon.X] = "✕", [FontIcon.ZoomIn] = "⊕", [FontIcon.ZoomOut] = "⊖",
            // Unnamed numbers, drawn after their use: sign/review actions, attach, QR upload,
            // saved signature, tutorial, file export.
            [(FontIcon)138] = "✎", [(FontIcon)141] = "+", [(FontIcon)196] = "▦",
            [(FontIcon)198] = "✍", [(FontIcon)233] = "?", [(FontIcon)552] = "▤",
        };

        /// <summary>Writes the icon as a span; Icon is a FontIcon, a boxed one, or null for none.</summary>
        public static void Render(RenderTreeBuilder builder, int sequence, object? icon, string extraClass)
        {
            if (icon is null) return;
            var name = icon.ToString()!;
            var kebab = string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? "-" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
            builder.OpenRegion(sequence);
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", $"k-icon k-font-icon k-i-{kebab} {extraClass}".TrimEnd());
            builder.AddAttribute(2, "aria-hidden", "true");
            builder.AddContent(3, icon is FontIcon f && Glyphs.TryGetValue(f, out var glyph) ? glyph : name);
            builder.CloseElement();
            builder.CloseRegion();
        }
    }
}
