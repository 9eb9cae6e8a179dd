/*
 * Starts the portal service for each test and checks its HTTP pages as a client sees them: the
 * status and logout pages, files under the web root, a CGI script and the error page, WISPr XML
 * replies, fetching another host, DNS forwarding and TLS. Each test opens a Portal in a using
 * block, so the service is disposed at the end of the test. The LogIn helper runs before any step
 * that needs an authorized client. The "service" collection keeps these tests from running in
 * parallel with the other classes in that collection.
 */
using System;
using Xunit;

namespace FenvoTro.Tests
{
    [Collection("service")]
    public class PortalPageTests
    {
        /// <summary>
        /// Base for every request and for the expected Location headers; it is plain http, so the
        /// TLS test builds its own https form.
        /// </summary>
        private const string PortalUrl = "http://" + Portal.PortalIP;

        /// <summary>
        /// Adds a user with 3600 seconds and waits for the client before logging in; the test fails
        /// unless the reply confirms the login. The status page later shows 3600 / 60 = 60 minutes
        /// remaining.
        /// </summary>
        private static void LogIn()
        {
            Portal.AddUser("guest", "secret", 3600);
            Portal.WaitClient();
            Assert.Contains("You are logged in", Portal.Login("guest", "secret"));
        }

        [Fact]
        public void StatusShowsTheSessionAndLogoutClearsTheClient()
        {
            using (var Service = new Portal())
            {
                LogIn();
                // For a logged-in client, /status redirects to /fenvotro, so the status page is
                // read from there.
                Assert.Contains("Location: " + PortalUrl + "/fenvotro", Portal.Client(PortalUrl + "/status"));
                string Status = Portal.Client(PortalUrl + "/fenvotro");
                Assert.Contains("Time remaining: 60 minutes", Status);
                Assert.Contains("type=\"hidden\" value=\"Continue\">", Status);

                Assert.Contains("Hotspot Login - Logged out", Portal.Client(PortalUrl + "/logout"));
                // After logout the client row is no longer authorized, so a request for another
                // host gets the login redirect again, with that host in the query string.
                Assert.Equal(0, Portal.ClientRow()["authorized"]);
                Assert.Contains("Location: " + PortalUrl + "/tslogin?host=www.example.test", Portal.Client("-H 'Host: www.example.test' " + PortalUrl + "/"));
            }
        }

        [Fact]
        public void FilesUnderRootDirAreServedAndPathsOutsideItAreNot()
        {
            using (var Service = new Portal())
            {
                string Page = Portal.Client(PortalUrl + "/index.htm");
                Assert.Contains("Content-Type: text/html", Page);
                Assert.Contains("Welcome to the hotspot", Page);
                // --path-as-is stops curl from folding the ../ segment, so the traversal reaches
                // the portal as written; the reply must not contain the ini file's [Server] text.
                Assert.DoesNotContain("[Server]", Portal.Client("--path-as-is " + PortalUrl + "/../FenvoTro.ini"));
                // The same checks are repeated for a logged-in client, and this time the slashes
                // of the traversal are percent-encoded.
                LogIn();
                Assert.Contains("Welcome to the hotspot", Portal.Client(PortalUrl + "/index.htm"));
                Assert.DoesNotContain("[Server]", Portal.Client("--path-as-is " + PortalUrl + "/..%2f..%2fFenvoTro.ini"));
            }
        }

        [Fact]
        public void ACGIScriptRunsWithItsQueryStringAndABadRequestGetsTheErrorPage()
        {
            using (var Service = new Portal())
            {
                LogIn();
                // The reply must echo the query string x=1 and the client's address, so both reach
                // the script on a POST.
                Assert.Contains("Query: x=1 from " + Portal.ClientIP, Portal.Client("-X POST '" + PortalUrl + "/info.cgi?x=1'"));
                // A PUT is answered with 500 and the General Error text instead of a page.
                string Error = Portal.Client("-X PUT " + PortalUrl + "/");
                Assert.Contains("500 Internal Server Error", Error);
                Assert.Contains("<p>General Error</p>", Error);
            }
        }

