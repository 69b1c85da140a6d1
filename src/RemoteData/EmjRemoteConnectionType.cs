/*
 * Kinds of remote connection. Their EnumMember values give the names used in serialized output.
 */
using System.Runtime.Serialization;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public enum EmjRemoteConnectionType
    {
        [EnumMember(Value="cloud")]
        Cloud,
        [EnumMember(Value="onPremises")]
        OnPremises,
    }
}
