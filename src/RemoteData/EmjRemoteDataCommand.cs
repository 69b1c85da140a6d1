/*
 * Commands that can be sent to a remote data client. EnumMember supplies the camel-case literal
 * that a serializer honoring that attribute writes.
 */
using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public enum EmjRemoteDataCommand
    {
        [EnumMember(Value="addCloudConnection")]
        AddCloudConnection,
        [EnumMember(Value="addOnPremisesConnection")]
        AddOnPremisesConnection,
    }
}
