/*
 * Turns a failed HTTP response from the Jira REST service into an HttpRequestException that
 * carries the error text from the JSON body. Successful responses are returned as they are. On
 * failure, the body's errorMessages, errors, or whole object is flattened to text by
 * FormatErrorObject. That text then either becomes the missing reason phrase or is appended to the
 * exception message.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Http;
using Elnerex.IO.Utilities;
using Newtonsoft.Json.Linq;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    internal static class JiraHttpExtensions
    {
        /// <summary>
        /// Returns the same message, so callers can chain it after sending a request and await it.
        /// </summary>
        internal static async Task<HttpResponseMessage> EnsureJiraSuccessStatusCodeAsync(
            this HttpResponseMessage message)
        {
            if (!message.IsSuccessStatusCode)
            {
                string jsonError = String.Empty;
                try
                {
                    // Any failure reading or parsing the body is swallowed by the empty catch
                    // below. jsonError then stays empty, and only the plain status error is
                    // thrown.
                    JObject jErrorList = await message.Content.ReadAsJObjectAsync();
                    // validation
                    var jError = jErrorList["errorMessages"];

                    // The fallback order is errorMessages, then errors, then the whole body. Any()
                    // counts child tokens, so an empty array or object is treated like a missing
                    // one.
                    if (jError == null || !jError.Any())
                    {
                        jError = jErrorList["errors"];

                        if (jError == null || !jError.Any())
                        {
                            jError = jErrorList;
                        }
                    }

                    if (jError != null)
                    {
                        // Each array element is formatted on its own and joined with newlines. For
                        // example, ["A","B"] gives "A\nB".
                        if (jError is JArray)
                        {
                            var formattedErrors =
                                jError.Select(j => FormatErrorObject(j))
                                    .ToList();
                            jsonError = string.Join("\n", formattedErrors);
                        }
                        else
                        {
                            jsonError = FormatErrorObject(jError);
                        }
                    }
                }
                catch
                {
                    // something went wrong while parsing JSON
                }

                try
                {
                    // A single-line message is used only when there is no reason phrase. It
                    // becomes the reason phrase, so EnsureSuccessStatusCode includes it, and it is
                    // cleared so it is not added a second time.
                    if (String.IsNullOrEmpty(message.ReasonPhrase) &&
                        !String.IsNullOrEmpty(jsonError) &&
                        jsonError.Contains('\n') == false &&
                        jsonError.Contains('\r') == false)
                    {
                        message.ReasonPhrase = jsonError;
                        jsonError = String.Empty;
                    }
                    // Throws HttpRequestException here, because the status code was already found
                    // not to be a success.
                    message.EnsureSuccessStatusCode();
                }
                catch (Exception exc)
                {
                    // With no extra JSON text, the original exception is rethrown with its stack
                    // intact. Otherwise a new exception puts the status message and the JSON text
                    // on separate lines.
                    if (String.IsNullOrEmpty(jsonError))
                    {
                        throw;
                    }
                    throw new HttpRequestException(string.Join("\n", new[] { exc.Message, jsonError }));
                }
            }

            return message;
        }

        /// <summary>
        /// For an object such as {"error":"invalid_grant","error_description":"Bad token"},
        /// error_description wins and "Bad token" is returned. A scalar token has no values and is
        /// printed as is.
        /// </summary>
        private static string FormatErrorObject(JToken jError)
        {
            if (jError.HasValues)
            {
                jError = jError["error_description"] ??
                         jError["error"] ??
                         jError;
            }

            // Containers are flattened one level, with each child's ToString on its own line. For
            // example, the errors object {"summary":"Field required"} yields the line "summary":
            // "Field required".
            if (jError.HasValues)
            {
                return String.Join(
                    "\n", jError.Where(j => j != null).Select(j => j.ToString()));
            }
            else
            {
                return jError.ToString();
            }
        }
    }
}
