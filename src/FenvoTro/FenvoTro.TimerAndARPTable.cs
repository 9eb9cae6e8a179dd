/*
 * Runs the periodic maintenance of a Windows service that tracks LAN clients by their ARP entries.
 * Each timer tick first refreshes the client list by pinging known addresses and parsing `arp -a`.
 * It then reconciles that list with ARPCache and the ARPTable DataTable, and starts or expires
 * idle timers in IdleCache. Next it sweeps the session, quarantine and failure tables in parallel,
 * updates performance counters and, once a day, rolls the log file over and rechecks the
 * evaluation period. Writers to ARPTable set the shared Updating flag after calling Wait(), and
 * readers call Wait() first, so table access is serialized through that flag.
 */
namespace FenvoTro {
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Data;
    using System.Diagnostics;
    using System.IO;
    using System.Management;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Runtime.CompilerServices;
    using System.ServiceProcess;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Timers;
    using Microsoft.VisualBasic;
    using Microsoft.VisualBasic.CompilerServices;
    using Microsoft.VisualBasic.Devices;
    using System.Linq;
    using NETCONLib;

    public partial class FenvoTro : ServiceBase {
        /// <summary>
        /// Sections run in a fixed order: ARP refresh, session cache, session timeouts, counters,
        /// quarantine, failure expiry, then log rollover. Most sections have their own try block,
        /// so an exception in one is swallowed and the later sections still run.
        /// </summary>
        private void Timer_Tick(object sender, ElapsedEventArgs e) {
            UpdateARP();
            try {
                // A nonzero CacheSessions turns on the per-session cache check.
                if (CacheSessions != 0) {
                    if (SessionCache.Count > 0) {
                        // Iterating a copied array of keys rather than the Hashtable itself means
                        // changes to SessionCache during the parallel pass cannot break the
                        // enumeration.
                        string[] Sessions = new string[SessionCache.Keys.Count];
                        SessionCache.Keys.CopyTo(Sessions, 0);
                        Parallel.ForEach(Sessions, new Action<string>(CheckSessionCache));
                    }
                }
            }
            catch (Exception exception)
            {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
            }
            try
            {
                // Wait blocks until no other writer holds Updating, and setting it then makes
                // AddtoARPTable, RemoveFromARPTable and readers wait while the parallel pass runs
                // over the rows.
                Wait();
                Updating = true;
                if (ARPTable.Rows.Count > 0)
                {
                    Parallel.ForEach(ARPTable.Select(), new Action<DataRow>(CheckSessionTimeout));
                    // Commits any row changes made during the pass in one step.
                    ARPTable.AcceptChanges();
                }
                Updating = false;
            }
            catch (Exception exception2)
            {
                ProjectData.SetProjectError(exception2);
                // Updating is also cleared on failure; otherwise every later Wait() caller would
                // spin forever.
                Updating = false;
                ProjectData.ClearProjectError();
            }

            if (PerformanceCounterInitialized)
            {
                // The DNS rate counter restarts from 0 each tick. Memory is reported in KB, so a
                // 52,428,800-byte working set gives 51,200.
                DNSReqRecvdRateCnt.RawValue = 0L;
                totalMACCnt.RawValue = ARPCache.Count;
                totalSessionsCnt.RawValue = GetSessionCnt();
                totalUsedMemoryCnt.RawValue = (long)Math.Round((double)Process.GetCurrentProcess().WorkingSet64/1024);
            }

            try {
                // The quarantine check runs only in non-freeware mode with BlacklistEP on, while
                // the failure-expiry check below needs only BlacklistEP.
                if (Freeware == false && BlacklistEP && QuarantineTable.Count > 0) {
                        string[] EPList = new string[QuarantineTable.Keys.Count];
                        QuarantineTable.Keys.CopyTo(EPList, 0);
                        Parallel.ForEach(EPList, new Action<string>(CheckQuarantine));
                }
            }
          catch(Exception exception) {
            ProjectData.SetProjectError(exception);
            ProjectData.ClearProjectError();
          }

            try {
                if (BlacklistEP && FirstFailureTable.Count > 0) {
                        string[] EPList = new string[FirstFailureTable.Keys.Count];
                        FirstFailureTable.Keys.CopyTo(EPList, 0);
                        Parallel.ForEach(EPList, new Action<string>(CheckFailureExpiry));
                }
            }
            catch (Exception exception) {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
            }

            var now = DateAndTime.Now;
            // 86400 seconds is 24 hours. Because StartTime is reset to midnight of the current day
            // after a rollover, later rollovers fire on the first tick after the following
            // midnight.
            if (now.Subtract(StartTime).TotalSeconds > 86400) {
                // Logging is zeroed while the writer is replaced, so code that checks Logging
                // skips writing during the swap; it is restored only if the new file opens.
                int LoggingTMP = Logging;
                // Month and day are zero-padded through IIf, so month 3 and day 7 give a name
                // ending in "0307.log".
                LogFile = Conversions.ToString(My.MyProject.Application.Info.DirectoryPath + @"\Logs\FenvoTro-" + DateAndTime.Now.Year + Interaction.IIf((now.Month < 10), 0, "") + DateAndTime.Now.Month + Interaction.IIf((DateAndTime.Now.Day < 10), 0, "") + DateAndTime.Now.Day + ".log");
                try {
                    if (!Directory.Exists(My.MyProject.Application.Info.DirectoryPath + @"\Logs")) {
                        Directory.CreateDirectory(My.MyProject.Application.Info.DirectoryPath + @"\Logs");
                    }
                }
                catch (Exception exception) {
                    ProjectData.SetProjectError(exception);
                    ProjectData.ClearProjectError();
                }
                try {
                    Logging = 0;
                    // The old writer is closed under the same lock used for log writes, and any
                    // error from closing it is ignored.
                    lock(_syncObject) {
                        try {
                            writer.Close();
                        }
                        catch (Exception exception) {
                            ProjectData.SetProjectError(exception);
                            ProjectData.ClearProjectError();
                        }
                    }
                    // The file is opened with append set to false, so an existing file of that
                    // name is overwritten; AutoFlush writes each entry through immediately.
                    writer = new StreamWriter(LogFile, false);
                    writer.AutoFlush = true;
                    StartTime = DateTime.Parse(Conversions.ToString(DateAndTime.Now.Date) + " 00:00:00");
                    Logging = LoggingTMP;
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - ARPMiner Service " + My.MyProject.Application.Info.Version.ToString() + " (Revision " + Conversions.ToString(My.MyProject.Application.Info.Version.Revision) + ") is being started (" + Environment.OSVersion.ToString() + ").\r\n");
                    if (Freeware == false && Logging != 0) {
                        LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Registration Key is valid; running in commercial mode." + (SPEdition ? " (SP)" : "") + "\r\n");
                    }
                }
                catch (Exception exception) {
                    ProjectData.SetProjectError(exception);
                    // If the new file cannot be opened, the restore of Logging is skipped, so
                    // logging stays at 0 until a later rollover succeeds.
                    WritetoEventLog("Could not open log file: " + LogFile + ". Disabling logging...", EventLogEntryType.Error);
                    ProjectData.ClearProjectError();
                }
                // Once EvalEnds has passed, the service drops to freeware without the SP edition,
                // and clearing Evalulation keeps this message from repeating on later rollovers.
                if (Evalulation) {
                    if (EvalEnds.Subtract(DateAndTime.Now).TotalSeconds <= 0) {
                        Freeware = true;
                        SPEdition = false;
                        Evalulation = false;
                        if (Logging != 0) {
                            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Evaluation period is expired.\r\n");
                        }
                        WritetoEventLog("Evaluation period is expired.", EventLogEntryType.Information);
                    } else {
                        if (Logging != 0) {
                            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Evaluation expires on " + EvalEnds.ToShortDateString() + ".\r\n");
                        }
                        WritetoEventLog("Evaluation expires on " + EvalEnds.ToShortDateString() + ".", EventLogEntryType.Information);
                    }
                }
            }
        }

