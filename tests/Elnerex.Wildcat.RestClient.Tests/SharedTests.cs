/*
 * Tests the Jira response check and the on-premises id builder. EnsureJiraSuccessStatusCodeAsync
 * returns a successful response unchanged. On failure it throws an HttpRequestException whose
 * message holds the status code and any error text found in a JSON body. BuildOnPremisesId turns a
 * base address into an id that ignores case and scheme.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Elnerex.Wildcat.RestClient.RemoteData;
using Xunit;

namespace Elnerex.Wildcat.RestClient.Tests
{
    public class SharedTests
    {
        private static HttpResponseMessage Response(HttpStatusCode status, string body, string reasonPhrase = null)
        {
            var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
            // The reason phrase is replaced only when one is given, so a null argument keeps the
            // framework's default for the status.
            if (reasonPhrase != null)
            {
                response.ReasonPhrase = reasonPhrase;
            }
            return response;
        }

        [Fact]
        public async Task EnsureJiraSuccessStatusCodeAsync_ReturnsSuccessfulResponse()
        {
            var response = Response(HttpStatusCode.OK, "{}");
            Assert.Same(response, await response.EnsureJiraSuccessStatusCodeAsync());
        }

        /// <summary>
        /// Three error shapes are covered: an errorMessages array joined with newlines, the values
        /// of an errors object, and an error_description field.
        /// </summary>
        [Theory]
        [InlineData("{\"errorMessages\":[\"Issue does not exist\",\"Or you may not see it\"],\"errors\":{}}",
            "Issue does not exist\nOr you may not see it")]
        [InlineData("{\"errorMessages\":[],\"errors\":{\"summary\":\"Field is required\"}}", "Field is required")]
        [InlineData("{\"error\":\"invalid_grant\",\"error_description\":\"Refresh token is expired\"}", "Refresh token is expired")]
        public async Task EnsureJiraSuccessStatusCodeAsync_AddsJiraErrorText(string body, string expected)
        {
            var exception = await Assert.ThrowsAsync<HttpRequestException>(() =>
                Response(HttpStatusCode.BadRequest, body).EnsureJiraSuccessStatusCodeAsync());

            Assert.Contains("400", exception.Message);
            Assert.Contains(expected, exception.Message);
        }

        [Fact]
        public async Task EnsureJiraSuccessStatusCodeAsync_SingleLineErrorWithoutReasonBecomesReason()
        {
            // An empty reason phrase lets the single-line error text be written into the response
            // as its reason.
            var response = Response(HttpStatusCode.Unauthorized, "{\"error\":\"invalid_client\"}", string.Empty);

            var exception = await Assert.ThrowsAsync<HttpRequestException>(() => response.EnsureJiraSuccessStatusCodeAsync());

            Assert.Equal("invalid_client", response.ReasonPhrase);
            Assert.Contains("invalid_client", exception.Message);
        }

        [Fact]
        public async Task EnsureJiraSuccessStatusCodeAsync_BodyThatIsNotJsonGivesStandardError()
        {
            var exception = await Assert.ThrowsAsync<HttpRequestException>(() =>
                Response(HttpStatusCode.BadGateway, "<html>Proxy error</html>").EnsureJiraSuccessStatusCodeAsync());

            Assert.Contains("502", exception.Message);
            // A body that is not JSON adds no text; the message keeps only the status.
            Assert.DoesNotContain("Proxy error", exception.Message);
        }

        [Fact]
        public void BuildOnPremisesId_IgnoresCaseAndSchemeButNotPortOrPath()
        {
            // Case and scheme must not change the id, while a different port or path must.
            string id = JiraResourceUtilities.BuildOnPremisesId("https://jira.example.com/jira");

            Assert.Equal(id, JiraResourceUtilities.BuildOnPremisesId("HTTP://Jira.Example.COM/JIRA"));
            Assert.NotEqual(id, JiraResourceUtilities.BuildOnPremisesId("https://jira.example.com:8443/jira"));
            Assert.NotEqual(id, JiraResourceUtilities.BuildOnPremisesId("https://jira.example.com/other"));
            // Base64 of "jira.example.com/jira/~~" ends in "+": the URL-safe alphabet has '-' instead.
            Assert.Equal("amlyYS5leGFtcGxlLmNvbS9qaXJhL35-", JiraResourceUtilities.BuildOnPremisesId("https://jira.example.com/jira/~~"));
            // An address without a scheme cannot be parsed and fails with UriFormatException.
            Assert.Throws<UriFormatException>(() => JiraResourceUtilities.BuildOnPremisesId("jira.example.com/jira"));
        }
    }
}