        [Fact]
        public void AWISPrClientGetsTheWISPrRepliesForRedirectLoginStatusAndLogoff()
        {
            using (var Service = new Portal("WISPrEnabled=1"))
            {
                // The same user agent goes with every request in this test.
                const string Agent = "-A 'test-wispr-client' ";
                Portal.AddUser("guest", "secret", 3600);
                Portal.WaitClient();
                string Redirect = Portal.Client(Agent + "-H 'Host: www.example.test' " + PortalUrl + "/");
                Assert.Contains("<LoginURL>" + PortalUrl + "/tslogin</LoginURL>", Redirect);
                // Each Login call is a separate failed attempt: one checks response code 100, and
                // the next checks the reply message.
                Assert.Contains("<ResponseCode>100</ResponseCode>", Portal.Login("guest", "wrong", Agent));
                Assert.Contains("<ReplyMessage>Authentication failed</ReplyMessage>", Portal.Login("guest", "wrong", Agent));
                string Success = Portal.Login("guest", "secret", Agent);
                // The session time comes back as the 3600 seconds given to AddUser.
                Assert.Contains("<MaxSessionTime>3600</MaxSessionTime>", Success);
                Assert.Contains("<LogoffURL>" + PortalUrl + "/logout</LogoffURL>", Success);
                // While the client is logged in, /fenvotro answers with response code -1. Logout
                // answers with message type 130, and after it /fenvotro gives 0.
                Assert.Contains("<ResponseCode>-1</ResponseCode>", Portal.Client(Agent + PortalUrl + "/fenvotro"));
                Assert.Contains("<MessageType>130</MessageType>", Portal.Client(Agent + PortalUrl + "/logout"));
                Assert.Contains("<ResponseCode>0</ResponseCode>", Portal.Client(Agent + PortalUrl + "/fenvotro"));
            }
        }

        [Fact]
        public void ALoggedInClientsRequestForAnotherHostIsFetchedFromThatHost()
        {
            using (var Service = new Portal())
            {
                LogIn();
                // The Host header names a host other than the portal, so the logged-in client's
                // request must be fetched from there and come back with 200 OK and that host's
                // page.
                string Reply = Portal.Client("-H 'Host: 127.0.0.1:8081' " + PortalUrl + "/outside.htm");
                Assert.Contains("200 OK", Reply);
                Assert.Contains("outside page", Reply);
            }
        }

        [Fact]
        public void ALoggedInClientsDNSQueryIsForwardedToTheMachinesDNSServer()
        {
            using (var Service = new Portal())
            {
                LogIn();
                // dig runs in the ftclient network namespace and asks the portal's address
                // directly; one try with a 4-second limit keeps a failure short.
                string Answer = Portal.Run("ip", "netns exec ftclient dig +noedns +tries=1 +time=4 @" + Portal.PortalIP + " www.example.test");
                Assert.Matches(@"www\.example\.test\.\s+\d+\s+IN\s+A\s+10\.77\.0\.2", Answer);
            }
        }

        [Fact]
        public void WithTLSThePortalAnswersOn443AndRedirectsToHttps()
        {
            // TLS uses the certificate path from the SERVER_CERT environment variable; -k makes
            // curl accept it without verification.
            using (var Service = new Portal("TLSEnabled=1", "ServerCert=" + Environment.GetEnvironmentVariable("SERVER_CERT")))
            {
                string Reply = Portal.Client("-k https://" + Portal.PortalIP + "/tslogin");
                Assert.Contains("name=\"Password\"", Reply);
                // With TLS on, the plain-http redirect for an unknown host points to the https
                // login page.
                Assert.Contains("Location: https://" + Portal.PortalIP + "/tslogin", Portal.Client("-H 'Host: www.example.test' " + PortalUrl + "/"));
                // a login whose request is longer than one read
                Portal.AddUser("guest", "secret", 3600);
                Portal.WaitClient();
                // The 1500-character header pushes the form fields past the first read, so the
                // login succeeds only if the whole request is gathered across reads.
                Assert.Contains("You are logged in", Portal.Client("-k -H 'X-Pad: " + new string('a', 1500) + "' -d Username=guest -d Password=secret https://" + Portal.PortalIP + "/tslogin"));
            }
        }
    }
}