        /// <summary>
        /// The UpdatingARpTable flag keeps ticks from overlapping: a tick that arrives while a
        /// refresh is running skips the refresh entirely.
        /// </summary>
        private static void UpdateARP() {
            if (UpdatingARpTable == false) {
                UpdatingARpTable = true;
                Hashtable CurrentARPList = new Hashtable();
                StreamReader output;
                string IP;
                byte[] buffer;
                int i;
                IPAddress ScopeNetwork = IPAddress.Parse(Regex.Replace(Conversions.ToString(ScopeAddress), @"\.\d*$", ".0"));
                // The ping payload is 32 ASCII bytes.
                IP = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
                buffer = Encoding.ASCII.GetBytes(IP);
                try
                {
                    // Each known IP is pinged with a 10 ms timeout so the operating system
                    // resolves it again and its ARP cache is fresh before it is read; failed or
                    // unanswered pings are ignored.
                    for (i = 0; i <= ARPTable.Rows.Count - 1; i++)
                    {
                        Ping pingSender = new Ping();
                        PingOptions options = new PingOptions();
                        options.DontFragment = true;
                        try
                        {
                            pingSender.Send(Conversions.ToString(ARPTable.Rows[i]["ipaddress"]), 10, buffer, options);
                        }
                        catch (Exception exception)
                        {
                            ProjectData.SetProjectError(exception);
                            ProjectData.ClearProjectError();
                        }
                        pingSender.Dispose();
                    }
                }
                catch (Exception exception2)
                {
                    ProjectData.SetProjectError(exception2);
                    ProjectData.ClearProjectError();
                }
                // The first three lines read are header lines of the arp output, not entries.
                output = ExecuteCommandLine("arp", "-a");
                for (i = 0; i <= 2; i++)
                {
                    output.ReadLine();
                }

                try {
                    while (output.EndOfStream == false) {
                        try {
                            string temp = output.ReadLine().Trim();
                            while (temp.Contains("  ")) {
                                temp = temp.Replace("  ", " ");
                            }
                            string[] arpLine = temp.Split(' ');
                            if (arpLine.Length > 1) {
                                string macaddress = arpLine[1].ToUpper().Trim();
                                IP = arpLine[0].Trim();
                                // An entry is kept only if the IP has a dotted form, the MAC is
                                // not broadcast, the IP is inside the scope /24 and the MAC has
                                // not been seen yet, so the first IP listed for a MAC wins. A MAC
                                // that is seen again leaves IdleCache, which resets its idle
                                // timer.
                                if (Regex.IsMatch(IP, @"\d*\.\d*\.\d*\.\d*") == true && Operators.CompareString(macaddress.ToLower(), "ff-ff-ff-ff-ff-ff", false) != 0 && IsIpInNetwork(IPAddress.Parse(IP), ScopeNetwork) == true && CurrentARPList.ContainsKey(macaddress) == false) {
                                    CurrentARPList.Add(macaddress, IP);
                                    IdleCache.Remove(macaddress);
                                }
                            }
                        } catch (Exception exception) {
                            ProjectData.SetProjectError(exception);
                            ProjectData.ClearProjectError();
                        }
                    }
                    output.Close();
                }
                catch (Exception exception3) {
                    ProjectData.SetProjectError(exception3);

                    ProjectData.ClearProjectError();
                }
          
                // A new MAC is added to ARPCache, ARPTable and the GUI with N/A placeholders. A
                // known MAC whose IP changed is torn down and re-added. Clear must run before
                // ARPCache.Remove because it reads the old IP from ARPCache.
                foreach (DictionaryEntry CAObject in CurrentARPList) {
                    if (ARPCache.ContainsKey(CAObject.Key) == false) {
                        ARPCache.Add(CAObject.Key, CAObject.Value);
                        AddtoARPTable(Conversions.ToString(CAObject.Key), Conversions.ToString(CAObject.Value));
                        UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(CAObject.Key, ";"), CAObject.Value), ";N/A;N/A;N/A")));
                        LogWriter(writer, Conversions.ToString(DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - New Client entry added: " + Conversions.ToString(CAObject.Value) + " (" + Conversions.ToString(CAObject.Key) + ")" + "\r\n"));
                    } else {
                        if (Operators.ConditionalCompareObjectNotEqual(ARPCache[CAObject.Key], CAObject.Value, false)) {
                            RemoveFromARPTable(Conversions.ToString(CAObject.Key));
                            Clear(Conversions.ToString(ARPCache[CAObject.Key]), 3);
                            ARPCache.Remove(CAObject.Key);
                            UpdateGUI("RemoveSession", Conversions.ToString(CAObject.Key));
                            ARPCache.Add(CAObject.Key, CAObject.Value); AddtoARPTable(Conversions.ToString(CAObject.Key), Conversions.ToString(CAObject.Value));
                            UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(CAObject.Key, ";"), CAObject.Value), ";N/A;N/A;N/A")));
                            LogWriter(writer, Conversions.ToString(DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Client entry updated: " + Conversions.ToString(CAObject.Value) + " (" + Conversions.ToString(CAObject.Key) + ")" + "\r\n"));
                        }
                    }
                }
                // Iterates a copy because ARPCache can change elsewhere. A MAC missing from this
                // scan gets a timestamp only on its first miss, so idle time is measured from that
                // first miss.
                foreach (DictionaryEntry COObject in new Hashtable(ARPCache)) {
                    if (CurrentARPList.ContainsKey(COObject.Key) == false && IdleCache.ContainsKey(COObject.Key) == false) {
                        IdleCache.Add(COObject.Key, DateAndTime.Now);
                    }
                }
                try {
                    // A MAC is evicted once the seconds since its first miss exceed its session's
                    // IdleTimeout; with a timeout of 300, the first tick more than 300 s after the
                    // miss removes it. GetSessionInfo returns a zeroed result for rows with no
                    // username, so such clients never expire here. The IP lookups in ARPCache must
                    // come before ARPCache.Remove.
                    foreach (DictionaryEntry IdleObject in new Hashtable(IdleCache)) {
                        SessionInfo SessionInfos = GetSessionInfo(Conversions.ToString(IdleObject.Key), false);
                        DateTime IdleTimer = Conversions.ToDate(IdleObject.Value);
                        if (SessionInfos.IdleTimeout > 0) {
                            if (DateAndTime.Now.Subtract(IdleTimer).TotalSeconds > SessionInfos.IdleTimeout) {
                                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Client entry cleared due to idle timeout expiry: " + Conversions.ToString(ARPCache[IdleObject.Key]) + " (" + Conversions.ToString(IdleObject.Key) + ")" + "\r\n");
                                IdleCache.Remove(IdleObject.Key.ToString()); if (BlacklistEP)
                                {
                                    FirstFailureTable.Remove(Conversions.ToString(ARPCache[IdleObject.Key]));
                                    FailureCountTable.Remove(Conversions.ToString(ARPCache[IdleObject.Key]));
                                }
                                RemoveFromARPTable(Conversions.ToString(IdleObject.Key));
                                Clear(Conversions.ToString(ARPCache[IdleObject.Key]), 4);
                                ARPCache.Remove(IdleObject.Key);
                                UpdateGUI("RemoveSession", Conversions.ToString(IdleObject.Key));
                            }
                        }
                    }
                } catch (Exception exception) {
                   ProjectData.SetProjectError(exception);
                   ProjectData.ClearProjectError();
                }
                UpdatingARpTable = false;
            }
        }

        /// <summary>
        /// Polls every 20 ms until Updating is false. It does not set the flag itself; writers set
        /// it right after returning.
        /// </summary>
        private static void Wait() {
            if (Updating) {
                while (true) {
                    if (!Updating) break;
                    Thread.Sleep(20);
                }
            }
        }

        /// <summary>
        /// Looks up a row by IP when IPAddr is true, otherwise by MAC. Fields are filled only when
        /// exactly one row matches and its username is not DBNull; in every other case the default
        /// struct is returned, with IdleTimeout and AuthorizedTime equal to 0.
        /// </summary>
        private static SessionInfo GetSessionInfo(string Prm, bool IPAddr) {
            Wait();
            SessionInfo Result = default(SessionInfo);
            try {
                DataRow[] Sess;
                if (IPAddr) {
                    Sess = ARPTable.Select("ipaddress='" + Prm + "'");
                } else {
                    Sess = ARPTable.Select("macaddress='" + Prm + "'");
                }
                if (Sess.Length == 1) {
                    if (Sess[0]["username"] != DBNull.Value) {
                        Result.MACAddr = Conversions.ToString(Sess[0]["macaddress"]);
                        Result.IPAddr = Conversions.ToString(Sess[0]["ipaddress"]);
                        Result.Username = Conversions.ToString(Sess[0]["username"]);
                        Result.Authorized = Conversions.ToDate(Sess[0]["connected"]);
                        Result.AuthorizedTime = Conversions.ToInteger(Sess[0]["authorizedtime"]);
                        Result.IdleTimeout = Conversions.ToInteger(Sess[0]["idletimeout"]);
                    }
                }
            }
            catch (Exception exception) {
                // Lookup errors are logged only when Logging is on, and the default result is
                // still returned.
                ProjectData.SetProjectError(exception);
                Exception ex = exception;
                if (Logging != 0) {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (GetSessionInfo) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
                ProjectData.ClearProjectError();
            }
            return Result;
        }

        /// <summary>
        /// Counts rows whose AuthorizedTime is above 0 and returns 0 if the select fails.
        /// </summary>
        private static int GetSessionCnt() {
            Wait();
            int Result;
            try {
                DataRow[] Sessions = ARPTable.Select("AuthorizedTime>0");
                Result = Sessions.Length;
            }
            catch (Exception exception) {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
                Result = 0;
            }
            return Result;
        }

        /// <summary>
        /// Holds Updating for the whole insert-or-update and releases it after the catch, so a
        /// failure still frees the table.
        /// </summary>
        private static void AddtoARPTable(string MACAddress, string IpAddress) {
            Wait();
            Updating = true;
            try {
                DataRow[] Sess = ARPTable.Select("macaddress='" + MACAddress + "'");
                if (Sess.Length == 0) {
                    // Values are set by column position: MAC, IP, 0, DBNull, 0. That order must
                    // match the column layout of ARPTable, and the DBNull fourth column is the one
                    // GetSessionInfo treats as "no username".
                    DataRow r = ARPTable.NewRow();
                    r[0] = MACAddress;
                    r[1] = IpAddress;
                    r[2] = 0;
                    r[3] = DBNull.Value;
                    r[4] = 0;
                    ARPTable.Rows.Add(r);
                } else {
                    // A row that already exists for this MAC only has its IP replaced.
                    Sess[0]["ipaddress"] = IpAddress;
                }
                ARPTable.AcceptChanges();
            }
            catch (Exception exception) {
                ProjectData.SetProjectError(exception);
                Exception ex = exception;
                if (Logging != 0) {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (AddtoARPTable) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
                ProjectData.ClearProjectError();
            }
            Updating = false;
        }

        /// <summary>
        /// Deletes every row with this MAC under the Updating flag; AcceptChanges then turns the
        /// deleted rows into actual removals from the table.
        /// </summary>
        private static void RemoveFromARPTable(string MACAddress) {
            Wait();
            Updating = true;
            try {
                DataRow[] Sess;
                Sess = ARPTable.Select("macaddress='" + MACAddress + "'");
                if (Sess.Length > 0) {
                    foreach (DataRow r in Sess) {
                        r.Delete();
                    }
                }
                ARPTable.AcceptChanges();
            }
            catch (Exception exception) {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
            }
            Updating = false;
        }

        /// <summary>
        /// Starts the program hidden, without shell execution and with stdout redirected, and
        /// returns that stream. The caller reads it to the end and closes it.
        /// </summary>
        public static StreamReader ExecuteCommandLine(string file, string arguments = "") {
            Process proc;
            ProcessStartInfo ProcessInfo = new ProcessStartInfo();
            ProcessInfo.CreateNoWindow = true;
            ProcessInfo.WindowStyle = ProcessWindowStyle.Hidden;
            ProcessInfo.UseShellExecute = false;
            ProcessInfo.RedirectStandardOutput = true;
            ProcessInfo.FileName = file;
            ProcessInfo.Arguments = arguments;
            proc = Process.Start(ProcessInfo);
            return proc.StandardOutput;
        }

        private static bool IsIpInNetwork(IPAddress ip, IPAddress network) {
            Int64 mask;
            var net = BitConverter.ToUInt32(network.GetAddressBytes(), 0);
            mask = BitConverter.ToUInt32(IPAddress.Parse("255.255.255.0").GetAddressBytes(), 0);
            return ((mask & net) == (mask & BitConverter.ToUInt32(ip.GetAddressBytes(), 0)));
        }

        /// <summary>
        /// Creates the "FenvoTro" source in the Application log on the local machine if it is
        /// missing, then writes the entry with event ID 0. Failures, such as lacking rights to
        /// create the source, are swallowed.
        /// </summary>
        private static int WritetoEventLog(string sEvent, EventLogEntryType MessType) {
            int returnvalue = default;
            try {
                const string sSource = "FenvoTro"; const string sLog = "Application"; const string sMachine = ".";
                if (!EventLog.SourceExists(sSource, sMachine)) {
                    EventLog.CreateEventSource(sSource, sLog);
                }
                using (var eventLog = new EventLog(sLog, sMachine, sSource)) {
                    eventLog.WriteEntry(sEvent, MessType, 0);
                }
                returnvalue = 0;
            }
            catch (Exception exception) {
                ProjectData.SetProjectError(exception);
                ProjectData.ClearProjectError();
            }
            return returnvalue;
        }
    }
}
