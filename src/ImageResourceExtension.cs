/*
 * Resolves a XAML Source string to an image embedded as a resource in this assembly, acting as a
 * XAML markup extension. The non-generic ProvideValue forwards to the generic one, so both XAML
 * paths share the same empty check and resource lookup.
 */
using System.Reflection;
using System.Xml;
using Microsoft.Maui.Controls.Xaml;

namespace LorraTix
{
    /// <summary>
    /// ContentProperty lets XAML pass the resource path as the extension's unnamed argument instead
    /// of writing Source=.
    /// </summary>
    [ContentProperty (nameof(Source))]
    public class ImageResourceExtension: IMarkupExtension<ImageSource>
    {
        public string Source { get; set; }
        public ImageSource ProvideValue(IServiceProvider serviceProvider)
        {
            if (string.IsNullOrEmpty(Source))
            {
                // The line info provider is optional; without it an empty XmlLineInfo is used, so
                // the parse exception can still be thrown.
                IXmlLineInfoProvider xmlLineInfoProvider = (serviceProvider.GetService(typeof(IXmlLineInfoProvider)) as IXmlLineInfoProvider);
                IXmlLineInfo xmllineInfo = xmlLineInfoProvider?.XmlLineInfo ?? new XmlLineInfo();
                throw new XamlParseException("ImageResourceExtension requires Source property to be set", xmllineInfo);
            }
            // The resource name is "<assembly name>.<Source>": with Source "Images.logo.png" in
            // assembly LorraTix it becomes "LorraTix.Images.logo.png".
            return ImageSource.FromResource($"{GetType().GetTypeInfo().Assembly.GetName().Name}.{Source}", typeof(ImageResourceExtension).GetTypeInfo().Assembly);
        }
        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
           return ((IMarkupExtension<ImageSource>)this).ProvideValue(serviceProvider);
        }
    }
}
