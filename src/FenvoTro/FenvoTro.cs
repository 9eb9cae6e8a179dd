using System;
using System.Configuration.Install;
using System.Net;
using System.Net.Sockets;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using System.Threading;
using System.Timers;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using Microsoft.Win32;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Management;
using System.Net.NetworkInformation;
using System.Configuration;
using NetFwTypeLib;
using NETCONLib;
using System.Data.SQLite;

namespace FenvoTro
{
    [DesignerGenerated()]
    public partial class FenvoTro : ServiceBase
    {
        private IContainer components;
        private const uint FWP_ACTION_FLAG_TERMINATING = 0x1000;
        private const uint FWP_ACTION_BLOCK = 0x1001;
        private const uint FWP_ACTION_PERMIT = 0x1002;
        private const uint FWPM_SESSION_FLAG_DYNAMIC = 0X00000001;

        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmEngineOpen0([In] string serverName, [In] uint authnService, [In] IntPtr authIdentity, [In] IntPtr session, out IntPtr engineHandle);
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmEngineClose0([In] IntPtr engineHandle);
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmSubLayerAdd0([In] IntPtr engineHandle, [In] IntPtr subLayer, [In] IntPtr sd);
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmSubLayerDeleteByKey0([In] IntPtr engineHandle, [In] IntPtr subLayer);
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmFilterAdd0([In] IntPtr engineHandle, [In] IntPtr filter, [In] SecurityIdentifier sd, out ulong id);
        [DllImport("fwpuclnt.dll", SetLastError = true)]
        private static extern uint FwpmFilterDeleteById0([In] IntPtr engineHandle, [In] ulong id);

