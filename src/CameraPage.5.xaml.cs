#pragma warning disable

using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using LorraTix.ViewModels;

namespace LorraTix
{
    public partial class CameraPage : ContentPage, IDisposable
    {
        private sealed partial class ZoomPillTemplate
        {
            internal object LoadDataTemplate()
            {
                var result = new Border();
                var button = new Button();

                result.StrokeThickness = 0;
                result.Padding = new Thickness(0);
                result.WidthRequest = 40;
                result.HeightRequest = 30;

                var background = new MultiBinding
                {
                    Converter = FindConverter("ZoomPillBgConverter"),
                };
                // Sourced from RootGrid, so this path reads the page-level BindingContext rather
                // than this item's ZoomPreset; the converter reruns when either value changes.
                background.Bindings.Add(new Binding("BindingContext.ActiveZoomPill", source: root.FindByName("RootGrid")));
                background.Bindings.Add(new Binding(nameof(ZoomPreset.Label)));
                result.SetBinding(VisualElement.BackgroundColorProperty, background);

                // Radius 15 is half the 30 height, which gives fully round ends.
                result.StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(15) };

                button.SetBinding(Button.TextProperty, new Binding(nameof(ZoomPreset.Label)));
                button.FontSize = 12;
                // Transparent so the Border's bound colour shows through.
                button.BackgroundColor = Colors.Transparent;
                button.Padding = new Thickness(0);
                // Read from the page-level context through RootGrid; the tapped pill's Label is
                // sent as the parameter.
                button.SetBinding(Button.CommandProperty, new Binding("BindingContext.SetZoomPresetCommand", source: root.FindByName("RootGrid")));
                button.SetBinding(Button.CommandParameterProperty, new Binding(nameof(ZoomPreset.Label)));
                button.WidthRequest = 40;
                button.HeightRequest = 30;

                var foreground = new MultiBinding
                {
                    Converter = FindConverter("ZoomPillFgConverter"),
                };
                foreground.Bindings.Add(new Binding("BindingContext.ActiveZoomPill", source: root.FindByName("RootGrid")));
                foreground.Bindings.Add(new Binding(nameof(ZoomPreset.Label)));
                button.SetBinding(Button.TextColorProperty, foreground);

                result.Content = button;
                return result;
            }

            private IMultiValueConverter FindConverter(string key)
            {
                // Page resources take precedence. The result is null if neither dictionary has the
                // key, and a value that is not a converter throws on the cast.
                if (root.Resources.TryGetValue(key, out var value)
                    || Application.Current?.Resources.TryGetValue(key, out value) == true)
                {
                    return (IMultiValueConverter)value;
                }

                return null;
            }
        }
    }
}
