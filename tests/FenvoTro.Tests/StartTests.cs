/*
 * Checks startup and shutdown of the service. A new client is redirected to the login form, and
 * connection sharing is enabled on the private network while the service runs. After dispose,
 * sharing is off and ports 80 and 53 are free. It also checks that an empty PrivateNetwork setting
 * stops startup with an event log entry, and that a client that has not logged in gets DNS
 * answers.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace FenvoTro.Tests
{
    [Collection("service")]
    public class StartTests
    {
        /// <summary>
        /// Tries a TCP connect on loopback; a refused connection throws SocketException and counts
        /// as not listening.
        /// </summary>
        private static bool Listening(int Port)
        {
            try
            {
                new TcpClient("127.0.0.1", Port).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        [Fact]
        public void StartedServiceRedirectsANewClientToTheLoginFormAndStopEndsTheListeners()
        {
            // Declared outside the using block so the sharing state can be checked after the
            // service is disposed.
            Stubs.HNetShare.Connection Sharing;
            using (var Service = new Portal())
            {
                Assert.Contains("is being started", Portal.Log());
                Assert.True(Listening(80));
                // --connect-to sends a request for an outside host to the portal; the reply must
                // redirect to the login page with host and path in the query.
                string Reply = Portal.Client("http://192.0.2.80/page --connect-to 192.0.2.80:80:" + Portal.PortalIP + ":80");
                Assert.Contains("302 Found", Reply);
                Assert.Contains("Location: http://" + Portal.PortalIP + "/tslogin?host=192.0.2.80/page", Reply);
                Assert.Contains("name=\"Password\"", Portal.Client("http://" + Portal.PortalIP + "/tslogin"));
                Assert.True(Portal.WaitFor(() => Portal.Log().Contains("New Client entry added: " + Portal.ClientIP + " (")));
                // The sharing object is looked up in ConnPropList by the PrivateNetworkGUID value
                // read from the running service.
                Sharing = (Stubs.HNetShare.Connection)((IDictionary)Portal.Get("ConnPropList"))[Portal.Get("PrivateNetworkGUID")];
                Assert.True(Sharing.SharingEnabled);
                Assert.Equal(NETCONLib.tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE, Sharing.SharingConnectionType);
            }
            Assert.False(Sharing.SharingEnabled);
            Assert.False(Listening(80));
            // Binding UDP port 53 succeeds only once the service has released it; otherwise it
            // throws and the test fails.
            using (var Dns = new UdpClient(53))
            {
            }
        }

        [Fact]
        public void WithoutPrivateNetworkTheServiceLogsToTheEventLogAndDoesNotStart()
        {
            Assert.Throws<InvalidOperationException>(() => new Portal("PrivateNetwork="));
            Assert.False(Listening(80));
            // The event log folder is the MONO_EVENTLOG_TYPE value without its local: prefix; each
            // .log file below it is searched for the message.
            string EventLog = Environment.GetEnvironmentVariable("MONO_EVENTLOG_TYPE").Substring("local:".Length);
            Assert.Contains(Directory.GetFiles(EventLog, "*.log", SearchOption.AllDirectories), Entry => File.ReadAllText(Entry).Contains("PublicNetwork and PrivateNetwork are needed"));
        }

        [Fact]
        public void AClientNotLoggedInGetsThePortalAddressForAnyNameForTwoSeconds()
        {
            // Even with DNSTTL set to 1234, the answer's TTL must be 2 and its address the
            // expected one for a client that has not logged in.
            using (var Service = new Portal("DNSTTL=1234"))
            {
                string Answer = Portal.Run("ip", "netns exec ftclient dig +noedns +tries=1 +time=3 @" + Portal.PortalIP + " www.example.com");
                Assert.Matches(@"www\.example\.com\.\s+2\s+IN\s+A\s+10\.77\.0\.1", Answer);
            }
        }
    }
}
