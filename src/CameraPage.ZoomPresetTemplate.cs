/*
 * Builds the item view for a list of zoom presets in code: a rounded pill holding a transparent
 * button labelled with the preset's Label. The pill's background and the button's text colour each
 * come from a multi-binding that pairs the page's ActiveZoomPill with the item's Label through
 * keyed converters, so both colours change when the active preset changes. Tapping runs the page's
 * SetZoomPresetCommand with the Label as parameter.
 */
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using LorraTix.ViewModels;
using Microsoft.Maui.Controls.Shapes;
using Device = Microsoft.Maui.Controls.Device;

namespace LorraTix;

public partial class CameraPage : ContentPage,IDisposable
{
    private sealed partial class ZoomPresetTemplate(CameraPage root)
    {
        internal object LoadDataTemplate()
        {
            var pill = new Border
            {
                StrokeThickness = 0,
                Padding = new Thickness(0),
                WidthRequest = 40,
                HeightRequest = 30,
                StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) }
            };

            var background = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("ZoomPillBgConverter")
            };
            // The source is RootGrid so this path reaches the page's view model; inside the
            // template the item's own binding context is the preset.
            background.Bindings.Add(new Binding("BindingContext.ActiveZoomPill", source: root.RootGrid));
            background.Bindings.Add(new Binding(nameof(ZoomPreset.Label)));
            pill.SetBinding(VisualElement.BackgroundColorProperty, background);

            var button = new Button
            {
                FontSize = 12,
                BackgroundColor = Colors.Transparent,
                Padding = new Thickness(0),
                WidthRequest = 40,
                HeightRequest = 30
            };
            button.SetBinding(Button.TextProperty, new Binding(nameof(ZoomPreset.Label)));
            button.SetBinding(Button.CommandProperty, new Binding("BindingContext.SetZoomPresetCommand", source: root.RootGrid));
            button.SetBinding(Button.CommandParameterProperty, new Binding(nameof(ZoomPreset.Label)));

            var foreground = new MultiBinding
            {
                Converter = (IMultiValueConverter)FindResource("ZoomPillFgConverter")
            };
            foreground.Bindings.Add(new Binding("BindingContext.ActiveZoomPill", source: root.RootGrid));
            foreground.Bindings.Add(new Binding(nameof(ZoomPreset.Label)));
            button.SetBinding(Button.TextColorProperty, foreground);

            pill.Content = button;
            return pill;
        }

        /// <summary>
        /// Looks in the page's resources first, then the application's; returns null when neither
        /// holds the key.
        /// </summary>
        private object FindResource(string key)
        {
            if (root.Resources.TryGetValue(key, out var value))
                return value;
            // If Application.Current is null, value keeps the null left by the failed page lookup.
            Application.Current?.Resources.TryGetValue(key, out value);
            return value;
        }
    }
}
