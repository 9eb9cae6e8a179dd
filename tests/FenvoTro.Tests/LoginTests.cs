/*
 * Tests login handling on the running service through the Portal harness. The scenarios cover
 * password logins, quarantine after repeated failures, expiry of old failures, cached sessions via
 * the UID cookie, session timeout with RADIUS accounting, and idle clearing of a client gone from
 * the ARP table. Each test sets its own INI keys, then checks the client's ARP-table row, the
 * service's static tables and the log.
 */
using System;
using System.Collections;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace FenvoTro.Tests
{
    /// <summary>
    /// In the non-parallel "service" collection, because each test restarts the one shared service.
    /// </summary>
    [Collection("service")]
    public class LoginTests
    {
        [Fact]
        public void AUserOfTheUsersTableIsAuthorizedForItsDurationAndAWrongPasswordIsRefused()
        {
            using (var Service = new Portal())
            {
                Portal.AddUser("guest", "secret", 7200);
                Portal.WaitClient();
                // The host query decodes to <b> and an apostrophe. The login form must echo it
                // with the brackets as HTML entities and the apostrophe as %27.
                Assert.Contains("value=\"&lt;b&gt;%27\"", Portal.Client("'http://" + Portal.PortalIP + "/tslogin?host=%3Cb%3E%27'"));
                string Refused = Portal.Login("guest", "wrong");
                Assert.Contains("Hotspot Login - Authentication failed", Refused);
                // A refused login leaves the client's row unauthorized.
                Assert.Equal(0, Portal.ClientRow()["authorized"]);

                string Reply = Portal.Login("guest", "secret");
                Assert.Contains("You are logged in", Reply);
                // The user's Duration of 7200 seconds is shown as 120 minutes.
                Assert.Contains("Time remaining: 120 minutes", Reply);
                Assert.Contains("newPopup('http://www.example.test')", Reply);
                var Row = Portal.ClientRow();
                Assert.Equal(1, Row["authorized"]);
                Assert.Equal(7200, Row["authorizedtime"]);
                Assert.Equal("guest", Row["username"]);
                // filterid is compared as a ulong and must be nonzero after a successful login.
                Assert.NotEqual(0UL, Row["filterid"]);
                // Log format: MAC, the IP in parentheses, then the user name and the duration in
                // brackets.
                Assert.Contains("Client authorized: " + Row["macaddress"] + " (" + Portal.ClientIP + "); guest [7200]", Portal.Log());

                // the host to return to goes into the pages HTML-escaped
                Portal.Client("http://" + Portal.PortalIP + "/logout");
                // The angle brackets come back as entities and the apostrophe as %27, while the
                // closing parenthesis stays as typed.
                Assert.Contains("newPopup('http://&lt;b&gt;%27)')", Portal.Client("-d Username=guest -d Password=secret --data-raw \"Host=<b>')\" http://" + Portal.PortalIP + "/tslogin"));
            }
        }

        [Fact]
        public void FailureCountWrongLoginsWithinFailurePeriodQuarantineTheClientUntilQuarantinePeriod()
        {
            // FailureCount=2 makes the second wrong login quarantine the client. BlacklistEP=1 is
            // set with it for the failure counting to apply.
            using (var Service = new Portal("BlacklistEP=1", "FailureCount=2", "QuarantinePeriod=1"))
            {
                Portal.WaitClient();
                Portal.Login("guest", "wrong");
                Assert.DoesNotContain("quarantine", Portal.Log());
                Portal.Login("guest", "wrong");
                Assert.Contains(Portal.ClientIP + " has been added to quarantine list.", Portal.Log());
                // Once the client is quarantined, its failure count is removed, which leaves the
                // table empty.
                Assert.Empty((Hashtable)Portal.Get("FailureCountTable"));

                // freeware: the timer leaves the quarantine as it is; the rule itself ends it after QuarantinePeriod
                Thread.Sleep(6000);
                Assert.True(((Hashtable)Portal.Get("QuarantineTable")).ContainsKey(Portal.ClientIP));
                // Invokes the private static CheckQuarantine by reflection. After the 6 s sleep it
                // lifts the quarantine and logs the removal.
                Portal.Call("CheckQuarantine", Portal.ClientIP);
                Assert.False(((Hashtable)Portal.Get("QuarantineTable")).ContainsKey(Portal.ClientIP));
                Assert.Contains(Portal.ClientIP + " has been removed from quarantine list.", Portal.Log());
            }
        }

        [Fact]
        public void AFailureOlderThanFailurePeriodIsDroppedAndCountsNoMore()
        {
            using (var Service = new Portal("BlacklistEP=1", "FailureCount=2", "FailurePeriod=1"))
            {
                Portal.WaitClient();
                Portal.Login("guest", "wrong");
                // The first failure records its time for this IP in FirstFailureTable.
                Assert.True(((Hashtable)Portal.Get("FirstFailureTable")).ContainsKey(Portal.ClientIP));
                // With FailurePeriod=1 the timer drops that record within the 15 s wait.
                Assert.True(Portal.WaitFor(() => !((Hashtable)Portal.Get("FirstFailureTable")).ContainsKey(Portal.ClientIP)));
                Portal.Login("guest", "wrong");
                // The later failure therefore starts the count at 1 instead of reaching 2, and no
                // quarantine follows.
                Assert.Equal(1, ((Hashtable)Portal.Get("FailureCountTable"))[Portal.ClientIP]);
                Assert.DoesNotContain("quarantine", Portal.Log());
            }
        }

        [Fact]
        public void TheUIDCookieOfACachedSessionLogsTheClientInAgainUntilCacheSessionsDaysPass()
        {
            using (var Service = new Portal("CacheSessions=1"))
            {
                Portal.AddUser("guest", "secret", 3600);
                Portal.WaitClient();
                // curl -i puts the headers in the reply, so the UID cookie is read from its
                // Set-Cookie line. An empty match means no cookie was sent.
                string Uid = Regex.Match(Portal.Login("guest", "secret"), @"Set-Cookie: UID=(\w+)").Groups[1].Value;
                Assert.NotEqual("", Uid);
                Assert.Contains("Logged out", Portal.Client("http://" + Portal.PortalIP + "/logout"));

                // Sending only the cookie, with no password, must restore the cached session.
                Assert.Contains("You are logged in", Portal.Client("-H 'Cookie: UID=" + Uid + "' http://" + Portal.PortalIP + "/"));
                Assert.Contains("Cached session info retrieved for user guest", Portal.Log());
                Assert.Equal(1, Portal.ClientRow()["authorized"]);

                var Cache = (Hashtable)Portal.Get("SessionCache");
                var Entry = (global::FenvoTro.FenvoTro.SessionCacheEntry)Cache[Uid];
                // Ages the entry two days, past CacheSessions=1. It is written back so the change
                // holds even if the entry is a value type. The timer should then remove the UID.
                Entry.EntryTime = DateTime.Now.AddDays(-2);
                Cache[Uid] = Entry;
                Assert.True(Portal.WaitFor(() => !Cache.ContainsKey(Uid)));
            }
        }

        [Fact]
        public void TheTimerClearsASessionAfterItsAuthorizedTimeAndStopsItsAccounting()
        {
            // AcctEnabled=1 turns on RADIUS accounting. The INI holds the shared secret as
            // Simple3Des text under the key string FenvoTro, the same form AddUser uses for
            // passwords.
            using (var Service = new Portal("AcctEnabled=1", "RADIUSAcctSecret=" + new Simple3Des("FenvoTro").EncryptData("testing123")))
            {
                // A 2-second Duration lets the session expire within the wait.
                Portal.AddUser("guest", "secret", 2);
                Portal.WaitClient();
                Assert.Contains("You are logged in", Portal.Login("guest", "secret"));
                Assert.True(Portal.WaitFor(() => Portal.Log().Contains("Client access disabled due to session timeout expiry: " + Portal.ClientIP)));
                // The Stop record for the expired session must be acknowledged before the row is
                // checked.
                Assert.True(Portal.WaitFor(() => Portal.Log().Contains("RADIUS Accounting Stop for guest : acknowledged")));
                Assert.Equal(0, Portal.ClientRow()["authorized"]);
            }
        }

        [Fact]
        public void AClientGoneFromTheARPTableIsClearedAfterItsIdleTimeout()
        {
            using (var Service = new Portal("IdleTimeout=1"))
            {
                Portal.AddUser("guest", "secret", 3600);
                Portal.WaitClient();
                Assert.Contains("You are logged in", Portal.Login("guest", "secret"));
                try
                {
                    // Taking the client's link down inside ftclient stops its ARP entry from being
                    // refreshed. The wait is 20 s because the default 15 may be too short.
                    Portal.Run("ip", "-n ftclient link set eth0 down");
                    Assert.True(Portal.WaitFor(() => Portal.Log().Contains("Client entry cleared due to idle timeout expiry: " + Portal.ClientIP), 20));
                    Assert.Null(Portal.ClientRow());
                }
                finally
                {
                    // Restores the link and then the default route, since downing a Linux link
                    // drops routes through it. The other tests need the client to reach the
                    // portal.
                    Portal.Run("ip", "-n ftclient link set eth0 up");
                    Portal.Run("ip", "-n ftclient route add default via " + Portal.PortalIP);
                }
            }
        }
    }
}
