/*
 * Manages the client sessions held in ARPTable and the network listeners around them. Clear,
 * CheckSessionTimeout, CheckSessionCache and CheckQuarantine end sessions or expire cached
 * entries. The first two of these delete the client's firewall filter, send a RADIUS accounting
 * stop on a background thread when accounting is on, and reset the row. DNSListener and RadAuth
 * block on UDP sockets and hand each datagram to a worker thread, while Resolver, Remained and the
 * other helpers serve those workers. Clear sets the shared Updating flag around its table changes,
 * and RadAcctId is a shared counter bumped before each accounting request.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FenvoTro
{
    public partial class FenvoTro : ServiceBase
    {
        /// <summary>
        /// Ends the session of one client, or of every client when IpAddress is null or empty.
        /// Columns are read by position, and their use here parallels the named columns of
        /// CheckSessionTimeout: 0 MAC, 1 IP, 2 authorized, 3 connected, 4 authorized time, 5 filter
        /// id and 6 user name. Any exception ends the pass early and is logged when Logging is
        /// nonzero.
        /// </summary>
        private static void Clear(string IpAddress, int Reason)
        {
            try
            {
                DataRow[] Rows;
                if ((IpAddress ?? "") != (""))
                {
                    // A single-client clear waits one second before taking the table; a full clear
                    // starts at once.
                    Thread.Sleep(1000);
                }
                // Wait runs before Updating is set, and Updating stays set until AcceptChanges has
                // run.
                Wait();

                Updating = true;
                if ((IpAddress ?? "") != (""))
                {
                    // Single quotes are doubled so the address is a valid literal in the DataTable
                    // filter expression. An address with no row yields an empty array, and then
                    // nothing is changed.
                    Rows = ARPTable.Select("ipaddress='" + IpAddress.Replace("'", "''") + "'");
                }
                else
                {
                    Rows = ARPTable.Select();
                }
                foreach (DataRow Row in Rows)
                {
                    // A null filter id means this row has no filter to delete.
                    if (Row[5] != Convert.DBNull)
                    {
                        FwpmFilterDeleteById0(engine, Conversions.ToULong(Row[5]));
                    }
                    // Accounting is sent only for rows that have a connect time, because the
                    // session length is measured from it.
                    if (AcctEnabled && Row[3] != Convert.DBNull)
                    {
                        int Secs;
                        // Session length in whole seconds: connected at 10:00:00 with now at
                        // 10:25:30 gives 1530.
                        Secs = (int)(Math.Round(DateAndTime.Now.Subtract(DateTime.Parse(Row[3].ToString())).TotalSeconds));

                        var Packet = new Hashtable();

                        // The session id is a hash of the connect-time text followed by the user
                        // name. The same id is removed from SessionIDs below, so a later
                        // disconnect request no longer finds this client.
                        var SessionId = Generatehash(Conversions.ToString(Operators.ConcatenateObject(Row[3].ToString(), Row[6])));

                        // Keys are 'vendor|attribute|type' strings read by the accounting client.
                        // Vendor 1 keys carry standard attributes, and the 14122 keys carry the
                        // location pair added below.
                        Packet.Add("1|1|string", Row[6]);
                        // The cause is 11 for a full clear and the caller's Reason otherwise;
                        // RadAuthClass passes 6.
                        Packet.Add("1|49|integer", Interaction.IIf((IpAddress ?? "") == (""), 11, Reason));
                        Packet.Add("1|4|ipaddr", ScopeAddress);
                        Packet.Add("1|8|ipaddr", Row[1]);
                        Packet.Add("1|31|string", Row[0]);
                        Packet.Add("1|30|string", MyMAC);
                        Packet.Add("1|44|string", SessionId);
                        Packet.Add("1|46|integer", Secs);
                        Packet.Add("1|40|integer", 2);
                        SessionIDs.Remove(SessionId);

                        if (WISPrEnabled)
                        {
                            Packet.Add("14122|1|string", WISPrLocation);
                            Packet.Add("14122|2|string", WISPrLocationName);
                        }

                        // The request id counts up by one and wraps once it has passed 256: 255
                        // becomes 256, 256 becomes 257, and 257 becomes 1.
                        if (RadAcctId > 256)
                        {
                            RadAcctId = 1;
                        }
                        else
                        {
                            RadAcctId += 1;
                        }

                        // The request runs on a background thread, so Clear does not wait for the
                        // accounting server and the thread does not keep the process alive.
                        var Th = new Thread(RADIUSAcctClient);
                        RADIUSAcctRequest Req;
                        Req.Server = RADIUSAcctServer;
                        Req.Port = RADIUSAcctPort;
                        Req.secret = Encoding.ASCII.GetBytes(RADIUSAcctSecret);
                        Req.Packet = Packet;
                        Req.Id = RadAcctId;
                        // Start is false here, as it is in CheckSessionTimeout, since both of them
                        // end a session.
                        Req.Start = false;
                        Th.IsBackground = true;
                        Th.Start(Req);
                    }
                    // The row stays in the table but is reset to unauthorized with a zero filter
                    // id and no connect time.
                    Row[2] = 0;
                    Row[3] = Convert.DBNull;
                    Row[4] = 0;
                    Row[5] = 0;
                    // The GUI receives 'mac;ip;N/A;N/A;N/A' for the cleared client.
                    UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Row[0], ";"), Row[1]), ";N/A;N/A;N/A")));
                }
                // Commits the row edits, so the table holds no pending changes once Updating is
                // cleared.
                ARPTable.AcceptChanges();
                Updating = false;
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (Logging != 0)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (Clear) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
                // Updating is cleared on failure too, so the flag does not stay set after an
                // exception.
                Updating = false;
                ProjectData.ClearProjectError();
            }
        }

        private static uint IPToInteger(string Expression)
        {
            uint IPToInteger = default;
            try
            {
                string[] Items;
                Items = Expression.Split('.');
                string Hex;
                Hex = "";
                int i;
                int Num;
                i = 0;
                do
                {
                    Num = Conversions.ToInteger(Items[i]);
                    // Values below 16 get a leading zero so that every octet takes exactly two hex
                    // digits: 1 becomes '01', not '1'.
                    if (Num < 16)
                    {
                        Hex = Hex + "0" + Num.ToString("X");
                    }
                    else
                    {
                        Hex += Num.ToString("X");
                    }
                    i += 1;
                }
                while (i <= 3);
                IPToInteger = uint.Parse(Hex, global::System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                IPToInteger = 0;
                ProjectData.ClearProjectError();
            }
            return IPToInteger;
        }

        /// <summary>
        /// Returns the connect time of the single row for IpAddress. It returns the current time
        /// instead when there is no row, more than one row, or a value that cannot be converted to
        /// a date.
        /// </summary>
        private static DateTime ConnectedDate(string IpAddress)
        {
            DateTime ConnectedDate = default;
            try
            {
                DataRow[] Rows;
                Rows = ARPTable.Select("ipaddress='" + IpAddress.Replace("'", "''") + "'");
                if (Rows.Length == 1)
                {
                    ConnectedDate = Conversions.ToDate(Rows[0]["connected"]);
                }
                else
                {
                    ConnectedDate = DateAndTime.Now;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ConnectedDate = DateAndTime.Now;
                ProjectData.ClearProjectError();
            }
            return ConnectedDate;
        }

        /// <summary>
        /// Returns the time left in a client's session, computed as connect time plus
        /// authorizedtime seconds minus now. The result is rounded to seconds when Second is true
        /// and to minutes otherwise. For example, connected at 10:00 with 3600 authorized seconds
        /// and now at 10:20 gives 2400 or 40. An expired session gives a negative number, and a
        /// missing, duplicated or unreadable row gives 0.
        /// </summary>
        private static int Remained(string IpAddress, bool Second)
        {
            int Remained = default;
            try
            {
                DataRow[] Rows;
                Rows = ARPTable.Select("ipaddress='" + IpAddress.Replace("'", "''") + "'");
                if (Rows.Length == 1)
                {
                    DateTime Expire;
                    Expire = Conversions.ToDate(Rows[0]["connected"]);
                    Expire = Expire.AddSeconds(Convert.ToDouble(Rows[0]["authorizedtime"]));
                    if (Second)
                    {
                        Remained = (int)(Math.Round(Expire.Subtract(DateAndTime.Now).TotalSeconds));
                    }
                    else
                    {
                        Remained = (int)(Math.Round(Expire.Subtract(DateAndTime.Now).TotalMinutes));
                    }
                }
                else
                {
                    Remained = 0;
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                Remained = 0;
                ProjectData.ClearProjectError();
            }
            return Remained;
        }
        /// <summary>
        /// Copies length bytes of input, starting at start, into a new array; a slice outside input
        /// makes Array.Copy throw.
        /// </summary>
        private static byte[] GetBytes(byte[] input, int start, int length)
        {
            byte[] buff = new byte[length];
            Array.Copy(input, start, buff, 0, length);
            return buff;
        }
        /// <summary>
        /// Writes one access-log line in the NCSA combined layout: host, timestamp, request line,
        /// response code, size, referer and user agent. Fields it cannot find stay '-' and the size
        /// stays 0. A parse exception is swallowed, and the line is still written with whatever was
        /// gathered.
        /// </summary>
        private static void NCSALogWriter(string httprequest, string ResponseCode, string MyHost)
        {
            int BodyLength;
            string Referer;
            string UserAgent;
            string FirstLine;
            FirstLine = "-";
            Referer = "-";
            UserAgent = "-";
            BodyLength = 0;
            try
            {
                if (httprequest.Split('\r').Length > 0)
                {
                    // The request line is everything before the first carriage return, and the
                    // size logged is the length of the rest of the request. For example, a
                    // 300-character request with a 40-character first line logs 260.
                    FirstLine = (string)(httprequest.Split('\r').GetValue(0));
                    BodyLength = httprequest.Length - (int)(FirstLine.Length);
                }
                // Multiline makes $ match before each newline, so group 2 is the rest of the first
                // matching header line; the leftover carriage return is stripped afterwards.
                if (Regex.Match(httprequest, "(Referer:\\s)(.*)($)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Success)
                {
                    Referer = Regex.Match(httprequest, "(Referer:\\s)(.*)($)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[2].Value.Replace("\r", "").Replace("\n", "");
                }
                if (Regex.Match(httprequest, "(User-Agent:\\s)(.*)($)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Success)
                {
                    UserAgent = Regex.Match(httprequest, "(User-Agent:\\s)(.*)($)", RegexOptions.Multiline | RegexOptions.IgnoreCase).Groups[2].Value.Replace("\r", "").Replace("\n", "");
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            LogWriter(writer, MyHost + " - - [" + DateAndTime.Now.ToString("dd/MMM/yyyy HH:mm:ss K") + "] \"" + FirstLine + "\" " + ResponseCode + " " + BodyLength + " \"" + Referer + "\" \"" + UserAgent + "\"\r\n");
        }

        /// <summary>
        /// Runs until StopDNSThread is set, blocking on udplistener for each DNS query. DNSEp is
        /// overwritten with each sender's address and port, so the reply can go back to that
        /// sender. Each non-empty datagram is answered by a UDPSender on its own background thread,
        /// so a slow upstream lookup does not hold up the next query.
        /// </summary>
        public static void DNSListener()
        {
            SendPacket ToSend;
            while (!StopDNSThread)
            {
                try
                {
                    ToSend = new SendPacket();
                    ToSend.message = udplistener.Receive(ref DNSEp);
                    if (ToSend.message.Length > 0)
                    {
                        ToSend.sendto = DNSEp.Address.ToString();
                        ToSend.sendtoport = DNSEp.Port;
                        ToSend.receivedport = 53;
                        var Sender = new UDPSender(ToSend);
                        var Th = new Thread(Sender.SendUDPPacket);
                        Th.IsBackground = true;
                        Th.Start();
                    }
                }
                catch (IOException ex)
                {
                    // IO errors and thread aborts are dropped silently. Other errors are logged
                    // only when Logging is above 2 and DNSLogging is on, and in every case the
                    // loop goes on.
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                catch (ThreadAbortException ex)
                {
                    ProjectData.SetProjectError(ex);
                    ProjectData.ClearProjectError();
                }
                catch (Exception ex)
                {
                    ProjectData.SetProjectError(ex);
                    if (Logging > 2 & DNSLogging)
                    {
                        LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (DNS): " + ex.Message.Replace("\r\n", " ") + "\r\n");
                    }
                    ProjectData.ClearProjectError();
                }
            }
            // The listener socket is closed once the loop sees StopDNSThread.
            udplistener.Close();
        }

        /// <summary>
        /// Forwards a raw DNS query to each IPv4 DNS server configured on any interface of this
        /// machine, skipping ScopeAddress. It returns the first reply whose transaction id matches,
        /// or null when no server answers.
        /// </summary>
        private static byte[] Resolver(byte[] Data)
        {
            Socket rSocket;
            NetworkInterface[] interfaces;
            IPEndPoint ClientEp;
            IPEndPoint DnsEp;
            try
            {
                // One socket on an ephemeral port serves every server. The 2-second receive
                // timeout makes ReceiveFrom throw, and the inner catch turns that into a move to
                // the next server.
                rSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
                ClientEp = new IPEndPoint(IPAddress.Any, 0);
                rSocket.Bind(ClientEp);
                rSocket.ReceiveTimeout = 2000;
                foreach (NetworkInterface Inter in interfaces)
                {
                    IPInterfaceProperties ipProps;
                    IPAddressCollection DnsSvr;
                    ipProps = Inter.GetIPProperties();
                    DnsSvr = ipProps.DnsAddresses;
                    if (DnsSvr.Count > 0)
                    {
                        foreach (IPAddress ip in DnsSvr)
                        {
                            if (ip.AddressFamily == AddressFamily.InterNetwork)
                            {
                                // Skipping ScopeAddress keeps queries away from the hotspot's own
                                // address.
                                if (Operators.ConditionalCompareObjectNotEqual(ip.ToString(), ScopeAddress, false))
                                {
                                    try
                                    {
                                        DnsEp = new IPEndPoint(ip, 53);
                                        DateTime time;
                                        time = DateAndTime.Now;
                                        rSocket.SendTo(Data, 0, Data.Length, SocketFlags.None, DnsEp);
                                        while (true)
                                        {
                                            byte[] buff;
                                            buff = new byte[1024];
                                            int i;
                                            EndPoint RemoteEp = DnsEp;
                                            i = rSocket.ReceiveFrom(buff, 0, buff.Length, SocketFlags.None, ref RemoteEp);
                                            DnsEp = (IPEndPoint)RemoteEp;
                                            // The 1024-byte buffer is cut to the i bytes actually
                                            // received, so the returned reply has no trailing
                                            // zeros.
                                            buff = (byte[])Utils.CopyArray(buff, new byte[i]);
                                            // The first two bytes are the DNS transaction id. A
                                            // reply with another id is ignored, and reading
                                            // continues until 2 seconds after the send; then the
                                            // next server is tried.
                                            if (buff[0] != Data[0] | buff[1] != Data[1])
                                            {
                                                if (DateAndTime.Now.Subtract(time).TotalMilliseconds > 2000)
                                                    break;
                                            }
                                            else
                                            {
                                                // On success the socket is closed before the reply
                                                // is returned.
                                                rSocket.Close();
                                                return buff;
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        ProjectData.SetProjectError(ex);
                                        ProjectData.ClearProjectError();
                                    }
                                }
                            }
                        }
                    }
                }
                rSocket.Close();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (Logging > 2 & DNSLogging)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (Resolver) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
                ProjectData.ClearProjectError();
            }
            return null;
        }

        /// <summary>
        /// Listens on UDP port 3799 for RADIUS disconnect requests until Terminating is set. Each
        /// datagram longer than 4 bytes is handed, with its sender's address and port, to a
        /// RadAuthClass worker on a background thread. A failure to bind the port, or any other
        /// error outside the loop, is logged when Logging is above 1 and ends the listener.
        /// </summary>
        public void RadAuth()
        {
            ReceivedCoAPacket Packet = default;
            try
            {
                RadAuthListener = new UdpClient(new IPEndPoint(IPAddress.Any, 3799));
                while (!Terminating)
                {
                    try
                    {
                        IPEndPoint EndPoint;
                        EndPoint = null;
                        byte[] ReceivedData;
                        ReceivedData = RadAuthListener.Receive(ref EndPoint);
                        if (ReceivedData.Length > 4 & !string.IsNullOrEmpty(EndPoint.Address.ToString()))
                        {
                            Packet.Packet = ReceivedData;
                            Packet.Endpoint = EndPoint.Address.ToString();
                            Packet.Port = EndPoint.Port;

                            var Auth = new RadAuthClass(Packet);
                            var Th = new Thread(Auth.SendRadAuthPacket);
                            Th.IsBackground = true;
                            Th.Start();
                        }
                    }
                    catch (SocketException ex)
                    {
                        // A socket error on one receive is dropped, and the loop keeps listening.
                        ProjectData.SetProjectError(ex);
                        ProjectData.ClearProjectError();
                    }
                    catch (Exception ex)
                    {
                        ProjectData.SetProjectError(ex);
                        if (Logging > 1)
                        {
                            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA - Main) " + ex.Message.Replace("\r\n", "") + "\r\n");
                        }
                        ProjectData.ClearProjectError();
                    }
                }
                RadAuthListener.Close();
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                if (Logging > 1)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA) " + ex.Message.Replace("\r\n", "") + "\r\n");
                }
                ProjectData.ClearProjectError();
            }
        }

        private static string SocketUsed(string Procotol, string IPAddr, string Prt)
        {
            string SocketUsed = "";
            Hashtable ProcNames;
            Hashtable PortList = new Hashtable();
            ProcNames = new Hashtable();
            var AllProcs = Process.GetProcesses();
            var startInfo = new ProcessStartInfo();
            startInfo.CreateNoWindow = true;
            startInfo.WindowStyle = ProcessWindowStyle.Hidden;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.FileName = "netstat";
            startInfo.Arguments = "-ano";
            foreach (var Proc in AllProcs)
            {
                // Process IDs are stored as strings so they match the PID text read from netstat.
                ProcNames.Add(Proc.Id.ToString(), (Proc.MainWindowTitle ?? "") == ("") ? Proc.ProcessName : Proc.MainWindowTitle);
            }
            var p = Process.Start(startInfo);
            try
            {
                var sOut = p.StandardOutput;
                try
                {
                    int i;
                    i = 0;
                    do
                    {
                        // The first three lines of netstat output are skipped before any entry is
                        // read.
                        sOut.ReadLine();
                        i += 1;
                    }
                    while (i <= 2);
                    while (!sOut.EndOfStream)
                    {
                        try
                        {
                            bool Listener;
                            string Proto;
                            string Lcl;
                            string Rmt;
                            string LocalIP;
                            string PortName;
                            string Pid;
                            string[] results;
                            var txt = sOut.ReadLine().Trim();
                            while (txt.Contains("  "))
                                txt = txt.Replace("  ", " ");
                            results = txt.Split(' ');
                            if (results.Length > 1)
                            {
                                bool mHit;
                                Lcl = results[1].Trim();
                                Rmt = results[3].Trim();
                                // A foreign address of '*:*' marks an entry with no state column,
                                // so its PID is the fourth field. Other entries count only when
                                // their state is LISTENING, and they take the PID from the fifth
                                // field.
                                if ((results[2].Trim() ?? "") == ("*:*"))
                                {
                                    mHit = true;
                                }
                                else
                                {
                                    mHit = false;
                                }
                                Listener = mHit;
                                // Addresses in brackets are skipped, so only IPv4 entries are
                                // recorded.
                                if (!Lcl.Contains("["))
                                {
                                    if ((Rmt ?? "") == ("LISTENING") | Listener)
                                    {
                                        Proto = results[0].ToUpper().Trim();
                                        LocalIP = Lcl.Split(':')[0];
                                        PortName = Lcl.Split(':')[1];
                                        if (Listener)
                                        {
                                            Pid = results[3].Trim();
                                        }
                                        else
                                        {
                                            Pid = results[4].Trim();
                                        }
                                        if (!PortList.ContainsKey(Lcl + ":" + Proto))
                                        {
                                            PortList.Add(Lcl + ":" + Proto, ProcNames.ContainsKey(Pid) ? ProcNames[Pid] : "Unknown");
                                        }
                                        if ((LocalIP ?? "") != ("0.0.0.0") && !PortList.ContainsKey(PortName + ":" + Proto))
                                        {
                                            PortList.Add(PortName + ":" + Proto, ProcNames.ContainsKey(Pid) ? ProcNames[Pid] : "Unknown");
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            ProjectData.SetProjectError(ex);
                            ProjectData.ClearProjectError();
                        }
                    }
                }
                finally
                {
                    if (sOut != null)
                    {
                        ((IDisposable)sOut).Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                ProjectData.SetProjectError(ex);
                ProjectData.ClearProjectError();
            }
            p.Dispose();
            if (PortList[IPAddr + ":" + Prt + ":" + Procotol] != null)
            {
                SocketUsed = (string)(PortList[IPAddr + ":" + Prt + ":" + Procotol]);
            }
            else
            {
                if (PortList["0.0.0.0:" + Prt + ":" + Procotol] != null)
                {
                    SocketUsed = (string)(PortList["0.0.0.0:" + Prt + ":" + Procotol]);
                }
            }
            if ((IPAddr ?? "") == ("0.0.0.0") & (SocketUsed ?? "") == (""))
            {
                SocketUsed = (string)(PortList[Prt + ":" + Procotol]);
            }
            return SocketUsed;
        }

        /// <summary>
        /// Drops a cached session once it is older than CacheSessions days, counted as
        /// CacheSessions * 1440 minutes; a value of 2 gives 2880 minutes. Keys not in the cache are
        /// ignored.
        /// </summary>
        static void CheckSessionCache(string avpitem)
        {
            if (SessionCache.ContainsKey(avpitem))
            {
                SessionCacheEntry Entry;
                var Ent = DateAndTime.Now;
                Entry = (SessionCacheEntry)(SessionCache[avpitem]);
                if (Ent.Subtract(Entry.EntryTime).TotalMinutes > CacheSessions * 1440)
                {
                    RemoveSession(avpitem);
                }
            }
        }

        /// <summary>
        /// Ends an authorized session whose connect time lies further back than its authorizedtime
        /// seconds; connected at 10:00 with 3600 seconds expires after 11:00:00. It logs the
        /// expiry, deletes the firewall filter and sends an accounting stop with cause 5 when
        /// accounting is on. It then resets the row by column name, the same way Clear does by
        /// position.
        /// </summary>
        static void CheckSessionTimeout(DataRow row)
        {
            if (Conversions.ToBoolean(row["authorized"]) && !(row["connected"] == Convert.DBNull))
            {
                // The elapsed seconds are compared with the authorizedtime value through VB's
                // late-bound comparison.
                if (Operators.ConditionalCompareObjectGreater(DateAndTime.Now.Subtract(Conversions.ToDate(row["connected"])).TotalSeconds, row["authorizedtime"], false))
                {
                    LogWriter(writer, Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Client access disabled due to session timeout expiry: ", row["ipaddress"]), " ("), row["macaddress"]), "); "), row["username"]), "\r\n")));
                    FwpmFilterDeleteById0(engine, Conversions.ToULong(row["filterid"]));
                    if (AcctEnabled)
                    {
                        SessionInfo SInfo;
                        int Secs;
                        SInfo.Authorized = Conversions.ToDate(row["connected"]);
                        SInfo.Username = Conversions.ToString(row["username"]);
                        Secs = (int)(Math.Round(DateAndTime.Now.Subtract(SInfo.Authorized).TotalSeconds));
                        var Packet = new Hashtable();
                        string SessionId;

                        // Same id scheme as Clear: the connect time as text, followed by the user
                        // name, hashed.
                        SessionId = Generatehash(Conversions.ToString(SInfo.Authorized) + SInfo.Username);
                        Packet.Add("1|1|string", SInfo.Username);
                        Packet.Add("1|49|integer", 5);
                        Packet.Add("1|4|ipaddr", ScopeAddress);
                        Packet.Add("1|8|ipaddr", row["ipaddress"]);
                        Packet.Add("1|31|string", row["macaddress"]);
                        Packet.Add("1|30|string", MyMAC);
                        Packet.Add("1|44|string", SessionId);
                        Packet.Add("1|46|integer", Secs);
                        Packet.Add("1|40|integer", 2);
                        if (WISPrEnabled)
                        {
                            Packet.Add("14122|1|string", WISPrLocation);
                            Packet.Add("14122|2|string", WISPrLocationName);
                        }
                        // Same wrap as in Clear: after 257 the id restarts at 1.
                        if (RadAcctId > 256)
                        {
                            RadAcctId = 1;
                        }
                        else
                        {
                            RadAcctId += 1;
                        }
                        var Th = new Thread(RADIUSAcctClient);
                        RADIUSAcctRequest Req;
                        Req.Server = RADIUSAcctServer;
                        Req.Port = RADIUSAcctPort;
                        Req.secret = Encoding.ASCII.GetBytes(RADIUSAcctSecret);
                        Req.Packet = Packet;
                        Req.Id = RadAcctId;
                        Req.Start = false;
                        Th.IsBackground = true;
                        Th.Start(Req);
                    }
                    row["authorized"] = 0;
                    // With authorized at 0 and connected set to DBNull, this check skips the row
                    // from now on, and Remained returns 0 for the client.
                    row["connected"] = global::System.DBNull.Value;
                    row["authorizedtime"] = 0;
                    row["filterid"] = 0;
                    UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(row["macaddress"], ";"), row["ipaddress"]), ";N/A;N/A;N/A")));
                }
            }
        }

        /// <summary>
        /// Lifts a quarantine once QuarantinePeriod seconds have passed since its EntryDate,
        /// notifying the GUI and logging when Logging is above 0. With a 600-second period, an
        /// entry added at 10:00 is released at 10:10:00 or later. Keys not in the table are
        /// ignored.
        /// </summary>
        static void CheckQuarantine(string EPitem)
        {
            if (QuarantineTable.ContainsKey(EPitem))
            {
                QuarantineUnit Entry;
                var Ent = DateAndTime.Now;
                Entry = (QuarantineUnit)(QuarantineTable[EPitem]);
                if (Ent.Subtract(Entry.EntryDate).TotalSeconds >= QuarantinePeriod)
                {
                    QuarantineTable.Remove(EPitem);
                    UpdateGUI("UnSetQuarantine", EPitem);
                    if (Logging > 0)
                        LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - " + EPitem + " has been removed from quarantine list.\r\n");
                }
            }
        }
    }
}
