/*
 * Maps a boolean to the opposite visibility by handing both directions to a SequenceConverter.
 * That converter holds the local inverting converter and the local boolean-to-visibility
 * converter, and it is built once per instance in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class BooleanToReverseVisibilityConverter : MarkupExtension, IValueConverter
    {
        public BooleanToReverseVisibilityConverter()
        {
            // The inverter is listed first and the visibility converter second. Convert and
            // ConvertBack both go through this single instance.
            Impl = new SequenceConverter
            {
                Sequence = new System.Collections.Generic.List<IValueConverter>
                {
                    new BooleanToReverseConverter(),
                    new BooleanToVisibilityConverter()
                }
            };
        }
        #region Public Method
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Impl.Convert(value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return Impl.ConvertBack(value, targetType, parameter, culture);
        }

        /// <summary>
        /// Returns the instance itself. Each inline XAML use creates its own converter, so each use
        /// also gets its own sequence.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }

        /// <summary>
        /// Protected and settable, so a derived class can replace the sequence. Here it is set only
        /// once, in the constructor.
        /// </summary>
        protected SequenceConverter Impl { get; set; }
        #endregion // Public Method

    }
}
