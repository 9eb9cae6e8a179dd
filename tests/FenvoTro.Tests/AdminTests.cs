/*
 * Tests the localhost admin commands and logging of the running service through the Portal
 * harness. They check the client's ARP-table row, the session cache, the log file, and the UDP
 * messages sent to the manager port.
 */
using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FenvoTro.Tests
{
    /// <summary>
    /// Joins the non-parallel "service" collection, because every test starts the one service with
    /// the same INI, database, log folder and port 80.
    /// </summary>
    [Collection("service")]
    public class AdminTests
    {
        [Fact]
        public void AuthorizeAndClearFromLocalhostOpenAndCloseAClientsAccess()
        {
            using (var Service = new Portal())
            {
                Portal.WaitClient();
                Portal.Admin("authorize", Portal.ClientIP);
                Assert.Equal(1, Portal.ClientRow()["authorized"]);
                Assert.Equal("Manual", Portal.ClientRow()["username"]);
                Assert.Equal(600, Portal.ClientRow()["authorizedtime"]);
                Portal.Admin("clear", Portal.ClientIP);
                // Polls instead of reading once, because the clear may take effect after Admin's
                // one-second pause.
                Assert.True(Portal.WaitFor(() => Portal.ClientRow()["authorized"].Equals(0)));
                // With access cleared, a request for a foreign host is answered with a redirect to
                // the portal.
                Assert.Contains("302 Found", Portal.Client("-H 'Host: www.example.test' http://" + Portal.PortalIP + "/"));
            }
        }

        [Fact]
        public void RefreshGUISendsEveryClientToTheManagerOnGUIPort()
        {
            // The test binds port 2098 itself, before the service starts. ReceiveTimeout makes
            // Receive throw after 3 s without data, so the test fails instead of hanging.
            using (var Manager = new UdpClient(new IPEndPoint(IPAddress.Loopback, 2098)))
            using (var Service = new Portal())
            {
                Manager.Client.ReceiveTimeout = 3000;
                Portal.WaitClient();
                Portal.Admin("refreshgui", "");
                IPEndPoint From = null;
                string Message;
                // Skips messages for other clients until one carries the client's IP between
                // semicolons.
                do
                    Message = Encoding.UTF8.GetString(Manager.Receive(ref From));
                while (!Message.Contains(";" + Portal.ClientIP + ";"));
                // Expected shape: "AddSession", CRLF, then the MAC as six uppercase hex pairs
                // joined by dashes. After it come the IP and three N/A fields, all separated by
                // semicolons.
                Assert.Matches("^AddSession\r\n([0-9A-F]{2}-){5}[0-9A-F]{2};" + Portal.ClientIP + ";N/A;N/A;N/A$", Message);
            }
        }

        [Fact]
        public void ClearCacheEmptiesTheSessionCacheAndClearLogStartsTheLogAnew()
        {
            using (var Service = new Portal("CacheSessions=1"))
            {
                Portal.AddUser("guest", "secret", 3600);
                Portal.WaitClient();
                Portal.Login("guest", "secret");
                // With CacheSessions=1, the successful login stores an entry in the session cache.
                Assert.NotEmpty((Hashtable)Portal.Get("SessionCache"));
                Portal.Admin("clearcache", "");
                Assert.Empty((Hashtable)Portal.Get("SessionCache"));
                Assert.Contains("Client authorized", Portal.Log());
                Portal.Admin("clearlog", "");
                Assert.DoesNotContain("Client authorized", Portal.Log());
                // After clearlog, the file holds only the lines written since, starting with a new
                // start-up line.
                Assert.Contains("is being started", Portal.Log());
            }
        }

        [Fact]
        public void NCSALoggingWritesALineARequestAndTheLogRollsOverDaily()
        {
            // The first service runs with NCSALogging=0 and must not log the request. The second
            // keeps the sample INI's value, which the match below expects to write request lines.
            using (var Service = new Portal("NCSALogging=0"))
            {
                Portal.Client("http://" + Portal.PortalIP + "/tslogin");
                Assert.DoesNotContain("\"GET /tslogin HTTP/1.1\"", Portal.Log());
            }
            using (var Service = new Portal())
            {
                Portal.Client("-A agent-x http://" + Portal.PortalIP + "/tslogin");
                // The line follows the combined format: IP, two dashes, the time in brackets, the
                // request line, status 200, size, referrer "-" and the user agent.
                Assert.Matches(Portal.ClientIP + @" - - \[.+\] ""GET /tslogin HTTP/1.1"" 200 \d+ ""-"" ""agent-x""", Portal.Log());
                // Moving StartTime two days back makes the timer see a new day. It then starts a
                // fresh log without the agent-x line and resets StartTime to today's midnight.
                Portal.Set("StartTime", DateTime.Now.AddDays(-2));
                Assert.True(Portal.WaitFor(() => !Portal.Log().Contains("agent-x")));
                Assert.Contains("is being started", Portal.Log());
                Assert.Equal(DateTime.Today, Portal.Get("StartTime"));
            }
        }
    }
}
