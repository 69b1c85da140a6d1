using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Markup;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    //========================================================================================

    /// <summary>   Jira topic field converter. </summary>
    [ValueConversion(typeof(TopicField), typeof(bool))]
    public class JiraTopicFieldConverter : MarkupExtension, IValueConverter
    {
        //----------------------------------------------------------------------------

        /// <summary>   Gets the names. </summary>
        /// <value> A dictionary of names. </value>
        private static Dictionary<TopicField, string> TopicFieldNames { get; } = new Dictionary<TopicField, string>
        {
            { TopicField.Text, Properties.Resources.JiraTopicText },
            { TopicField.Tag, Properties.Resources.JiraTopicTag },
            { TopicField.Icon, Properties.Resources.JiraTopicIcon },
            { TopicField.Hyperlink, Properties.Resources.JiraTopicHyperlink },
            { TopicField.PropertyText, Properties.Resources.JiraTopicPropertyText },
            { TopicField.PropertyDate, Properties.Resources.JiraTopicPropertyDate },
            { TopicField.PropertyDateTime, Properties.Resources.JiraTopicPropertyDateTime },
            { TopicField.PropertyNumber, Properties.Resources.JiraTopicPropertyNumber },
            { TopicField.Priority, Properties.Resources.JiraTopicPriority },
            { TopicField.StartDate, Properties.Resources.JiraTopicStartDate },
            { TopicField.DueDate, Properties.Resources.JiraTopicDueDate },
            { TopicField.Resource, Properties.Resources.JiraTopicResource },
            { TopicField.Notes, Properties.Resources.JiraTopicNotes },
            { TopicField.Comments, Properties.Resources.JiraTopicComments },
        };

        //----------------------------------------------------------------------------

        /// <summary>   Converts a field to a string. </summary>
        /// <param name="field">    The field. </param>
        /// <returns>   Field as a string. </returns>
        public static string Convert(TopicField field)
        {
            // TryGetValue sets result to null when the field has no entry, so an unmapped field
            // yields null here, not the empty string assigned above.
            var result = string.Empty;
            // Lookup only; the display names come from the localized resources, so the returned
            // text follows the current UI culture.
            TopicFieldNames.TryGetValue(field, out result);
            return result;
        }

        //----------------------------------------------------------------------------
        //  IValueConverter implementations
        //----------------------------------------------------------------------------

        /// <summary>   Convert a value. </summary>
        /// <param name="value">        The value to convert. </param>
        /// <param name="targetType">   Type of the target. </param>
        /// <param name="parameter">    The parameter. </param>
        /// <param name="culture">      The culture to use. </param>
        /// <returns>   The converted value. </returns>
        public virtual object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            var result = string.Empty;

            // Any value that is not a TopicField, including null, falls through and produces the
            // empty string.
            if (value is TopicField topicField)
            {
                result = Convert(topicField);
            }

            return result;
        }

        /// <summary>   Convert a back. </summary>
        /// <exception cref="System.InvalidCastException">  Thrown when an object cannot be cast
        ///                                                 to a required type. </exception>
        /// <param name="value">        The value to convert. </param>
        /// <param name="targetType">   Type of the target. </param>
        /// <param name="parameter">    The parameter. </param>
        /// <param name="culture">      The culture to use. </param>
        /// <returns>   A value. </returns>
        public virtual object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            // Matches by exact display text, so the reverse lookup depends on every resource
            // string being distinct; with duplicates the first entry in enumeration order wins.
            var index = TopicFieldNames.FindIndex(kvp => kvp.Value == (string)value);
            // Unrecognized text, including null or an empty string, maps back to TopicField.Text
            // rather than failing the binding.
            return (index >= 0) ? TopicFieldNames.ElementAt(index).Key : TopicField.Text;
        }

        //----------------------------------------------------------------------------
        //  MarkupExtension overrides
        //----------------------------------------------------------------------------

        /// <summary>   When implemented in a derived class, returns an object that is provided as the value of the target property for this markup extension. </summary>
        /// <param name="serviceProvider">  A service provider helper that can provide services for
        ///                                 the markup extension. </param>
        /// <returns>   The object value to set on the property where the extension is applied. </returns>
        public override object ProvideValue(System.IServiceProvider serviceProvider)
        {
            // The converter is its own markup extension, so XAML can use it inline without
            // declaring a resource.
            return this;
        }
    }
    //========================================================================================
}
