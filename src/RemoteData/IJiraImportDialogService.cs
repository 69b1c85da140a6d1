/*
 * Dialog operations needed during Jira import. It covers renaming a query or a site, asking for
 * confirmation and showing an error with an optional exception, and it raises an Idle event.
 */
using System;
using System.Collections.Generic;
using Wpf.Ui.Common;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    public interface IJiraImportDialogService
    {
        event EventHandler Idle;

        /// <summary>
        /// Gets the other queries along with the one being renamed; the bool result reports the
        /// dialog outcome.
        /// </summary>
        bool ShowQueryRenameWindow(JiraQuery query, IEnumerable<JiraQuery> queries);
        bool ShowSiteRenameWindow(JiraRemoteDataClient site);
        /// <summary>
        /// The button texts and confirm appearance are optional and default to null, leaving the
        /// choice to the implementation.
        /// </summary>
        bool ShowConfirmationWindow(string message, string details, string confirmText = null, string cancelText = null, ControlAppearance? confirmAppearance = null);
        void ShowErrorMessage(string message, Exception e = null);
    }
}
