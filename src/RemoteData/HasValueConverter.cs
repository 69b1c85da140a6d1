/*
 * Reports whether a bound value is non-null, giving a boolean that bindings can use directly. It
 * also serves as the first step of the has-value visibility converter.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [ValueConversion(typeof(object), typeof(bool))]
    public class HasValueConverter : MarkupExtension, IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value != null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Passes the value back unchanged, because a boolean cannot be turned back into the
            // object it was computed from.
            return value;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