        private const uint RPC_C_AUTHN_DEFAULT = 0xFFFFFFFF;
        private static string sINIFile = "";
        private static string Conn_Str = "";
        private static string LogFile = "C:\\Temp\\ARPMiner\\logs.txt";
        private static bool ReadingSettings;
        private static bool Terminating;
        private static bool isConn_Str_Initialized;
        private static bool TLSEnabled;
        private static string OldMessage = "";
        private static bool FWEnabled;
        private static Hashtable ContentTypes = new Hashtable();
        private static Hashtable httpMenuOptions = new Hashtable();
        private static byte[] Warning = null;
        private static byte[] Info = null;
        private static string ServerCertStr;
        private static X509Certificate2 ServerCert = new X509Certificate2();
        private static bool HTTPServerRunning;
        private static TcpListener HTTPServer;
        private static Thread HTTPServerThread;
        private static bool HTTPSServerRunning;
        private static TcpListener HTTPSServer;
        private static Thread HTTPSServerThread;
        private static Hashtable Apps = new Hashtable();
        private static string ErrorMessage = "";
        private static string InfoMessage = "";
        private static string LoginForm = "";
        private static INetSharingManager NetSharingMgr;
        private static INetSharingEveryConnectionCollection everyConn;
        private static Dictionary<Guid, INetSharingConfiguration> ConnPropList;
        private static Hashtable ARPCache = new Hashtable();
        private static Hashtable IdleCache = new Hashtable();
        private static DataTable ARPTable = new DataTable();
        private static Thread DNSThread;
        private static bool StopDNSThread = false;
        private static IPEndPoint DNSEp;
        private static int DNSTTL;
        private static int IdleTimeout;
        private static byte[] TTLValue;
        private System.Timers.Timer Timer = new System.Timers.Timer();
        public static string ServiceStatus = "Invalid";
        private static short Parm1;
        private static Guid FWPM_CONDITION_IP_LOCAL_ADDRESS = new Guid("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
        private static Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        private static Guid FWPM_LAYER_INBOUND_TRANSPORT_V4 = new Guid("5926dfc8-e3cf-4426-a283-dc393f5d0f9d");
        private static Guid FWPM_LAYER_OUTBOUND_TRANSPORT_V4 = new Guid("09e61aea-d214-46e2-9b21-b26b0b2f28c8");
        private static Guid SubLayerGuid = Guid.NewGuid();
        private static FWPM_SESSION0 session;
        private static IntPtr _sessionContent = IntPtr.Zero;
        private static int _sessionContentLen = 0;
        private static IntPtr _sublayerContent = IntPtr.Zero;
        private static int _sublayerContentLen = 0;
        private static IntPtr engine;
        private static Hashtable BasicRules = new Hashtable();
        private static IPEndPoint LocalEP;
        private static UdpClient udplistener;
        private static StreamWriter writer;
        private static readonly object _syncObject = new object();
        private static Hashtable LoggingLevels = new Hashtable();
        private static Hashtable ReverseLoggingLevels = new Hashtable();
        private static int Logging;
        private static bool NCSALogging;
        private static bool DNSLogging;
        private static bool Developer;
        private static string RootDir;
        private static UdpClient LogSender;
        private static int GUIPort;
        private static object ScopeAddress;
        private static string PublicNetwork;
        private static Guid PublicNetworkGUID;
        private static string PrivateNetwork;
        private static Guid PrivateNetworkGUID;
        private static string MyMAC;
        private static bool ManagerActive;
        private static bool ManagerUpdate;
        private static DateTime ManagerUpdateTimer;
        private static Hashtable DictAVP = new Hashtable();
        private static Hashtable Vendors = new Hashtable();

        // -- Quarantining --
        private static Hashtable FirstFailureTable = new Hashtable();
        private static Hashtable FailureCountTable = new Hashtable();
        private static Hashtable QuarantineTable = new Hashtable();
        private static bool BlacklistEP;
        private static int QuarantinePeriod;
        private static int FailureCount;
        private static int FailurePeriod;


        // -- Caching --
        private static int CacheSessions;
        private static Hashtable SessionCache = new Hashtable();

        // -- RADIUS --
        private static bool EncryptPasswords;
        private static bool UseRADIUSAuth;
        private static bool UseCHAP;
        private static string RADIUSAuthServer;
        private static int RADIUSAuthPort;
        private static string RADIUSAuthSecret;
        private static int RADIUSAuthTimeout;
        private static int RADIUSAuthRetry;
        private static bool AcctEnabled;
        private static string RADIUSAcctServer;
        private static int RADIUSAcctPort;
        private static string RADIUSAcctSecret;
        private static int RADIUSAcctTimeout;
        private static int RADIUSAcctRetry;
        private static int RADIUSAcctStopOnly;
        private static Hashtable SessionIDs = new Hashtable();
        private static int RadAuthId;
        private static int RadAcctId;
        private static UdpClient RadAuthListener;

        // -- WISPr --
        private static bool WISPrEnabled;
        private static string WISPrLocationName;
        private static string WISPrLocation;
        private static string WISPrLogin;
        private static string WISPrLoginSuccess;
        private static string WISPrLoginReject;
        private static string WISPrStatusReply;
        private static string WISPrLogoffReply;

        // -- Variable Definitions --

        private static Simple3Des wrapper;
        private static DateTime StartTime;
        private static bool Freeware;
        private static string Resource;
        private static string TResource;
        private static bool SPEdition;
        private static bool Evalulation;
        private static DateTime EvalEnds;

        // -- Performance Counters --
        private static bool PerformanceCounterInitialized = false;
        private static PerformanceCounter totalMACCnt;
        private static PerformanceCounter totalSessionsCnt;
        private static PerformanceCounter totalUsedMemoryCnt;
        private static PerformanceCounter DNSReqRecvdCnt;
        private static PerformanceCounter DNSReqRecvdRateCnt;
        private static PerformanceCounter QuaCnt;
        private static PerformanceCounter RADIUSAuthReqSentCnt;
        private static PerformanceCounter RADIUSAuthRepRecvCnt;
        private static PerformanceCounter RADIUSAuthTimeoutCnt;
        private static PerformanceCounter RADIUScctReqSentCnt;
        private static PerformanceCounter RADIUSAcctRepRecvCnt;
        private static PerformanceCounter RADIUSAcctTimeoutCnt;

        // -- Constants and enumeration --
        private static bool Updating;
        private static bool UpdatingARpTable;
        private static byte[] AReplyPattern = new byte[] { 0x02, 0x01 };
        private static Regex AlphaEx = new Regex("[^a-zA-Z_\\s\\. ]");

        // -- Support Functions --

        public FenvoTro()
        {
            InitializeComponent();
        }

        [DebuggerNonUserCode()]
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        [DebuggerNonUserCode()]
        [MTAThread]
        public static void Main()
        {
            EmbeddedAssembly.Load("FenvoTro.System.Data.SQLite.dll", "System.Data.SQLite.dll");
            AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
            ServiceBase.Run(new FenvoTro[] { new FenvoTro() });
        }

        [DebuggerStepThrough()]
        private void InitializeComponent()
        {
            CanShutdown = true;
            ServiceName = "FenvoTro";
        }

        private static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            return EmbeddedAssembly.Get(args.Name);
        }

        // Builds a machine identifier from hardware serial numbers

