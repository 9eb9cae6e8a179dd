/*
 * Starts the Windows service and holds the RADIUS client code. OnStart reads the settings and file
 * paths, opens the daily log and builds the in-memory ARP table. It then adds a Windows Filtering
 * Platform block filter and enables Internet Connection Sharing between the configured public and
 * private adapters. After that it starts the HTTP/HTTPS portal, DNS and optional RADIUS threads,
 * the performance counters and a 5-second timer. The RADIUS helpers encode Access-Request and
 * Accounting-Request packets, send them over UDP with retries and accept only replies whose
 * Response Authenticator matches. The helpers share static state with OnStart (writer, Logging,
 * the counters and PerformanceCounterInitialized), so OnStart must have set those up before any
 * RADIUS call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using NETCONLib;

namespace FenvoTro
{
    public partial class FenvoTro : ServiceBase
    {
        /// <summary>
        /// Culture fixed to en-US, so formatting that uses it does not depend on the machine's
        /// regional settings.
        /// </summary>
        internal static CultureInfo MyCultureInfo = new CultureInfo("en-US");

        // This is used by the SCM when a Start command is received
        protected override void OnStart(string[] args)
        {
            // Every path is built from the executable's directory rather than the current
            // directory.
            string AppPath = My.MyProject.Application.Info.DirectoryPath;
            sINIFile = AppPath + @"\FenvoTro.ini";
            Conn_Str = "Data Source=" + Path.Combine(AppPath, "FenvoTro.db");
            isConn_Str_Initialized = true;
            wrapper = new Simple3Des(ServiceName);
            Terminating = false;
            StopDNSThread = false;
            // A return of 1 means the settings could not be read; an exception thrown from OnStart
            // makes the service fail to start.
            if (Read_Settings(true) == 1)
            {
                WritetoEventLog("Settings could not be read from " + sINIFile + " (PublicNetwork and PrivateNetwork are needed). The service is stopping.", EventLogEntryType.Error);
                throw new InvalidOperationException("Settings could not be read from " + sINIFile + ".");
            }

            Freeware = true;
            Directory.CreateDirectory(AppPath + @"\Logs");
            // One log file per calendar day of the start, opened in append mode, so a restart on
            // the same day adds to the existing file.
            LogFile = AppPath + @"\Logs\FenvoTro-" + DateAndTime.Now.ToString("yyyyMMdd") + ".log";
            writer = new StreamWriter(LogFile, true);
            // AutoFlush writes each entry to disk at once, so the log stays complete if the
            // process ends abruptly.
            writer.AutoFlush = true;
            StartTime = DateAndTime.Today;
            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - FenvoTro Service " + My.MyProject.Application.Info.Version.ToString() + " (Revision " + Conversions.ToString(My.MyProject.Application.Info.Version.Revision) + ") is being started (" + Environment.OSVersion.ToString() + ").\r\n");
            WritetoEventLog("FenvoTro Service is being started.", EventLogEntryType.Information);
            LogSender = new UdpClient();
            CheckTables();

            // One row per client: MAC and IP address, authorization flag, connection time, granted
            // session time, the ulong filter id that Filtering Platform hands out, user name and
            // idle timeout.
            ARPTable = new DataTable();
            ARPTable.Columns.Add("macaddress", typeof(string));
            ARPTable.Columns.Add("ipaddress", typeof(string));
            ARPTable.Columns.Add("authorized", typeof(int));
            ARPTable.Columns.Add("connected", typeof(DateTime));
            ARPTable.Columns.Add("authorizedtime", typeof(int));
            ARPTable.Columns.Add("filterid", typeof(ulong));
            ARPTable.Columns.Add("username", typeof(string));
            ARPTable.Columns.Add("idletimeout", typeof(int));

            // The adapter is matched by its Description, ignoring case. If it has several IPv4
            // addresses, the last one wins, and if no adapter matches, ScopeAddress keeps its
            // earlier value.
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (string.Compare(adapter.Description, PrivateNetwork, true) == 0)
                {
                    foreach (UnicastIPAddressInformation ip in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (ip.Address.AddressFamily == AddressFamily.InterNetwork)
                            ScopeAddress = ip.Address.ToString();
                    }
                }
            }
            MyMAC = GetMacAddress(PrivateNetwork);
            // The bytes of DNSTTL are reversed from BitConverter's host order, to match how
            // RADIUSPacket encodes integers.
            TTLValue = ReverseBytes(BitConverter.GetBytes(DNSTTL));
            ReadPortalContent(AppPath + @"\Views\");

            // Windows Filtering Platform: a dynamic session, our sublayer and the base rules
            session = new FWPM_SESSION0();
            // In a dynamic session, the objects added through this engine handle are removed by
            // Filtering Platform when the handle is closed.
            session.flags = FWPM_SESSION_FLAG_DYNAMIC;
            _sessionContentLen = Marshal.SizeOf(typeof(FWPM_SESSION0));
            // The session struct is copied to unmanaged memory because FwpmEngineOpen0 takes a
            // pointer; the buffer is kept in a field.
            _sessionContent = Marshal.AllocHGlobal(_sessionContentLen);
            Marshal.StructureToPtr(session, _sessionContent, false);
            uint Result = FwpmEngineOpen0(null, RPC_C_AUTHN_DEFAULT, IntPtr.Zero, _sessionContent, out engine);
            var SubLayer = new FWPM_SUBLAYER0();
            SubLayer.subLayerKey = SubLayerGuid;
            SubLayer.displayData.name = "FenvoTro";
            SubLayer.weight = 0x100;
            _sublayerContentLen = Marshal.SizeOf(SubLayer);
            _sublayerContent = Marshal.AllocHGlobal(_sublayerContentLen);
            Marshal.StructureToPtr(SubLayer, _sublayerContent, false);
            // Result is reused, so the status logged below is the one from adding the sublayer,
            // not from opening the engine.
            Result = FwpmSubLayerAdd0(engine, _sublayerContent, IntPtr.Zero);
            var Filter = new FWPM_FILTER0();
            Filter.subLayerKey = SubLayerGuid;
            // The filter has no conditions, so within this sublayer it matches all outbound IPv4
            // transport-layer traffic.
            Filter.layerKey = FWPM_LAYER_OUTBOUND_TRANSPORT_V4;
            Filter.displayData.name = "Block Unauthenticated Out";
            Filter.action.type = FWP_ACTION_BLOCK;
            IntPtr pFilter = Marshal.AllocHGlobal(Marshal.SizeOf(Filter));
            Marshal.StructureToPtr(Filter, pFilter, false);
            ulong Id;
            // A status of 0 means success; only then is the filter id stored under its display
            // name in BasicRules.
            if (FwpmFilterAdd0(engine, pFilter, null, out Id) == 0U)
                BasicRules[Filter.displayData.name] = Id;
            if (Logging > 0 && Result != 0U)
                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Filtering Platform sublayer could not be added (" + Result.ToString() + ").\r\n");

            // Internet Connection Sharing between the public and the private network
            try
            {
                // Each connection's GUID is mapped to its sharing configuration, and the GUIDs of
                // the adapters named PublicNetwork and PrivateNetwork are recorded.
                NetSharingMgr = (INetSharingManager)Interaction.CreateObject("HNetCfg.HNetShare");
                everyConn = NetSharingMgr.EnumEveryConnection;
                ConnPropList = new Dictionary<Guid, INetSharingConfiguration>();
                foreach (INetConnection Conn in everyConn)
                {
                    INetConnectionProps Props = NetSharingMgr.get_NetConnectionProps(Conn);
                    Guid ConnGuid = new Guid(Props.Guid);
                    ConnPropList[ConnGuid] = NetSharingMgr.get_INetSharingConfigurationForINetConnection(Conn);
                    if (string.Compare(Props.DeviceName, PublicNetwork, true) == 0)
                        PublicNetworkGUID = ConnGuid;
                    if (string.Compare(Props.DeviceName, PrivateNetwork, true) == 0)
                        PrivateNetworkGUID = ConnGuid;
                }
                // If either GUID is not among the enumerated connections, this lookup throws and
                // the catch only logs it. The service then runs without sharing, or with only the
                // public side enabled if the second call is the one that fails.
                ConnPropList[PublicNetworkGUID].EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PUBLIC);
                ConnPropList[PrivateNetworkGUID].EnableSharing(tagSHARINGCONNECTIONTYPE.ICSSHARINGTYPE_PRIVATE);
            }
            catch (Exception ex)
            {
                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (ICS) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
            }

            // HTTPServerRunning is false when port 80 could not be bound.
            HTTPServer = StartHTTPListener(80, false, ref HTTPServerThread);
            HTTPServerRunning = HTTPServer != null;
            // HTTPS runs only if TLSEnabled is set and the certificate in ServerCertStr loads; a
            // load failure is logged and leaves HTTPSServer unset.
            if (TLSEnabled)
            {
                try
                {
                    ServerCert = new X509Certificate2(ServerCertStr);
                    HTTPSServer = StartHTTPListener(443, true, ref HTTPSServerThread);
                    HTTPSServerRunning = HTTPSServer != null;
                }
                catch (Exception ex)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Server certificate could not be loaded: " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
            }

            try
            {
                // DNS listens on UDP 53 on every interface; if the port is taken, the log names
                // the process that holds it.
                DNSEp = new IPEndPoint(IPAddress.Any, 53);
                udplistener = new UdpClient(DNSEp);
                DNSThread = new Thread(DNSListener);
                // The thread runs in the background, so it does not keep the process alive on
                // shutdown.
                DNSThread.IsBackground = true;
                DNSThread.Start();
            }
            catch (SocketException ex)
            {
                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - DNS port 53 is in use by " + SocketUsed("UDP", "0.0.0.0", "53") + ".\r\n");
            }

            // The RadAuth thread is started only when AcctEnabled is set.
            if (AcctEnabled)
            {
                var RadAuthThread = new Thread(RadAuth);
                RadAuthThread.IsBackground = true;
                RadAuthThread.Start();
            }

            try
            {
                // The category is created only once per machine. Every counter is an item count
                // except the per-second DNS rate counter.
                if (!PerformanceCounterCategory.Exists("FenvoTro"))
                {
                    var Counters = new CounterCreationDataCollection();
                    foreach (string CounterName in new[] { "Total MAC Addresses", "Total Sessions", "Total Used Memory", "DNS Requests Received", "Quarantined Endpoints", "RADIUS Auth Requests Sent", "RADIUS Auth Replies Received", "RADIUS Auth Timeouts", "RADIUS Acct Requests Sent", "RADIUS Acct Replies Received", "RADIUS Acct Timeouts" })
                        Counters.Add(new CounterCreationData(CounterName, CounterName, PerformanceCounterType.NumberOfItems64));
                    Counters.Add(new CounterCreationData("DNS Requests Received/sec", "DNS Requests Received/sec", PerformanceCounterType.RateOfCountsPerSecond32));
                    PerformanceCounterCategory.Create("FenvoTro", "FenvoTro Service", PerformanceCounterCategoryType.SingleInstance, Counters);
                }
                // The false argument opens each counter as writable. Any failure in this block,
                // such as lacking the right to create the category, clears
                // PerformanceCounterInitialized, and RADIUSExchange then skips its increments.
                totalMACCnt = new PerformanceCounter("FenvoTro", "Total MAC Addresses", false);
                totalSessionsCnt = new PerformanceCounter("FenvoTro", "Total Sessions", false);
                totalUsedMemoryCnt = new PerformanceCounter("FenvoTro", "Total Used Memory", false);
                DNSReqRecvdCnt = new PerformanceCounter("FenvoTro", "DNS Requests Received", false);
                DNSReqRecvdRateCnt = new PerformanceCounter("FenvoTro", "DNS Requests Received/sec", false);
                QuaCnt = new PerformanceCounter("FenvoTro", "Quarantined Endpoints", false);
                RADIUSAuthReqSentCnt = new PerformanceCounter("FenvoTro", "RADIUS Auth Requests Sent", false);
                RADIUSAuthRepRecvCnt = new PerformanceCounter("FenvoTro", "RADIUS Auth Replies Received", false);
                RADIUSAuthTimeoutCnt = new PerformanceCounter("FenvoTro", "RADIUS Auth Timeouts", false);
                RADIUScctReqSentCnt = new PerformanceCounter("FenvoTro", "RADIUS Acct Requests Sent", false);
                RADIUSAcctRepRecvCnt = new PerformanceCounter("FenvoTro", "RADIUS Acct Replies Received", false);
                RADIUSAcctTimeoutCnt = new PerformanceCounter("FenvoTro", "RADIUS Acct Timeouts", false);
                PerformanceCounterInitialized = true;
            }
            catch (Exception ex)
            {
                PerformanceCounterInitialized = false;
            }

            System.Net.NetworkInformation.NetworkChange.NetworkAddressChanged += AddressChangedCallback;
            // The timer starts last, so Timer_Tick fires every 5000 ms only after all the state
            // above is ready.
            Timer.Interval = 5000;
            Timer.Elapsed += Timer_Tick;
            Timer.Start();
        }

        // Reads the portal's pages, and the content type and handler ("" for a plain file) of each extension
        private static void ReadPortalContent(string ViewDir)
        {
            // Each line needs at least two fields separated by single spaces, e.g. "css text/css"
            // gives ContentTypes["css"] = "text/css" and Apps["css"] = "". A line with fewer
            // fields throws, which ends OnStart, and a repeated extension keeps its last line.
            foreach (string Line in File.ReadAllLines(ViewDir + "ContentTypes.txt"))
            {
                string[] Entry = Line.Split(' ');
                ContentTypes[Entry[0]] = Entry[1];
                Apps[Entry[0]] = Entry.Length > 2 ? Entry[2] : "";
            }
            // The templates are read whole; a missing file throws out of OnStart.
            LoginForm = File.ReadAllText(ViewDir + "LoginForm.htm");
            InfoMessage = File.ReadAllText(ViewDir + "InfoMessage.htm");
            ErrorMessage = File.ReadAllText(ViewDir + "ErrorMessage.htm");
            WISPrLogin = File.ReadAllText(ViewDir + "WISPrLogin.xml");
            WISPrLoginSuccess = File.ReadAllText(ViewDir + "WISPrLoginSuccess.xml");
            WISPrLoginReject = File.ReadAllText(ViewDir + "WISPrLoginReject.xml");
            WISPrStatusReply = File.ReadAllText(ViewDir + "WISPrStatusReply.xml");
            WISPrLogoffReply = File.ReadAllText(ViewDir + "WISPrLogoffReply.xml");
        }

        /// <summary>
        /// Binds Port on every address. On SocketException it logs the owning process and returns
        /// null, so no thread is started.
        /// </summary>
        private static TcpListener StartHTTPListener(int Port, bool SSL, ref Thread ServerThread)
        {
            var Server = new TcpListener(IPAddress.Any, Port);
            try
            {
                Server.Start();
            }
            catch (SocketException ex)
            {
                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - HTTP port " + Port.ToString() + " is in use by " + SocketUsed("TCP", "0.0.0.0", Port.ToString()) + ".\r\n");
                return null;
            }
            // The accept loop hands each client to its own background thread. It ends only when
            // AcceptTcpClient throws, such as after the listener is stopped, and that exception is
            // swallowed.
            ServerThread = new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var Session = new HTTPSession(Server.AcceptTcpClient(), SSL);
                        var Th = new Thread(Session.ProcessRequest);
                        Th.IsBackground = true;
                        Th.Start();
                    }
                }
                catch (Exception ex)
                {
                }
            });
            ServerThread.IsBackground = true;
            ServerThread.Start();
            return Server;
        }

        /// <summary>
        /// Expires the failure record of EPitem once its first failure is more than FailurePeriod
        /// seconds old. With FailurePeriod 300, an entry 301 s old is removed from both tables, so
        /// counting restarts, while one exactly 300 s old is kept.
        /// </summary>
        static void CheckFailureExpiry(string EPitem)
        {
            if (FirstFailureTable.ContainsKey(EPitem))
            {
                if (DateAndTime.Now.Subtract(Conversions.ToDate(FirstFailureTable[EPitem])).TotalSeconds > FailurePeriod)
                {
                    FirstFailureTable.Remove(EPitem);
                    FailureCountTable.Remove(EPitem);
                }
            }
        }

        private static string getContentType(string httpRequest)
        {
            // "/img/Logo.PNG" gives "png". A name with no extension, or an extension not in
            // ContentTypes, is served as text/html.
            string Extension = Path.GetExtension(httpRequest).TrimStart('.').ToLowerInvariant();
            return ContentTypes.ContainsKey(Extension) ? Conversions.ToString(ContentTypes[Extension]) : "text/html";
        }

        public partial class HTTPSession
        {
            private TcpClient MyHTTPclient;
            private bool isSSL;

            /// <summary>
            /// Holds one accepted client and whether it came through the TLS listener.
            /// </summary>
            public HTTPSession(TcpClient MyHTTPclient, bool isSSL)
            {
                this.MyHTTPclient = MyHTTPclient;
                this.isSSL = isSSL;
            }

            public void ProcessRequest()
            {
                // The client is closed after the request has been processed on this session's
                // thread.
                new ProcessRequestClass(MyHTTPclient, isSSL).ProcessRequest();
                MyHTTPclient.Close();
            }

            private partial class ProcessRequestClass
            {
                private TcpClient MyHTTPclient;
                private bool isSSL;
                private SslStream sslStream;
                private NetworkStream serverSockStream;

                public ProcessRequestClass(TcpClient MyHTTPclient, bool isSSL)
                {
                    this.MyHTTPclient = MyHTTPclient;
                    this.isSSL = isSSL;
                }
            }
        }

        // -- RADIUS clients --

        // Encodes the "vendor|type|datatype" attributes of a packet (RFC 2865 section 5)
        private static byte[] RADIUSPacket(int Code, int Id, byte[] Authenticator, Hashtable Packet, List<byte[]> Extra)
        {
            // Each Packet key is "vendor|type|datatype". Integers are sent as 4 reversed
            // BitConverter bytes, e.g. 3600 gives 00 00 0E 10, ipaddr as address bytes, and
            // anything else as UTF-8 text. Hashtable order is undefined, so attribute order can
            // differ between packets.
            var Attributes = new List<byte[]>();
            foreach (DictionaryEntry Attr in Packet)
            {
                string[] Key = Conversions.ToString(Attr.Key).Split('|');
                byte[] Data;
                if (Key[2] == "integer")
                    Data = ReverseBytes(BitConverter.GetBytes(Conversions.ToInteger(Attr.Value)));
                else if (Key[2] == "ipaddr")
                    Data = IPAddress.Parse(Conversions.ToString(Attr.Value)).GetAddressBytes();
                else
                    Data = Encoding.UTF8.GetBytes(Convert.ToString(Attr.Value));
                // Empty values are left out. The clear-text password key is also skipped because
                // RADIUSAuthClient adds it in encoded form through Extra.
                if (Data.Length == 0 || Conversions.ToString(Attr.Key) == "1|2|string")
                    continue;
                byte[] Value = RADIUSAttribute(Conversions.ToInteger(Key[1]), Data);
                // A vendor other than 1 is wrapped in a Vendor-Specific attribute (type 26) made
                // of the 4-byte vendor id followed by the inner attribute.
                if (Key[0] != "1")
                    Value = RADIUSAttribute(26, ReverseBytes(BitConverter.GetBytes(Conversions.ToInteger(Key[0]))), Value);
                Attributes.Add(Value);
            }
            Attributes.AddRange(Extra);
            // The header is code, identifier and a two-byte length placeholder, followed by the
            // 16-byte authenticator.
            var Result = new List<byte>(new byte[] { (byte)Code, (byte)Id, 0, 0 });
            Result.AddRange(Authenticator);
            foreach (byte[] Value in Attributes)
                Result.AddRange(Value);
            // The length covers the whole packet, big-endian; 20 header bytes plus one 7-byte
            // attribute gives 0, 27.
            Result[2] = (byte)(Result.Count >> 8);
            Result[3] = (byte)(Result.Count & 0xFF);
            return Result.ToArray();
        }

        private static byte[] RADIUSAttribute(int Type, params byte[][] Data)
        {
            // The one-byte length includes the type and length bytes, so the data parts together
            // can hold at most 253 bytes; "user1" gives 1, 7 and five data bytes.
            var Result = new List<byte>(new byte[] { (byte)Type, 0 });
            foreach (byte[] Part in Data)
                Result.AddRange(Part);
            Result[1] = (byte)Result.Count;
            return Result.ToArray();
        }

        // MD5(Code + Identifier + Length + Authenticator + Attributes + Secret), as RFC 2865 and RFC 2866 define it
        private static byte[] RADIUSAuthenticator(byte[] Packet, int Length, byte[] Authenticator, byte[] secret)
        {
            // Hashes the first Length bytes with bytes 4 to 19 replaced by the given
            // authenticator, followed by the secret. For a reply that authenticator is the Request
            // Authenticator, and for an accounting request it is 16 zero bytes.
            byte[] Data = new byte[Length + secret.Length];
            Array.Copy(Packet, 0, Data, 0, Length);
            Array.Copy(Authenticator, 0, Data, 4, 16);
            Array.Copy(secret, 0, Data, Length, secret.Length);
            return getMd5Hash(Data);
        }

        // Sends a request until its reply comes with a valid Response Authenticator or the tries run out
        private static byte[] RADIUSExchange(string Server, int Port, byte[] secret, byte[] Request, int Timeout, int Retry, PerformanceCounter SentCnt, PerformanceCounter RecvCnt, PerformanceCounter TimeoutCnt)
        {
            // The Request Authenticator, bytes 4 to 19 of the request, is kept so each reply can
            // be checked against it.
            byte[] RequestAuthenticator = GetBytes(Request, 4, 16);
            using (var Client = new UdpClient())
            {
                // Timeout is in milliseconds. Connect makes Receive accept datagrams only from the
                // server; a failure in Connect or Send propagates to the caller.
                Client.Client.ReceiveTimeout = Timeout;
                Client.Connect(Server, Port);
                // There is at least one try even if Retry is 0 or negative. Each try resends the
                // same bytes, so the identifier and authenticator do not change; Retry 3 with
                // Timeout 5000 waits about 15 s without a valid reply.
                for (int Try = 0; Try < Math.Max(Retry, 1); Try++)
                {
                    Client.Send(Request, Request.Length);
                    if (PerformanceCounterInitialized)
                        SentCnt.Increment();
                    try
                    {
                        while (true)
                        {
                            IPEndPoint ReplyEP = null;
                            byte[] Reply = Client.Receive(ref ReplyEP);
                            // Replies shorter than 20 bytes get length 0 and are rejected;
                            // otherwise the length comes from bytes 2 and 3.
                            int Length = Reply.Length < 20 ? 0 : GetInt(0, 0, Reply[2], Reply[3]);
                            // A reply is accepted only if its length field fits the datagram, its
                            // identifier matches the request and its authenticator is valid.
                            // Anything else is ignored and the wait goes on, and each new receive
                            // gets a fresh timeout.
                            if (Length >= 20 && Length <= Reply.Length && Reply[1] == Request[1] && Convert.ToBase64String(RADIUSAuthenticator(Reply, Length, RequestAuthenticator, secret)) == Convert.ToBase64String(GetBytes(Reply, 4, 16)))
                            {
                                if (PerformanceCounterInitialized)
                                    RecvCnt.Increment();
                                // Bytes beyond the length field are dropped.
                                return GetBytes(Reply, 0, Length);
                            }
                            if (Logging > 1)
                                LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (RADIUS) Ignoring invalid reply from " + ReplyEP.ToString() + ".\r\n");
                        }
                    }
                    catch (SocketException ex)
                    {
                        if (PerformanceCounterInitialized)
                            TimeoutCnt.Increment();
                    }
                }
            }
            return null;
        }

        public static RADIUSResponse RADIUSAuthClient(string Server, int Port, byte[] secret, Hashtable Packet, int Id, bool Authenticate)
        {
            // The default response is unauthenticated with empty URL strings, and it is what a
            // failure returns.
            RADIUSResponse Response = default(RADIUSResponse);
            Response.wisprredirectionurl = "";
            Response.wisprlogoffurl = "";
            try
            {
                // A fresh random Request Authenticator for each call; it is also used to hide the
                // password below.
                byte[] RequestAuthenticator = new byte[16];
                var Rng = new RNGCryptoServiceProvider();
                Rng.GetBytes(RequestAuthenticator);
                byte[] Password = Encoding.UTF8.GetBytes(Conversions.ToString(Packet["1|2|string"]));
                var Extra = new List<byte[]>();
                if (UseCHAP)
                {
                    // CHAP-Password: ident + MD5(ident + password + challenge), with a CHAP-Challenge
                    byte[] Challenge = new byte[16];
                    Rng.GetBytes(Challenge);
                    byte[] Data = new byte[1 + Password.Length + 16];
                    Data[0] = (byte)Id;
                    Array.Copy(Password, 0, Data, 1, Password.Length);
                    Array.Copy(Challenge, 0, Data, 1 + Password.Length, 16);
                    Extra.Add(RADIUSAttribute(3, new byte[] { (byte)Id }, getMd5Hash(Data)));
                    Extra.Add(RADIUSAttribute(60, Challenge));
                }
                else
                {
                    // User-Password hidden with the shared secret (RFC 2865 section 5.2)
                    byte[] Hidden = new byte[Math.Max(16, (Password.Length + 15) / 16 * 16)];
                    Array.Copy(Password, Hidden, Password.Length);
                    byte[] Previous = RequestAuthenticator;
                    // Each block is XORed with MD5(secret plus the previous block): the Request
                    // Authenticator for the first block, then the previous encrypted block.
                    for (int Block = 0; Block < Hidden.Length; Block += 16)
                    {
                        byte[] Data = new byte[secret.Length + 16];
                        Array.Copy(secret, Data, secret.Length);
                        Array.Copy(Previous, 0, Data, secret.Length, 16);
                        byte[] Hash = getMd5Hash(Data);
                        for (int i = 0; i < 16; i++)
                            Hidden[Block + i] ^= Hash[i];
                        // Chaining must use the block after the XOR; using the plain block would
                        // make the server decode it wrongly.
                        Previous = GetBytes(Hidden, Block, 16);
                    }
                    Extra.Add(RADIUSAttribute(2, Hidden));
                }
                // Code 1 is Access-Request.
                byte[] Request = RADIUSPacket(1, Id, RequestAuthenticator, Packet, Extra);
                byte[] Reply = RADIUSExchange(Server, Port, secret, Request, RADIUSAuthTimeout, RADIUSAuthRetry, RADIUSAuthReqSentCnt, RADIUSAuthRepRecvCnt, RADIUSAuthTimeoutCnt);
                // Only code 2, Access-Accept, sets Authenticated; a reject or a timeout (null)
                // leaves it false.
                if (Reply != null && Reply[0] == 2)
                {
                    Response.Authenticated = true;
                    // Walks the attributes from offset 20. It stops when fewer than 2 bytes remain
                    // or a length byte is below 2, which would otherwise never advance.
                    for (int Pos = 20; Pos + 1 < Reply.Length && Reply[Pos + 1] >= 2; Pos += Reply[Pos + 1])
                    {
                        int Type = Reply[Pos];
                        byte[] Value = GetBytes(Reply, Pos + 2, Reply[Pos + 1] - 2);
                        // Type 27 (Session-Timeout) gives AuthorizedTime and type 28
                        // (Idle-Timeout) gives IdleTimeout; each is used only when exactly 4 bytes
                        // long.
                        if (Type == 27 && Value.Length == 4)
                            Response.AuthorizedTime = GetInt(Value[0], Value[1], Value[2], Value[3]);
                        else if (Type == 28 && Value.Length == 4)
                            Response.IdleTimeout = GetInt(Value[0], Value[1], Value[2], Value[3]);
                        else if (Type == 26 && Value.Length > 6 && GetInt(Value[0], Value[1], Value[2], Value[3]) == 14122)
                        {
                            // Inside a vendor 14122 attribute, Value[4] is the sub-type and
                            // Value[5] its length, which is not used, so the URL runs from byte 6
                            // to the end of the attribute.
                            string Url = Encoding.UTF8.GetString(Value, 6, Value.Length - 6);
                            if (Value[4] == 3)
                                Response.wisprlogoffurl = Url;
                            else if (Value[4] == 4)
                                Response.wisprredirectionurl = Url;
                        }
                    }
                }
                // Logs one of three outcomes at Logging above 1: no reply, accepted or rejected.
                if (Logging > 1)
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - RADIUS authentication of " + Conversions.ToString(Packet["1|1|string"]) + " : " + (Reply == null ? "no reply" : (Response.Authenticated ? "accepted" : "rejected")) + ".\r\n");
            }
            catch (Exception ex)
            {
                if (Logging != 0)
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (RADIUS Auth) " + ex.Message.Replace("\r\n", " ") + "\r\n");
            }
            return Response;
        }

        /// <summary>
        /// The argument is cast before the try, so an argument that is not a RADIUSAcctRequest
        /// throws without being logged.
        /// </summary>
        public static void RADIUSAcctClient(object AcctRequest)
        {
            RADIUSAcctRequest Request = (RADIUSAcctRequest)AcctRequest;
            try
            {
                // Code 4 is Accounting-Request. It is built with a zero authenticator because the
                // packet's final bytes must exist before they can be hashed.
                byte[] Packet = RADIUSPacket(4, Request.Id, new byte[16], Request.Packet, new List<byte[]>());
                // The MD5 over the zeroed packet plus the secret is written into bytes 4 to 19
                // (RFC 2866). RADIUSExchange then reads this value as the request authenticator
                // when it checks the reply.
                Array.Copy(RADIUSAuthenticator(Packet, Packet.Length, new byte[16], Request.secret), 0, Packet, 4, 16);
                byte[] Reply = RADIUSExchange(Request.Server, Request.Port, Request.secret, Packet, RADIUSAcctTimeout, RADIUSAcctRetry, RADIUScctReqSentCnt, RADIUSAcctRepRecvCnt, RADIUSAcctTimeoutCnt);
                // Code 5, Accounting-Response, is logged as acknowledged; anything else is logged
                // as no reply, and Request.Start only picks the Start or Stop label.
                if (Logging > 1)
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - RADIUS Accounting " + (Request.Start ? "Start" : "Stop") + " for " + Conversions.ToString(Request.Packet["1|1|string"]) + " : " + (Reply != null && Reply[0] == 5 ? "acknowledged" : "no reply") + ".\r\n");
            }
            catch (Exception ex)
            {
                if (Logging != 0)
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (RADIUS Acct) " + ex.Message.Replace("\r\n", " ") + "\r\n");
            }
        }
    }
}
