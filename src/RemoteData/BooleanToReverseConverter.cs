/*
 * Inverts a boolean for WPF bindings in both directions. It also acts as its own markup extension,
 * so XAML can use it inline without a resource entry.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [ValueConversion(typeof(bool), typeof(bool))]
    public class BooleanToReverseConverter : MarkupExtension, IValueConverter
    {
        #region Public Method
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The lifted negation keeps a null value null, and the ?? then turns it into true. A
            // non-null value that is not a bool throws on the cast. For example, true gives false
            // and null gives true.
            return !(bool?)value ?? true;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unlike Convert, null or any non-bool value yields null here rather than throwing or
            // defaulting to true.
            return !(value as bool?);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
        #endregion // Public Method
    }
}