        private static string getmac()
        {
            string strCPU = "";
            string strMotherboard = "";
            string strMAC = "";
            string strHDD = "";
            string strHex = "";
            string drive;
            {
                try
                {
                    using (var winManager = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS"))
                    {
                        foreach (var switchExpression in winManager.Get())
                        {
                            var result = switchExpression;
                            strCPU = Conversions.ToString(result["SerialNumber"]);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                try
                {
                    using (var withBlock = new ManagementObjectSearcher("SELECT * FROM Win32_baseboard"))
                    {
                        foreach (var switchExpression1 in withBlock.Get())
                        {
                            var result1 = switchExpression1;
                            strMotherboard = Conversions.ToString(result1["SerialNumber"]);
                        }
                    }
                }
                catch (Exception ex)
                {
                }

                drive = Path.GetPathRoot(Environment.SystemDirectory);
                drive = drive.TrimEnd(new[] { '\\' });
                using (var driveManager = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + drive + "'} WHERE ResultClass=Win32_DiskPartition"))
                {
                    foreach (var partition in driveManager.Get())
                    {
                        using (var physical = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"].ToString() + "'} WHERE ResultClass=Win32_DiskDrive"))
                        {
                            foreach (var hard in physical.Get())
                            {
                                strHDD = Conversions.ToString(hard["SerialNumber"]);
                                break;
                            }
                        }
                        break;
                    }
                }

                try
                {
                    strHex = Generatehash(strMAC + strCPU + strMotherboard + strHDD).ToUpperInvariant().Substring(0, 12);
                }
                catch (Exception ex)
                {
                }

                return strHex;
            }
        }

        private int ValidateFile(string File)
        {
            int functionReturnValue = 0;
            var thisFile = new FileInfo(File);
            if (thisFile.Exists)
            {
                if (thisFile.Length > 20)
                    functionReturnValue = Conversions.ToInteger(thisFile.Length);
            }

            return functionReturnValue;
        }

        //*	Function	: GetMacAddress
        //*
        //*	Purpose		: Obtain the MAC Address of a local network adapter
        //*
        //*	EthInt		: Description of the network adapter
        //*
        //*	Returns		: MAC Address

        private static string GetMacAddress(string EthInt)
        {
            string output = "";
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (adapter.OperationalStatus == OperationalStatus.Up)
                {
                    if (string.CompareOrdinal(EthInt.ToLowerInvariant(), adapter.Description.ToLowerInvariant()) == 0)
                    {
                        output = Regex.Replace(adapter.GetPhysicalAddress().ToString(), ".{2}", "$0-");
                        output = output.TrimEnd('-');
                        break;
                    }
                }
            }

            return output;
        }

        private static byte[] ReverseBytes(byte[] Input)
        {
            Array.Reverse(Input);
            return Input;
        }

        private void AddressChangedCallback(object sender, EventArgs e)
        {
            try
            {
                var ipv6Settings = new System.Net.Configuration.Ipv6Element();
                if (ipv6Settings.Enabled)
                {
                    ipv6Settings.Enabled = false;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Obtains an instance of the Firewall manager class
        public INetFwMgr GetFwMgr()
        {
            Guid HNetCfgMgrTypeID = new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}");
            Type typeMgr = Type.GetTypeFromCLSID(HNetCfgMgrTypeID);
            object objMgr = Activator.CreateInstance(typeMgr);
            INetFwMgr mgr = (INetFwMgr)objMgr;
            return mgr;
        }

        // Obtains the profile to be used for the Firewall Policy
        public INetFwProfile GetProfile()
        {
            INetFwMgr mgr = GetFwMgr();
            INetFwPolicy policy = mgr.LocalPolicy;
            INetFwProfile profile = policy.CurrentProfile;
            return profile;
        }

        // This routine ensures that the SQLite Database has been properly setup
        public void CheckTables()
        {
            using (var conn = new SQLiteConnection(Conn_Str))
            {
                using (var cmd = conn.CreateCommand())
                {
                    conn.Open();
                    string sSQL = "";
                    {
                        cmd.CommandTimeout = 5;
                        cmd.CommandText = "Select Count(*) From (SELECT distinct tbl_name FROM sqlite_master where tbl_name = 'Users')";
                        try
                        {
                            // First we create the table and index for Users and Sessions
                            if (Conversions.ToInteger(cmd.ExecuteScalar()) < 1)
                            {
                                cmd.CommandText = "CREATE TABLE Users ([UserName] TEXT COLLATE NOCASE NOT NULL, [Password] TEXT, [Duration] INTEGER)";
                                cmd.ExecuteNonQuery();
                                cmd.CommandText = "CREATE INDEX [IX_Users] ON Users ([UserName] ASC)";
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception excep)
                        {
                            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (CheckTables) : " + excep.Message.Replace("\r\n", " ") + "\r\n");
                        }

                        cmd.CommandText = "Select Count(*) From (SELECT distinct tbl_name FROM sqlite_master where tbl_name = 'Sessions')";
                        try
                        {
                            if (Conversions.ToInteger(cmd.ExecuteScalar()) < 1)
                            {
                                cmd.CommandText = "CREATE TABLE Sessions ([SessionId] TEXT COLLATE NOCASE NOT NULL, [UserName] TEXT, [Password] TEXT, [Expires] TEXT)";
                                cmd.ExecuteNonQuery();
                                cmd.CommandText = "CREATE INDEX [IX_SessionId] ON Sessions ([SessionId] ASC)";
                                cmd.ExecuteNonQuery();
                            }
                        }
                        catch (Exception excep)
                        {
                            LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (CheckTables) : " + excep.Message.Replace("\r\n", " ") + "\r\n");
                        }
                    }
                }
            }
        }

        private static string GeneratehashII(byte[] Source)
        {
            return BitConverter.ToString(getMd5Hash(Source)).Replace("-", "").ToLower();
        }

        // Writes a message to the log file while holding the log lock

        private static void LogWriter(StreamWriter Writer, string Message)
        {
            // ensure that no one else is writing to the log file
            lock (_syncObject)
            {
                try
                {
                    Writer.WriteLine(Message);
                }
                catch (Exception excep)
                {
                }
            }
        }

        // This is used by the SCM when a Stop command is received
        protected override void OnStop()
        {
            try
            {
                if (Logging > 0)
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - ARPMiner Service is being stopped.\r\n");
                WritetoEventLog("ARPMiner Service is being stopped.", EventLogEntryType.Information);
                UpdateGUI("RemoveSession", "RemoveAll");
                StopRoutines(true);

                try
                {
                    foreach (INetSharingConfiguration conn in ConnPropList.Values)
                        Marshal.ReleaseComObject(conn);

                    Marshal.ReleaseComObject(everyConn);
                    Marshal.ReleaseComObject(NetSharingMgr);
                }
                catch (Exception excep)
                {
                }
                LogSender.Close();
                Timer.Stop();
                Timer.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        private void StopRoutines(bool Closing)
        {
            if (Closing)
            {
                Terminating = true;
                if (Logging > 0) WritetoEventLog("FenvoTro Service is being stopped.", EventLogEntryType.Information);
            }

            if (HTTPServerRunning)
            {
                HTTPServerRunning = false;
                try
                {
                    HTTPServer.Server.Close();
                }
                catch (Exception excep)
                {
                }
                try
                {
                    HTTPServer.Stop();
                }
                catch (Exception excep)
                {
                }
                try
                {
                    do
                    {
                    }
                    while (!(HTTPServerThread.ThreadState == System.Threading.ThreadState.Stopped));
                }
                catch (Exception excep)
                {
                }
            }

            if (HTTPSServerRunning)
            {
                HTTPSServerRunning = false;
                HTTPSServer.Stop();
            }

            if (AcctEnabled)
            {
                try
                {
                    RadAuthListener.Close();
                }
                catch (Exception excep)
                {
                }
                Thread.Sleep(100);
            }

            if (StopDNSThread == false)
            {
                StopDNSThread = true;
                try
                {
                    udplistener.Close();
                }
                catch (Exception excep)
                {
                }
                try
                {
                    do
                    {
                    }
                    while (!(DNSThread.ThreadState == System.Threading.ThreadState.Stopped));
                }
                catch (Exception excep)
                {
                }
            }

            ResetRules();
            try
            {
                writer.Close();
            }
            catch (Exception excep)
            {
            }

            try
            {
                ConnPropList[PublicNetworkGUID].DisableSharing();
                ConnPropList[PrivateNetworkGUID].DisableSharing();
            }
            catch (Exception excep)
            {
            }

            try
            {
                uint res = FwpmSubLayerDeleteByKey0(engine, _sublayerContent);
            }
            catch (Exception excep)
            {
            }

            try
            {
                Marshal.FreeHGlobal(_sublayerContent);
                _sublayerContent = IntPtr.Zero;
            }
            catch (Exception excep)
            {
            }

            try
            {
                Marshal.FreeHGlobal(_sessionContent);
                _sessionContent = IntPtr.Zero;
            }
            catch (Exception excep)
            {
            }

            try
            {
                FwpmEngineClose0(engine);
                engine = IntPtr.Zero;
            }
            catch (Exception excep)
            {
            }
        }

        private void ResetRules()
        {
            try
            {
                if (ARPTable.Rows.Count > 0)
                {
                    if (Logging > 0)
                        LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Terminating active sessions.\r\n");
                    Clear("", 7);
                }
            }
            catch (Exception excep)
            {
            }

            DictionaryEntry UDPEntry;

            try
            {
                foreach (DictionaryEntry UDPEntry_loopVariable in BasicRules)
                {
                    UDPEntry = UDPEntry_loopVariable;
                    FwpmFilterDeleteById0(engine, Conversions.ToULong(UDPEntry.Value));
                }
            }
            catch (Exception excep)
            {
            }
        }
    }
}
