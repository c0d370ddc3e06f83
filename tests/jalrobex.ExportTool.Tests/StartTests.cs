/*
 * Checks startup behaviour by running the program through the fixture's terminal runner and by
 * calling the provider directly. One run types an unknown command and then exit, another omits the
 * cash box id. A last test checks that a wrong access token is refused.
 */
using System.Net;
using Xunit;

namespace jalrobex.ExportTool.Tests
{
    public class StartTests : IClassFixture<MiddlewareFixture>
    {
        private readonly MiddlewareFixture _middleware;

        public StartTests(MiddlewareFixture middleware)
        {
            _middleware = middleware;
        }

        [Fact]
        public void StartEchoesThenReportsUnknownCommandAndExitPrintsTheDefaultJournal()
        {
            // The unknown command is answered but does not end the session; exit does, with code
            // 0, and prints a journal carrying the version.
            var (exitCode, output) = _middleware.RunProgram("foo\nexit\n");

            Assert.Equal(0, exitCode);
            Assert.Contains("Communication établie", output);
            Assert.Contains("commande \"foo\" non reconnue", output);
            Assert.Contains("\"Version\": \"1.3.2.7\"", output);
        }

        [Fact]
        public void MissingCashBoxIdPrintsTheParserMessageAndEnds()
        {
            // No keys are typed, since argument parsing should end the program before any prompt.
            var (exitCode, output) = _middleware.RunProgram("", $"--url {_middleware.Url} --accesstoken x");

            Assert.NotEqual(0, exitCode);
            Assert.Contains("cashboxid", output);
        }

        [Fact]
        public void WrongAccessTokenIsRefused()
        {
            var provider = new Domain.MiddlewareCommunicationProvider(_middleware.Url, _middleware.CashBoxId, "wrong");

            var error = Assert.Throws<WebException>(() => provider.Echo("x"));
            // The refusal arrives as a WebException whose response holds the 401 status.
            Assert.Equal(HttpStatusCode.Unauthorized, ((HttpWebResponse)error.Response).StatusCode);
        }
    }
}
