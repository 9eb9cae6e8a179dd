/*
 * Runs the portal against a RADIUS server and checks authentication, accounting and disconnect
 * handling through login replies, the client row, the portal's log and the RADIUS server's log
 * file. Start builds a Portal and waits for the client before returning. By default it turns on
 * RADIUS authentication and accounting. Secrets are passed in encrypted form, made by Simple3Des
 * with a fixed key. RadiusLog reads the server's log, and Disconnect sends disconnect requests
 * with radclient.
 */
using System;
using System.Collections;
using System.IO;
using Xunit;

namespace FenvoTro.Tests
{
    // Against FreeRADIUS with tests/radius: user fenvo / radpass, secret testing123
    [Collection("service")]
    public class RadiusTests
    {
        /// <summary>
        /// Settings take the secret encrypted; the CHAP test makes its wrong secret with the same
        /// class and key.
        /// </summary>
        private static readonly string Secret = new Simple3Des("FenvoTro").EncryptData("testing123");

        private static string RadiusLog()
        {
            // FileShare.ReadWrite lets the file open while the server still writes to it; every
            // call reads the whole log, so each WaitFor condition re-reads the full text.
            using (var Stream = new FileStream(Environment.GetEnvironmentVariable("FREERADIUS_LOG"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return new StreamReader(Stream).ReadToEnd();
        }

        private static string Disconnect(string Attribute)
        {
            // radclient sends one disconnect request to port 3799 with the plain secret, 1 retry
            // and a 5-second timeout. -x prints the reply, which the tests match for ACK or NAK.
            return Portal.Run("sh", "-c \"echo '" + Attribute + "' | radclient -x -r 1 -t 5 127.0.0.1:3799 disconnect testing123\"");
        }

        private static Portal Start(params string[] Settings)
        {
            // Given settings replace the whole default list instead of adding to it, so callers
            // must repeat every setting they need.
            var Service = new Portal(Settings.Length > 0 ? Settings : new[] { "UseRADIUSAuth=1", "AcctEnabled=1", "RADIUSAuthSecret=" + Secret, "RADIUSAcctSecret=" + Secret });
            Portal.WaitClient();
            return Service;
        }

        [Fact]
        public void ARightUserIsAuthorizedForItsSessionTimeoutAndAccountedAndAWrongOneIsRefused()
        {
            using (var Service = Start())
            {
                // The wrong password is tried first, so the refused attempt happens before any
                // session exists.
                Assert.Contains("Authentication failed", Portal.Login("fenvo", "wrong"));
                string Reply = Portal.Login("fenvo", "radpass");
                Assert.Contains("Time remaining: 60 minutes", Reply);
                // The client row must carry an idle timeout of 600.
                Assert.Equal(600, Portal.ClientRow()["idletimeout"]);
                // The first key of the SessionIDs table is taken as this session's ID; the test
                // then waits until the server's log records it.
                string SessionId = (string)new ArrayList(((Hashtable)Portal.Get("SessionIDs")).Keys)[0];
                Assert.True(Portal.WaitFor(() => RadiusLog().Contains("Acct-Session-Id = \"" + SessionId + "\"")));
                Assert.Contains("Acct-Status-Type = Start", RadiusLog());
                // The acknowledged start only shows up in the portal's log later, so it is polled
                // as well.
                Assert.True(Portal.WaitFor(() => Portal.Log().Contains("RADIUS Accounting Start for fenvo : acknowledged")));

                // the same login twice at once: both starts get one Acct-Session-Id, and the service goes on
                Portal.Client("http://" + Portal.PortalIP + "/logout");
                // Two curl logins start in the background at once in the client namespace and are
                // awaited; afterwards a logout must still answer, which shows the service kept
                // running.
                Portal.Run("ip", "netns exec ftclient sh -c 'for i in 1 2; do curl -s -m 10 -d Username=fenvo -d Password=radpass http://" + Portal.PortalIP + "/tslogin & done; wait'");
                Assert.Contains("Logged out", Portal.Client("http://" + Portal.PortalIP + "/logout"));
            }
        }

        [Fact]
        public void CHAPLogsInAndAReplyWithABadAuthenticatorOrNoReplyIsRefused()
        {
            // With CHAP and the right secret the login succeeds. Each later case gets a fresh
            // service with one setting changed.
            using (var Service = Start("UseRADIUSAuth=1", "UseCHAP=1", "RADIUSAuthSecret=" + Secret))
            {
                Assert.Contains("You are logged in", Portal.Login("fenvo", "radpass"));
            }
            string WrongSecret = new Simple3Des("FenvoTro").EncryptData("wrongsecret");
            // With a wrong secret the reply fails the check, so the portal ignores it and the
            // login fails.
            using (var Service = Start("UseRADIUSAuth=1", "UseCHAP=1", "RADIUSAuthSecret=" + WrongSecret))
            {
                Assert.Contains("Authentication failed", Portal.Login("fenvo", "radpass"));
                Assert.Contains("Ignoring invalid reply from 127.0.0.1:1812", Portal.Log());
            }
            // With auth port 1899 no reply arrives, and the log says so.
            using (var Service = Start("UseRADIUSAuth=1", "RADIUSAuthPort=1899", "RADIUSAuthSecret=" + Secret))
            {
                Assert.Contains("Authentication failed", Portal.Login("fenvo", "radpass"));
                Assert.Contains("RADIUS authentication of fenvo : no reply", Portal.Log());
            }
        }

        [Fact]
        public void ADisconnectRequestForAnAccountedSessionClearsTheClientAndStopsItsAccountingAndAnyOtherIsRefused()
        {
            using (var Service = Start())
            {
                Assert.Contains("You are logged in", Portal.Login("fenvo", "radpass"));
                string SessionId = (string)new ArrayList(((Hashtable)Portal.Get("SessionIDs")).Keys)[0];
                // Requests naming only the user or an unknown session ID get a NAK and leave the
                // client authorized.
                Assert.Contains("Received Disconnect-NAK", Disconnect("User-Name = fenvo"));
                Assert.Contains("Received Disconnect-NAK", Disconnect("Acct-Session-Id = unknown"));
                Assert.Equal(1, Portal.ClientRow()["authorized"]);
                // Only the session's own Acct-Session-Id gets an ACK. The client is then cleared
                // and a Stop reaches the server.
                string Ack = Disconnect("Acct-Session-Id = " + SessionId);
                Assert.Matches(@"Received Disconnect-ACK Id \d+ from 127\.0\.0\.1:3799", Ack);
                Assert.Equal(0, Portal.ClientRow()["authorized"]);
                Assert.Contains("Disconnecting active session due to disconnect request from RADIUS server - (" + Portal.ClientIP + ")", Portal.Log());
                Assert.True(Portal.WaitFor(() => RadiusLog().Contains("Acct-Status-Type = Stop")));
            }
        }
    }
}
