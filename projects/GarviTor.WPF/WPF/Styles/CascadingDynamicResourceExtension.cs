/*
 * Markup extension that resolves a resource key through chains of resources that point at other
 * keys. ProvideValue returns a MultiBinding over the target element and the key. The converter
 * looks the key up from that element and keeps following while the resource found converts to a
 * DynamicResourceExtension, returning the first resource that does not.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace GarviTor.WPF.Styles
{
    public class CascadingDynamicResourceExtension : MarkupExtension
    {
        public object ResourceKey { get; set; }

        public CascadingDynamicResourceExtension()
        {
        }

        public CascadingDynamicResourceExtension(object resourceKey)
        {
            ResourceKey = resourceKey;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // pass both the current FrameworkElement and the key to the converter
            var b = new MultiBinding() { Converter = new CascadingDynamicResourceResolver() };
            // RelativeSource.Self makes values[0] the element the extension is applied to, so
            // lookup starts in that element's resources and walks upward.
            b.Bindings.Add(new Binding { RelativeSource = RelativeSource.Self });
            b.Bindings.Add(new Binding { Source = ResourceKey });
            return b;
        }
    }

    internal class CascadingDynamicResourceResolver : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            var element = (FrameworkElement)values[0];
            var resourceKey = values[1];

            var dynamicResourceExtensionConverter = new ResourceReferenceExpressionConverter();
            // The first lookup is outside the try, so a missing starting key throws out of
            // Convert.
            object resource = element.FindResource(resourceKey);
            DynamicResourceExtension innerResourceExtension;
            while (true)
            {
                try
                {
                    // A plain value makes the conversion or the cast throw, and the catch returns
                    // the last resource found. For example, key A holding a dynamic reference to
                    // B, where B holds a Brush, returns that Brush.
                    innerResourceExtension = (DynamicResourceExtension)
                        dynamicResourceExtensionConverter.ConvertTo(
                            resource, typeof(MarkupExtension));
                    resource = element.FindResource(innerResourceExtension.ResourceKey);
                }
                catch (Exception)
                {
                    return resource;
                }
            }
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
