/*
 * Collects the string literals used as Jira JSON property names, REST query parameters and OAuth
 * 2.0 form fields, so request-building and response-parsing code share one spelling. A few entries
 * are defined as RemoteDataConstants values, which ties those Jira keys to the generic remote data
 * keys. The class is static, has only compile-time constants and carries no runtime state.
 */
using System;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    static class JiraApi
    {
        /// <summary>
        /// These are property names read from or written to Jira issue, comment, user and group
        /// JSON.
        /// </summary>
        internal const string Description = "description";
        internal const string Fields = "fields";
        internal const string Id = "id";
        internal const string BaseUrl = "baseUrl";
        /// <summary>
        /// "issuekey" is all lowercase and is a different key from Key ("key") below.
        /// </summary>
        internal const string IssueKey = "issuekey";
        internal const string Comment = "comment";
        internal const string Comments = "comments";
        internal const string Key = "key";
        internal const string Value = "value";
        internal const string Values = "values";
        /// <summary>
        /// This key holds HTML-rendered copies of issue fields, next to the raw "fields" object.
        /// </summary>
        internal const string RenderedFields = "renderedFields";
        internal const string Name = "name";
        internal const string Date = "date";
        internal const string Label = "label";
        internal const string EmailAddress = "emailAddress";
        internal const string Errors = "errors";
        internal const string ErrorMessages = "errorMessages";
        internal const string DisplayName = "displayName";
        internal const string WatchCount = "watchCount";
        internal const string Votes = "votes";
        /// <summary>
        /// These are user and group attributes. GroupName is lowercase "groupname", while GroupId
        /// is camel case.
        /// </summary>
        internal const string AccountId = "accountId";
        internal const string Active = "active";
        internal const string Groups = "groups";
        internal const string GroupId = "groupId";
        internal const string GroupName = "groupname";
        internal const string Names = "names";
        internal const string Summary = "summary";
        internal const string Assignee = "assignee";
        internal const string Priority = "priority";
        internal const string Progress = "progress";
        internal const string Status = "status";
        internal const string IconUrl = "iconUrl";
        /// <summary>
        /// "issuetype" is lowercase, as Jira spells it, unlike camel-case keys such as "projectId".
        /// </summary>
        internal const string IssueType = "issuetype";
        internal const string Project = "project";
        internal const string ProjectId = "projectId";
        /// <summary>
        /// These are the operation keys inside an issue "update" object, plus the key for edit
        /// metadata.
        /// </summary>
        internal const string Remove = "remove";
        internal const string Add = "add";
        internal const string Update = "update";
        internal const string EditMetadata = "editmeta";
        internal const string Transition = "transition";
        internal const string Transitions = "transitions";
        internal const string Filter = "filter";
        internal const string Issues = "issues";
        /// <summary>
        /// This aliases RemoteDataConstants.Url ("url"), so changing that constant changes this
        /// Jira key as well.
        /// </summary>
        internal const string Url = RemoteDataConstants.Url;
        internal const string Created = "created";
        internal const string Body = "body";
        internal const string Author = "author";

        /// <summary>
        /// This aliases RemoteDataConstants.AllowedValues ("allowedValues"). Type below likewise
        /// aliases RemoteDataConstants.Type ("type").
        /// </summary>
        internal const string AllowedValues = RemoteDataConstants.AllowedValues;
        /// <summary>
        /// These are keys for issue links and the parent issue. Inward and outward links each have
        /// a direction label and a linked-issue key.
        /// </summary>
        internal const string Issuelinks = "issuelinks";
        internal const string Parent = "parent";
        internal const string Inward = "inward";
        internal const string InwardIssue = "inwardIssue";
        internal const string Outward = "outward";
        internal const string OutwardIssue = "outwardIssue";
        internal const string To = "to";
        internal const string Type = RemoteDataConstants.Type;
        /// <summary>
        /// These are field-metadata keys describing a field's schema, whether it is required and
        /// whether it has a default.
        /// </summary>
        internal const string Schema = "schema";
        internal const string Required = "required";
        internal const string HasDefaultValue = "hasDefaultValue";
        internal const string UntranslatedName = "untranslatedName";

        /// <summary>
        /// "*navigable" is a value for the fields parameter that asks Jira for all navigable fields
        /// instead of a listed set.
        /// </summary>
        internal const string AllNavigableMask = "*navigable";
        /// <summary>
        /// These are search and paging parameters. For example, startAt=50 with maxResults=50 asks
        /// for the second page of 50, and "total" in the response gives the full hit count.
        /// </summary>
        internal const string Jql = "jql";
        internal const string Total = "total";
        internal const string Expand = "expand";
        internal const string Query = "query";
        internal const string Username = "username";
        internal const string StartAt = "startAt";
        internal const string MaxResults = "maxResults";
        internal const string IncludeInactive = "includeInactive";
        internal const string IncludeFavourites = "includeFavourites";

        /// <summary>
        /// These are application key and access type parameters, kept apart from the OAuth set
        /// below.
        /// </summary>
        internal const string ApplicationKey = "applicationKey";
        internal const string AccessType = "accessType";
        internal const string Redirect = "redirect";
        /// <summary>
        /// These OAuth 2.0 form fields use snake_case as the protocol spells them, not the camel
        /// case of the Jira JSON keys above.
        /// </summary>
        internal const string ClientId = "client_id";
        internal const string ClientSecret = "client_secret";
        internal const string GrantType = "grant_type";
        internal const string Error = "error";
        internal const string ErrorDescription = "error_description";
        /// <summary>
        /// These are values for grant_type rather than parameter names.
        /// </summary>
        internal const string AuthorizationCodeGrantType = "authorization_code";
        /// <summary>
        /// This shares the literal "refresh_token" with RefreshToken below: one is the grant_type
        /// value and the other is the form field name.
        /// </summary>
        internal const string RefreshTopkenGrantType = "refresh_token";
        internal const string RefreshToken = "refresh_token";
        internal const string AccessToken = "access_token";
        internal const string ExpiresIn = "expires_in";
        internal const string RedirectUri = "redirect_uri";
        internal const string ResponseType = "response_type";
        internal const string State = "state";
        internal const string Scope = "scope";
        internal const string Code = "code";
        /// <summary>
        /// These are parameters sent with the authorization request.
        /// </summary>
        internal const string Audience = "audience";

        /// <summary>
        /// prompt=consent asks the authorization server to show the consent screen even if consent
        /// was given before.
        /// </summary>
        internal const string Prompt = "prompt";
        internal const string ConsentPrompt = "consent";
    }
}
