/*
 * Exposes the framework's BooleanToVisibilityConverter as a markup extension, so XAML can write it
 * inline instead of declaring a resource. Both directions are forwarded unchanged to the wrapped
 * framework converter.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BooleanToVisibilityConverter : MarkupExtension, IValueConverter
    {
        /// <summary>
        /// The framework converter maps true to Visible and false to Collapsed. On the way back it
        /// maps Visible to true.
        /// </summary>
        protected System.Windows.Controls.BooleanToVisibilityConverter Impl { get; set; } = new System.Windows.Controls.BooleanToVisibilityConverter();

        #region Public Method
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Impl.Convert(value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Impl.ConvertBack(value, targetType, parameter, culture);
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
        #endregion // Public Method
    }
}
