/*
 * Shows or collapses an element depending on whether its bound value is null. Both directions are
 * handed to a SequenceConverter built in the constructor, which holds the null test and the
 * boolean-to-visibility mapping. Like the other converters here, it returns itself as a markup
 * extension for inline XAML use.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Collections.Generic;


namespace Elnerex.Wildcat.RestClient.RemoteData
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public class HasValueToVisibilityConverter : MarkupExtension, IValueConverter
    {
        #region Constructors
        public HasValueToVisibilityConverter()
        {
            // HasValueConverter is listed first and accepts any object, reducing it to a null
            // test. The local BooleanToVisibilityConverter, listed second, handles the visibility
            // mapping.
            Impl = new SequenceConverter
            {
                Sequence = new List<IValueConverter>
                {
                    new HasValueConverter(),
                    new BooleanToVisibilityConverter()
                }
            };
        }
        #endregion // Constructors

        #region Public Methods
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

        /// <summary>
        /// Set once in the constructor. It is protected and settable so a derived class can swap
        /// the sequence.
        /// </summary>
        protected SequenceConverter Impl { get; set; }
        #endregion // Public Methods
    }
}
