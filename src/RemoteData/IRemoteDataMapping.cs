/*
 * Ties one remote field ID to the TopicField that receives its value.
 */
namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IRemoteDataMapping
    {
        string FieldId { get; }
        TopicField TopicField { get; }
    }
}
