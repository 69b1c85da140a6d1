using System;
using System.IO;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Definition of a kind of remote data source.
    /// </summary>
    public interface IRemoteDataSourceType
    {
        /// <summary>
        /// The URI that uniquely identifies the source type.
        /// </summary>
        string TypeUri { get; }

        /// <summary>
        /// The URI for attributes for describing the
        /// nodes that this data source type can produce.
        /// </summary>
        string QueryUri { get; }

        /// <summary>
        /// The URI for attributes for describing imported items
        /// produced by a node that was produced by this data source type.
        /// </summary>
        string ItemUri { get; }

        /// <summary>
        /// The URI for attributes for describing the relationships
        /// between data nodes that were created from a query data source.
        /// </summary>
        string RelationshipUri { get; }

        /// <summary>
        /// The user-presentable name of this source type.
        /// </summary>
        string Name { get; }

        /// <summary>
        /// An image for this source type. Will usually be a 16x16 icon.
        /// This might return null.
        /// </summary>
        Stream  ImageStream { get; }

        /// <summary>
        /// An image for this source type. Will usually be a 283x48 bitmap.
        /// This might return null.
        /// </summary>
        Stream  BigImageStream { get; }

        /// <summary>
        /// The .NET type of the remote data client that implements this source.
        /// </summary>
        Type    ClientType { get; }

        /// <summary>
        /// Returns the literal name to use in the JSON when sending a command to a remote data client.
        /// </summary>
        /// <param name="remoteDataCommand"></param>
        /// <returns></returns>
        string              GetCommandName(EmjRemoteDataCommand remoteDataCommand);

        /// <summary>
        /// Returns the literal name to use in the JSON when sending feedback about connecting to a remote data client.
        /// </summary>
        /// <param name="remoteConnectionType"></param>
        /// <returns></returns>
        string              GetFeedbackName(EmjRemoteConnectionType remoteConnectionType);
    }
}
