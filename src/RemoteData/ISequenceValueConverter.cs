/*
 * A WPF value converter that exposes the sequence of inner converters it is made of.
 */
using System.Collections.Generic;
using System.Windows.Data;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface ISequenceValueConverter : IValueConverter
    {
        IEnumerable<IValueConverter>    Sequence { get; }
    }
}
