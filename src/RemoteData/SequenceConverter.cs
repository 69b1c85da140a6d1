using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    public class SequenceConverter : ISequenceValueConverter, IValueConverter
    {
        public IEnumerable<IValueConverter> Sequence { get; set; }

        /// <summary>
        /// Feeds each converter's output into the next, in list order; the same target type,
        /// parameter and culture are passed to every step.
        /// </summary>
        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var convertedValue = value;

            // Sequence must be set before use; a null sequence throws here.
            foreach (var converter in Sequence)
            {
                convertedValue = converter.Convert(convertedValue, targetType, parameter, culture);
            }

            return convertedValue;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var convertedValue = value;

            // Walks the chain backwards so each ConvertBack undoes the step that ran last in
            // Convert.
            foreach (var converter in Sequence.Reverse())
            {
                convertedValue = converter.ConvertBack(convertedValue, targetType, parameter, culture);
            }

            return convertedValue;
        }
    }

    //========================================================================================

    /// <summary>   A converter that checks whether a value equals a radio option value. </summary>
    [ValueConversion(typeof(object), typeof(bool))]
    public class RadioToBooleanConverter : MarkupExtension, IValueConverter
    {
        //----------------------------------------------------------------------------

        /// <summary>   Initializes a new instance of the <see cref="RadioToBooleanConverter"/> class. </summary>
        /// <param name="optionValue">  The option value. </param>
        public RadioToBooleanConverter(object optionValue)
        {
            OptionValue = optionValue;
        }

        /// <summary>   Gets the option value. </summary>
        /// <value> The option value. </value>
        public object OptionValue { get; }

        //----------------------------------------------------------------------------

        /// <summary>   Converts a value. </summary>
        /// <param name="value">        The value produced by the binding source. </param>
        /// <param name="targetType">   The type of the binding target property. </param>
        /// <param name="parameter">    The converter parameter to use. </param>
        /// <param name="culture">      The culture to use in the converter. </param>
        /// <returns>   The converted value. </returns>
        public virtual object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Throws if the bound value is null; the comparison uses the bound value's own Equals.
            return value.Equals(OptionValue);
        }

        /// <summary>   Convert back. </summary>
        /// <param name="isChecked">    If the radio button is checked. </param>
        /// <param name="targetType">   The type to convert to. </param>
        /// <param name="parameter">    The parameter to use as an argument to the convert function. </param>
        /// <param name="culture">      The culture for any conversions. </param>
        /// <returns>   The option value if <paramref name="isChecked"/> is true; otherwise Binding.DoNothing. </returns>
        public virtual object ConvertBack(object isChecked, System.Type targetType, object parameter, CultureInfo culture)
        {
            // An unchecked radio button leaves the source unchanged, so only the button being
            // checked writes its option value back.
            return ((bool)isChecked == false) ? System.Windows.Data.Binding.DoNothing : OptionValue;
        }

        /// <summary>   When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension. </summary>
        /// <param name="serviceProvider">  A service provider helper that can provide services for
        ///                                 the markup extension. </param>
        /// <returns>   The object value to set on the property where the extension is applied. </returns>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    //========================================================================================

    [ValueConversion(typeof(object), typeof(bool))]
    public class RadioToReverseBooleanConverter : RadioToBooleanConverter
    {
        //----------------------------------------------------------------------------

        public RadioToReverseBooleanConverter(object optionValue)
            : base(optionValue)
        { }

        //----------------------------------------------------------------------------

        public override object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Inverted match: true for every value except the option value, e.g. option 2 with
            // value 3 gives true.
            return !value.Equals(OptionValue);
        }

        public override object ConvertBack(object isChecked, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Mirror of the base rule: only the transition to false writes the option value back.
            return ((bool)isChecked == true) ? System.Windows.Data.Binding.DoNothing : OptionValue;
        }
    }

    //========================================================================================

    /// <summary>   A converter that maps a radio option value to a visibility. </summary>
    [ValueConversion(typeof(object), typeof(System.Windows.Visibility))]
    public class RadioToVisibilityConverter : MarkupExtension, IValueConverter
    {
        //----------------------------------------------------------------------------
        //  Properties
        //----------------------------------------------------------------------------

        protected SequenceConverter Impl { get; set; } = new SequenceConverter();

        //----------------------------------------------------------------------------

        /// <summary>   Initializes a new instance of the <see cref="RadioToVisibilityConverter"/> class. </summary>
        /// <param name="optionValue">  The option value. </param>
        public RadioToVisibilityConverter(object optionValue)
        {
            // Chains option matching into BooleanToVisibilityConverter, so a matching value shows
            // the element and any other value collapses it.
            Impl = new SequenceConverter
            {
                Sequence = new List<IValueConverter>
                {
                    new RadioToBooleanConverter(optionValue),
                    new BooleanToVisibilityConverter(),
                },
            };
        }

        //----------------------------------------------------------------------------

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return Impl.Convert(value, targetType, parameter, culture);
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            return Impl.ConvertBack(value, targetType, parameter, culture);
        }

        //----------------------------------------------------------------------------

        /// <summary>   When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension. </summary>
        /// <param name="serviceProvider">  A service provider helper that can provide services for
        ///                                 the markup extension. </param>
        /// <returns>   The object value to set on the property where the extension is applied. </returns>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            return this;
        }
    }

    //========================================================================================

    [ValueConversion(typeof(object), typeof(System.Windows.Visibility))]
    public class RadioToReverseVisibilityConverter : RadioToVisibilityConverter
    {
        //----------------------------------------------------------------------------

        public RadioToReverseVisibilityConverter(object optionValue)
            : base(optionValue)
        {
            // Replaces the chain built by the base constructor, so the element is visible for
            // every value except the option value.
            Impl = new SequenceConverter
            {
                Sequence = new List<IValueConverter>
                {
                    new RadioToReverseBooleanConverter(optionValue),
                    new BooleanToVisibilityConverter(),
                },
            };
        }
    }
    //========================================================================================
}
