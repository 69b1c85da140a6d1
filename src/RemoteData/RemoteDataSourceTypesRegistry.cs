/*
 * A single process-wide registry of remote data source types, keyed by each type's URI. It is
 * filled once when the instance is created, with the Jira source type, and is exposed only as a
 * read-only dictionary.
 */
using System.Collections.Generic;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public class RemoteDataSourceTypesRegistry
    {
        public static RemoteDataSourceTypesRegistry Instance { get; } = new RemoteDataSourceTypesRegistry();

        private Dictionary<string, IRemoteDataSourceType> m_typesDicrionary = new Dictionary<string, IRemoteDataSourceType>();

        private RemoteDataSourceTypesRegistry()
        {
            AddSourceType(new JiraRemoteDataSourceType());
        }

        public IReadOnlyDictionary<string, IRemoteDataSourceType> ClientTypes => m_typesDicrionary;

        private void AddSourceType(IRemoteDataSourceType sourceType)
        {
            // Dictionary.Add throws on a duplicate key, so each type URI can be registered only
            // once.
            m_typesDicrionary.Add(sourceType.TypeUri, sourceType);
        }
    }
}
