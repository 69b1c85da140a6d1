/*
 * Checks the Jira source type held by RemoteDataSourceTypesRegistry.Instance under c_typeUri: its
 * derived URIs, command and feedback names, two PNG images and a compiled resource dictionary. It
 * also checks that its ClientType can be built through Activator from either a
 * RemoteDataSiteInformation or a settings JObject. The client tests trace how Id and the per-site
 * URIs follow from the site id or the saved resource id. They also check that settings whose
 * resource is not an object still give a client, with an empty Id and no login.
 */
using System;
using System.IO;
using System.Linq;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.Wildcat.RestClient.RemoteData;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    /// <summary>
    /// The host's first steps: finding the Jira source type in the registry, and making a client
    /// from a site's information or from the settings it saved.
    /// </summary>
    public class JiraClientTests
    {
        private const string c_typeUri = "http://www.elnerex.com/MindManager/MmJira/2021/";

        /// <summary>
        /// Evaluated on every access rather than cached, so each test reads the registry afresh.
        /// </summary>
        private static IRemoteDataSourceType JiraType => RemoteDataSourceTypesRegistry.Instance.ClientTypes[c_typeUri];

        /// <summary>
        /// Activator picks the constructor by the runtime type of the single argument: a
        /// RemoteDataSiteInformation in one test, a JObject in the others.
        /// </summary>
        private static IRemoteDataClient CreateClient(object argument) =>
            (IRemoteDataClient)Activator.CreateInstance(JiraType.ClientType, argument);

        [Fact]
        public void RegistryHoldsTheJiraSourceType()
        {
            var type = JiraType;

            Assert.Equal(c_typeUri, type.TypeUri);
            // The sub-URIs are plain concatenation with no separator added, which works because
            // c_typeUri already ends with a slash.
            Assert.Equal(c_typeUri + "Query", type.QueryUri);
            Assert.Equal(c_typeUri + "Item", type.ItemUri);
            Assert.Equal(c_typeUri + "Relationship", type.RelationshipUri);
            Assert.Equal("Jira", type.Name);
            Assert.Equal(typeof(JiraRemoteDataClient), type.ClientType);

            Assert.Equal(Resources.JiraAddCloudConnectionCommand, type.GetCommandName(EmjRemoteDataCommand.AddCloudConnection));
            Assert.Equal(Resources.JiraAddDataCenterConnectionCommand, type.GetCommandName(EmjRemoteDataCommand.AddOnPremisesConnection));
            // Guards against both sides of the command-name check being empty resource strings,
            // which would let that check pass without proving anything.
            Assert.False(string.IsNullOrEmpty(Resources.JiraAddCloudConnectionCommand));
            Assert.Equal("Cloud", type.GetFeedbackName(EmjRemoteConnectionType.Cloud));
            Assert.Equal("Data Center", type.GetFeedbackName(EmjRemoteConnectionType.OnPremises));

            foreach (var stream in new[] { type.ImageStream, type.BigImageStream })
            {
                // Disposing inside the loop closes each stream even when an assertion on it fails.
                using (stream)
                {
                    var header = new byte[8];
                    // A short read fails here before any bytes are compared; the eight expected
                    // bytes are the PNG file signature.
                    Assert.Equal(8, stream.Read(header, 0, 8));
                    Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A }, header);
                }
            }

            // The default site image is read from the dictionary at this pack address.
            var bamlResources = new System.Resources.ResourceManager("Elnerex.Wildcat.RestClient.g", typeof(JiraRemoteDataClient).Assembly);
            // ResourceManager.GetStream returns null when no resource has that name, which the
            // NotNull check catches; the name is lowercased and the space is escaped as %20.
            using (var dictionary = bamlResources.GetStream("restclient/remote%20data/jira/ui/jiraimagesdictionary.baml"))
            {
                Assert.NotNull(dictionary);
            }
        }

        [Fact]
        public void ClientFromSiteInformation()
        {
            var site = new RemoteDataSiteInformation
            {
                ConnectionType = EmjRemoteConnectionType.OnPremises,
                SiteId = "c2l0ZQ",
                SiteUri = new Uri("https://jira.example.test/jira/"),
            };

            var client = CreateClient(site);

            Assert.Equal("c2l0ZQ", client.Id);
            Assert.Equal(EmjRemoteConnectionType.OnPremises, client.SiteInformation.ConnectionType);
            Assert.Equal("c2l0ZQ", client.SiteInformation.SiteId);
            Assert.Equal(site.SiteUri, client.SiteInformation.SiteUri);
            // Each per-site URI is the type URI, the site id, a slash and a suffix; with site id
            // c2l0ZQ the property URI is c_typeUri + "c2l0ZQ/Property".
            Assert.Equal(c_typeUri + "c2l0ZQ/Property", client.PropertyUri);
            Assert.Equal(c_typeUri + "c2l0ZQ/Resources", client.ResourceUri);
            Assert.Equal(c_typeUri + "c2l0ZQ/Tag", client.TagUri);
            Assert.Equal(c_typeUri + "c2l0ZQ/Icon", client.IconUri);
            // Built from site information alone, the client has no tokens and must start signed
            // out.
            Assert.False(client.IsLoggedIn);
        }

        [Fact]
        public void ClientFromSavedSettings()
        {
            // A Cloud client with a Resource and Tokens set gives, through Settings, the JSON that
            // the second client is built from.
            var signedIn = new JiraRemoteDataClient(new RemoteDataSiteInformation { ConnectionType = EmjRemoteConnectionType.Cloud })
            {
                Resource = new JiraResource
                {
                    ConnectionType = EmjRemoteConnectionType.Cloud,
                    Id = "1324a887-45db-1bf4-1e99-ef0ff456d421",
                    Name = "Team site",
                    Url = "https://team.example.test/",
                },
            };
            // The tokens come from an auth-style reply whose expiry is an hour ahead, and the
            // restored client below must count as logged in.
            signedIn.Tokens = JiraTokens.CreateTokensFromAuthResponce(new JObject
            {
                { "access_token", "access-1" },
                { "refresh_token", "refresh-1" },
                { "expires_in", 3600 },
            });

            // The host keeps only the JSON text between runs.
            var saved = JObject.Parse(signedIn.Settings.ToString());
            var client = CreateClient(saved);

            // Id and Name must come from the saved Resource, since the site information the first
            // client was built with had neither.
            Assert.Equal("1324a887-45db-1bf4-1e99-ef0ff456d421", client.Id);
            Assert.Equal("Team site", client.Name);
            Assert.Equal(EmjRemoteConnectionType.Cloud, client.SiteInformation.ConnectionType);
            Assert.Equal(new Uri("https://team.example.test/"), client.SiteInformation.SiteUri);
            Assert.Equal(c_typeUri + "1324a887-45db-1bf4-1e99-ef0ff456d421/Property", client.PropertyUri);
            Assert.True(client.IsLoggedIn);
            Assert.Equal("refresh-1", ((JiraRemoteDataClient)client).Tokens.RefreshToken);
        }

        [Fact]
        public void BrokenSettingsGiveAClientWithoutSite()
        {
            // The resource key holds a string where an object is expected; the constructor must
            // not throw and must leave Id as string.Empty rather than null.
            var client = CreateClient(new JObject { { "resource", "not an object" } });

            Assert.Equal(string.Empty, client.Id);
            Assert.False(client.IsLoggedIn);
        }
    }
}
