/*
 * Describes one remote data source type by giving its URIs, client type, display name, command
 * labels, feedback names and icons. It also holds static UI helpers that show error message boxes
 * and format field names. The query, item and relationship URIs are all built from the one base
 * type URI.
 */
using System;
using System.IO;
using System.Windows;
using Elnerex.IO.Utilities;
using Elnerex.UI.WPF;
using Elnerex.Wildcat.RestClient.Properties;
using Elnerex.Wildcat.RestClient.Utils;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    static internal class JiraUIUtilities
    {
        internal static void InitializeUi()
        {
            Appearence.InitializeUi();
        }

        /// <summary>
        /// When an exception is given, its message is passed through the error format resource and
        /// added on a new line after the main message. A null owner shows the box without an owner
        /// window.
        /// </summary>
        internal static void ShowErrorMessage(Window owner, string message, Exception e = null)
        {
            var text = message;
            if (e != null)
            {
                text = String.Join("\n", text, String.Format(Resources.ErrorFormat, e.Message));
            }
            if (owner != null)
                MessageBox.Show(owner, text, Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
            else
                MessageBox.Show(text, Resources.MessageBoxTitle, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>
        /// Only the field id "issuekey" has its name wrapped by the issue key format. Any other id,
        /// null included, returns the name unchanged.
        /// </summary>
        internal static string PrepareFieldNameForUi(string name, string fieldId)
        {
            switch (fieldId)
            {
                case "issuekey":
                    name = String.Format(Resources.JiraIssueKeyNameFormat, name);
                    break;
            }

            return name;
        }
    }

    internal class JiraRemoteDataSourceType : IRemoteDataSourceType
    {
        #region IRemoteDataSourceType

        public string TypeUri => SourceTypeUri;

        /// <summary>
        /// Each URI joins the base type URI with one fixed segment, so changing SourceTypeUri moves
        /// all three.
        /// </summary>
        public string QueryUri => UriPath.Combine(TypeUri, "Query");
        public string ItemUri => UriPath.Combine(TypeUri, "Item");
        public string RelationshipUri => UriPath.Combine(TypeUri, "Relationship");

        public Type ClientType => typeof(JiraRemoteDataClient);

        public string Name => "Jira";

        /// <summary>
        /// Commands other than the two connection commands give an empty string rather than an
        /// error.
        /// </summary>
        public string GetCommandName(EmjRemoteDataCommand remoteDataCommand)
        {
            var name = string.Empty;

            switch (remoteDataCommand)
            {
                case EmjRemoteDataCommand.AddCloudConnection:
                    name = Resources.JiraAddCloudConnectionCommand;
                    break;

                case EmjRemoteDataCommand.AddOnPremisesConnection:
                    name = Resources.JiraAddDataCenterConnectionCommand;
                    break;
            }

            return name;
        }

        /// <summary>
        /// These names are fixed strings, not resources. Any other connection type gives an empty
        /// string.
        /// </summary>
        public string GetFeedbackName(EmjRemoteConnectionType remoteConnectionType)
        {
            var text = String.Empty;

            switch (remoteConnectionType)
            {
                case EmjRemoteConnectionType.Cloud:
                    text = "Cloud";
                    break;

                case EmjRemoteConnectionType.OnPremises:
                    text = "Data Center";
                    break;
            }

            return text;
        }

        /// <summary>
        /// These properties are not cached; each read calls the resource helper again.
        /// </summary>
        public Stream ImageStream => ResoureUtilities.GetEmbeddedResourceStream("JiraSite.png");
        public Stream BigImageStream => ResoureUtilities.GetEmbeddedResourceStream("JiraSiteBig.png");
        #endregion IRemoteDataSourceType

        internal static string SourceTypeUri => "http://www.elnerex.com/MindManager/MmJira/2021/";
        internal static string LicenseProduct => "JIRA";
    }
}
