/*
 * Loads portal settings from an INI file and keeps client authorization state. Read_Settings fills
 * static fields through sGetINI, which rereads the file for every key. Authenticate checks
 * credentials against the SQLite Users table; AddSession and RemoveSession keep the Sessions table
 * and the in-memory SessionCache in step. Authorize adds a Windows Filtering Platform permit
 * filter for the client's IPv4 address, marks the client's ARPTable row as authorized (taking the
 * MAC from "arp -a" when it is missing), notifies the GUI over UDP and may start RADIUS accounting
 * on a background thread; isAuthorized and AuthorizedCnt read that same ARPTable state.
 */
namespace FenvoTro
{
    using global::System;
    using global::System.Collections;
    using global::System.Data;
    using global::System.Data.SQLite;
    using global::System.IO;
    using global::System.Net;
    using global::System.Net.Sockets;
    using global::System.Runtime.InteropServices;
    using global::System.Text;
    using global::System.Text.RegularExpressions;
    using global::System.Threading;
    using global::Microsoft.VisualBasic;
    using global::Microsoft.VisualBasic.CompilerServices;

    public partial class FenvoTro : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Returns 0 on success and 1 when the INI file is missing, when any read throws, or at
        /// startup when PublicNetwork or PrivateNetwork is empty. Keys inside the Startup block are
        /// read only once; the rest are read again on every call.
        /// </summary>
        private static int Read_Settings(bool Startup)
        {
            int functionReturnValue = 0;

            functionReturnValue = 0;
            try
            {
                // FileSystem.Dir returns an empty string when the file does not exist.
                if (Operators.CompareString(FileSystem.Dir(sINIFile, FileAttribute.Normal), "", false) != 0)
                {
                    if (Startup)
                    {
                        GUIPort = Conversions.ToInteger(sGetINI(sINIFile, "Server", "GUIPort", Conversions.ToString(2098), true));
                        DNSTTL = Conversions.ToInteger(sGetINI(sINIFile, "Server", "DNSTTL", Conversions.ToString(14400), true));
                        RootDir = sGetINI(sINIFile, "Server", "RootDir", global::FenvoTro.My.MyProject.Application.Info.DirectoryPath, false);
                        PublicNetwork = sGetINI(sINIFile, "Server", "PublicNetwork", "", false);
                        PrivateNetwork = sGetINI(sINIFile, "Server", "PrivateNetwork", "", false);
                        // Boolean keys default to "0"; a stored "1" or "0" converts to True or
                        // False through Conversions.ToBoolean.
                        TLSEnabled = Conversions.ToBoolean(sGetINI(sINIFile, "Server", "TLSEnabled", Conversions.ToString(0), true));
                        WISPrEnabled = Conversions.ToBoolean(sGetINI(sINIFile, "WISPr", "WISPREnabled", Conversions.ToString(0), true));
                        WISPrLocationName = sGetINI(sINIFile, "WISPr", "WISPrLocationName", "", false);
                        WISPrLocation = sGetINI(sINIFile, "WISPr", "WISPrLocation", "", false);
                        EncryptPasswords = Conversions.ToBoolean(sGetINI(sINIFile, "Authentication", "EncryptPasswords", Conversions.ToString(1), true));
                        UseRADIUSAuth = Conversions.ToBoolean(sGetINI(sINIFile, "Authentication", "UseRADIUSAuth", Conversions.ToString(0), true));
                        RADIUSAuthServer = sGetINI(sINIFile, "Authentication", "RADIUSAuthServer", "?", false);
                        RADIUSAuthPort = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "RADIUSAuthPort", Conversions.ToString(1812), true));
                        AcctEnabled = Conversions.ToBoolean(sGetINI(sINIFile, "Accounting", "AcctEnabled", Conversions.ToString(0), true));
                        RADIUSAcctServer = sGetINI(sINIFile, "Accounting", "RADIUSAcctServer", "?", false);
                        RADIUSAcctPort = Conversions.ToInteger(sGetINI(sINIFile, "Accounting", "RADIUSAcctPort", Conversions.ToString(1813), true));
                        // A missing network setting marks the result as failed but does not stop
                        // the remaining keys from loading.
                        if (Operators.CompareString(PublicNetwork, "", false) == 0 || Operators.CompareString(PrivateNetwork, "", false) == 0)
                        {
                            functionReturnValue = 1;
                        }
                        CacheSessions = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "CacheSessions", Conversions.ToString(0), true));
                    }
                    Logging = Conversions.ToInteger(sGetINI(sINIFile, "Server", "Logging", Conversions.ToString(0), true));
                    NCSALogging = Conversions.ToBoolean(sGetINI(sINIFile, "Server", "NCSALogging", Conversions.ToString(0), true));
                    DNSLogging = Conversions.ToBoolean(sGetINI(sINIFile, "Server", "DNSLogging", Conversions.ToString(0), true));
                    // Developer is read without the numeric check, so text values such as "True"
                    // are kept and converted as they are.
                    Developer = Conversions.ToBoolean(sGetINI(sINIFile, "Server", "Developer", Conversions.ToString(0), false));
                    IdleTimeout = Conversions.ToInteger(sGetINI(sINIFile, "Server", "IdleTimeout", Conversions.ToString(300), true));
                    ServerCertStr = sGetINI(sINIFile, "Server", "ServerCert", "", false);
                    BlacklistEP = Conversions.ToBoolean(sGetINI(sINIFile, "Authentication", "BlacklistEP", Conversions.ToString(0), true));
                    QuarantinePeriod = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "QuarantinePeriod", Conversions.ToString(300), true));
                    FailureCount = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "FailureCount", Conversions.ToString(15), true));
                    UseCHAP = Conversions.ToBoolean(sGetINI(sINIFile, "Authentication", "UseCHAP", Conversions.ToString(0), true));
                    // The RADIUS secrets are kept encrypted in the INI file and decrypted by
                    // wrapper on load; an empty value goes through DecryptData as well.
                    RADIUSAuthSecret = wrapper.DecryptData(sGetINI(sINIFile, "Authentication", "RADIUSAuthSecret", "", false));
                    RADIUSAuthTimeout = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "RADIUSAuthTimeout", Conversions.ToString(500), true));
                    RADIUSAuthRetry = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "RADIUSAuthRetry", Conversions.ToString(3), true));
                    RADIUSAcctSecret = wrapper.DecryptData(sGetINI(sINIFile, "Accounting", "RADIUSAcctSecret", "", false));
                    RADIUSAcctStopOnly = Conversions.ToInteger(sGetINI(sINIFile, "Accounting", "RADIUSAcctStopOnly", Conversions.ToString(0), true));
                    RADIUSAcctTimeout = Conversions.ToInteger(sGetINI(sINIFile, "Accounting", "RADIUSAcctTimeout", Conversions.ToString(500), true));
                    RADIUSAcctRetry = Conversions.ToInteger(sGetINI(sINIFile, "Accounting", "RADIUSAcctRetry", Conversions.ToString(3), true));
                    // FailureCount is raised to at least 1 for the failure counting in the login
                    // check.
                    if (FailureCount < 1)
                    {
                        FailureCount = 1;
                    }
                    FailurePeriod = Conversions.ToInteger(sGetINI(sINIFile, "Authentication", "FailurePeriod", Conversions.ToString(60), true));
                }
                else
                {
                    functionReturnValue = 1;
                }
            }
            catch (Exception)
            {
                functionReturnValue = 1;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Returns the trimmed value of the first matching key after the requested section header;
        /// section and key names compare without case. For "[Server]\r\nLogging = 2", the call
        /// (Server, Logging) returns "2". A missing key, an empty value, or a non-numeric value
        /// when Numeric is set all return sDefault.
        /// </summary>
        private static string sGetINI(string INIFile, string Section, string Key, string sDefault, bool Numeric)
        {
            // given an inifile, a section, and a key, this procedure returns a default string
            // if the key name is not found, else, it returns the associated current value of the key
            // can only seek numeric string values if numeric = true
            // check for numeric keys

            string[] iLines;
            Regex eol;
            bool sFound;
            StreamReader inf = new StreamReader(INIFile);
            // The whole file is read and closed up front, then split into lines on CRLF.
            iLines = Regex.Split(inf.ReadToEnd(), "\\r\\n");
            eol = new Regex("=");
            string sGetINI = sDefault;
            sFound = false;
            Section = Section.ToLowerInvariant();
            Key = Key.ToLowerInvariant();
            inf.Close();
            // Reads each line of the file looking for the key
            foreach (string iLine in iLines)
            {
                // Section headers are only checked until the section is found; the section name
                // compares after brackets and spaces are removed, so "[ Server ]" matches
                // "server".
                if (sFound == false && Regex.Match(iLine, "^\\s*\\[.*\\]\\s*$").Success == true)
                {
                    // Section begin
                    if (Operators.CompareString(Section, iLine.Replace("[", "").Replace("]", "").Replace(" ", "").ToLowerInvariant(), false) == 0)
                    {
                        sFound = true;
                    }
                }
                else if (sFound == true && iLine.Contains("="))
                {
                    // I found a line with an equal sign, could be my key, can never be sure
                    if (Operators.CompareString(Key, eol.Split(iLine, 2).GetValue(0).ToString().Trim().ToLowerInvariant(), false) == 0)
                    {
                        // There was a key
                        sGetINI = eol.Split(iLine, 2).GetValue(1).ToString().Trim();
                        if (Operators.CompareString(sGetINI, "", false) != 0)
                        {
                            // it actually had some data
                            if (sGetINI.Length > 4096)
                            {
                                // Values longer than 4096 characters are cut to that length before
                                // the numeric check.
                                sGetINI = sGetINI.Substring(0, 4096);
                            }
                            // With Numeric set, "300" is kept but "abc" falls back to the default.
                            if (Numeric == false || Versioned.IsNumeric(sGetINI))
                            {
                                break; // stop the loop
                            }

                            sGetINI = sDefault;
                            break; // not numeric
                        }

                        sGetINI = sDefault;
                        break; // no data
                    }
                }
            }

            return sGetINI;
        }

        /// <summary>
        /// Sends the command and message, separated by CRLF and encoded as UTF-8, as one UDP
        /// datagram to the GUI port on loopback; send errors are swallowed so a missing GUI never
        /// disturbs the caller.
        /// </summary>
        public static void UpdateGUI(string Command, string Message)
        {
            byte[] Datagram = Encoding.UTF8.GetBytes(Command + "\r\n" + Message);
            IPEndPoint GUIEP = new IPEndPoint(IPAddress.Parse("127.0.0.1"), GUIPort);
            try
            {
                LogSender.Send(Datagram, Datagram.Length, GUIEP);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// True when DNS resolution of the input succeeds and false on any exception; the result of
        /// the lookup is not used.
        /// </summary>
        public static bool Resolves(string input)
        {
            bool ResolveMe;
            try
            {
                string Addresses = Dns.GetHostEntry(input).ToString();
            }
            catch (Exception)
            {
                ResolveMe = false;
                return ResolveMe;
            }

            return true;
        }

        public static string Resolve(string input)
        {
            string ResolveMe;
            try
            {
                if (AlphaEx.Match(input).Success)
                {
                    ResolveMe = Dns.GetHostEntry(input).AddressList.GetValue(0).ToString();
                }
                else
                {
                    ResolveMe = input;
                }
            }
            catch (Exception)
            {
                ResolveMe = "0.0.0.0";
            }

            return ResolveMe;
        }

        /// <summary>
        /// Hashes the ASCII bytes with getMd5Hash and formats them as lowercase hex with
        /// BitConverter's dashes removed, so bytes AB-0C become "ab0c"; this string serves as the
        /// session cookie id and the accounting session id.
        /// </summary>
        private static string Generatehash(string SourceText)
        {
            string HashedText = BitConverter.ToString(getMd5Hash(Encoding.ASCII.GetBytes(SourceText))).Replace("-", "").ToLower();
            return HashedText;
        }

        /// <summary>
        /// Feeds the bytes to MiMD5 and returns its FingerPrint.
        /// </summary>
        private static byte[] getMd5Hash(byte[] input)
        {
            MiMD5 md5 = new MiMD5();
            md5.ValueAsByte = input;

            byte[] data = md5.FingerPrint;
            // Clean up
            md5 = null;
            return data;
        }

        private static bool IsIpValid(string ipAddress)
        {
            bool functionReturnValue = false;
            try
            {
                if (Operators.CompareString(ipAddress, "0.0.0.0", false) == 0)
                {
                    return true;
                }
                const string ipPattern = "^\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}\\.\\d{1,3}$";
                Regex checkRegex = new Regex(ipPattern);
                if (checkRegex.IsMatch(ipAddress))
                {
                    string[] ipArray = ipAddress.Split('.');
                    if (Convert.ToInt32(ipArray[0]) == 0 || Convert.ToInt32(ipArray[0]) > 255)
                        functionReturnValue = false;
                    else if (Convert.ToInt32(ipArray[1]) > 255 || Convert.ToInt32(ipArray[2]) > 255 || Convert.ToInt32(ipArray[3]) > 255)
                        functionReturnValue = false;
                    else
                        functionReturnValue = true;
                }
                else
                {
                    functionReturnValue = false;
                }
            }
            catch (Exception)
            {
                functionReturnValue = false;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Packs the four octets as a.b.c.d in network order; BitConverter reads the reversed
        /// array, so on a little-endian host 192,168,0,1 gives 0xC0A80001, which is -1062731775
        /// once cast to int.
        /// </summary>
        public static int GetInt(int a, int b, int c, int d)
        {
            return (int)BitConverter.ToUInt32(new byte[] { (byte)d, (byte)c, (byte)b, (byte)a }, 0);
        }

        /// <summary>
        /// Formats a 24-hour HH:mm:ss string with zero padding, so 9:05:07 becomes "09:05:07".
        /// </summary>
        public static string TimePart(DateTime MyTimeVaule)
        {
            return (MyTimeVaule.Hour < 10 ? "0" + Conversions.ToString(MyTimeVaule.Hour) : Conversions.ToString(MyTimeVaule.Hour)) + ":"
                + (MyTimeVaule.Minute < 10 ? "0" + Conversions.ToString(MyTimeVaule.Minute) : Conversions.ToString(MyTimeVaule.Minute)) + ":"
                + (MyTimeVaule.Second < 10 ? "0" + Conversions.ToString(MyTimeVaule.Second) : Conversions.ToString(MyTimeVaule.Second));
        }

        /// <summary>
        /// A socket that polls readable within 1 ms but has no bytes available has been closed by
        /// the peer, which Socket.Connected would not show; a socket that is readable with data, or
        /// not readable, counts as connected, and any exception counts as disconnected.
        /// </summary>
        private static bool SocketConnected(System.Net.Sockets.Socket s)
        {
            bool functionReturnValue = false;

            try
            {
                // Just catches aborts, unlike Connected == False.
                if (s.Poll(1000, SelectMode.SelectRead) && (s.Available == 0))
                {
                    functionReturnValue = false;
                }

                else
                {
                    functionReturnValue = true;
                }
            }
            catch (Exception ex)
            {
                if (Logging > 2)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (SocketConnected) : " + ex.Message + "\r\n");
                }

                functionReturnValue = false;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Does nothing unless the connection string is set and a Sessions table exists; the cache
        /// entry is removed only after the database delete succeeds, and errors are logged, not
        /// thrown.
        /// </summary>
        private static void RemoveSession(string SessionId)
        {
            if (isConn_Str_Initialized)
            {
                using (SQLiteConnection sqlConnection = new SQLiteConnection(Conn_Str))
                {
                    sqlConnection.Open();
                    using (SQLiteCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = "Select Count(*) From (SELECT distinct tbl_name FROM sqlite_master where tbl_name = 'Sessions')";
                        if (Operators.ConditionalCompareObjectGreater(sqlCommand.ExecuteScalar(), 0, false))
                        {
                            try
                            {
                                sqlCommand.CommandText = "Delete From [Sessions] where [SessionId] = @SessionId";
                                sqlCommand.Parameters.AddWithValue("@SessionId", SessionId);
                                sqlCommand.ExecuteNonQuery();
                                SessionCache.Remove(SessionId);
                            }
                            catch (Exception ex)
                            {
                                if (Logging != 0)
                                {
                                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (RemoveSession) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void AddSession(string SessionId, string Username, string Password)
        {
            if (isConn_Str_Initialized)
            {
                using (SQLiteConnection sqlConnection = new SQLiteConnection(Conn_Str))
                {
                    sqlConnection.Open();
                    using (SQLiteCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = "Select Count(*) From (SELECT distinct tbl_name FROM sqlite_master where tbl_name = 'Sessions')";
                        if (Operators.ConditionalCompareObjectGreater(sqlCommand.ExecuteScalar(), 0, false))
                        {
                            try
                            {
                                SessionCacheEntry Entry;
                                Entry.Username = Username;
                                Entry.Password = Password;
                                Entry.EntryTime = DateAndTime.Now;
                                sqlCommand.CommandText = "Delete From [Sessions] where [SessionId] = @SessionId";
                                sqlCommand.Parameters.AddWithValue("@SessionId", SessionId);
                                sqlCommand.ExecuteNonQuery();
                                sqlCommand.CommandText = "Insert into [Sessions] ([SessionId], [UserName], [Password], [Expires]) Values (@SessionId, @UserName, @Password, @Expires)";
                                sqlCommand.Parameters.AddWithValue("@UserName", Username);
                                sqlCommand.Parameters.AddWithValue("@Password", EncryptPasswords ? wrapper.EncryptData(Password) : Password);
                                // Expires is set to the current local time as text.
                                sqlCommand.Parameters.AddWithValue("@Expires", Conversions.ToString(DateAndTime.Now));
                                sqlCommand.ExecuteNonQuery();
                                if (SessionCache.ContainsKey(SessionId))
                                {
                                    SessionCache[SessionId] = Entry;
                                }
                                else
                                {
                                    SessionCache.Add(SessionId, Entry);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logging != 0)
                                {
                                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (AddSession) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Duration of the Users row whose username and password match, and 0 when the
        /// database is uninitialized, the table is missing, nothing matches, the value is NULL or
        /// the query fails. With EncryptPasswords the stored password must equal
        /// wrapper.EncryptData of the typed one; if several rows match, the last one read wins.
        /// </summary>
        private static int Authenticate(string Username, string Password)
        {
            // Returns duration
            int Duration = 0;
            if (isConn_Str_Initialized)
            {
                using (SQLiteConnection sqlConnection = new SQLiteConnection(Conn_Str))
                {
                    sqlConnection.Open();
                    using (SQLiteCommand sqlCommand = sqlConnection.CreateCommand())
                    {
                        sqlCommand.CommandText = "Select Count(*) From (SELECT distinct tbl_name FROM sqlite_master where tbl_name = 'Users')";
                        if (Operators.ConditionalCompareObjectGreater(sqlCommand.ExecuteScalar(), 0, false))
                        {
                            try
                            {
                                if (EncryptPasswords)
                                {
                                    Password = wrapper.EncryptData(Password);
                                }
                                sqlCommand.CommandText = "Select [Duration] From [Users] where [Username] = @Username and [Password] = @Password";
                                sqlCommand.Parameters.AddWithValue("@Username", Username);
                                sqlCommand.Parameters.AddWithValue("@Password", Password);
                                using (SQLiteDataReader DBReader = sqlCommand.ExecuteReader())
                                {
                                    while (DBReader.Read())
                                    {
                                        Duration = Conversions.ToInteger(Strings.Trim(Conversions.ToString(Information.IsDBNull(DBReader[0]) ? 0 : DBReader[0])));
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logging != 0)
                                {
                                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (Authenticate) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                                }
                            }
                        }
                    }
                }
            }

            return Duration;
        }

        /// <summary>
        /// Adds a permit filter on the outbound IPv4 transport layer, in the portal's sublayer,
        /// matching the client's remote address; its weight is the number of clients already
        /// authorized, so with three authorized clients the new filter gets weight 3. Only when
        /// FwpmFilterAdd0 returns 0 is the ARPTable row updated; the MAC recorded there is
        /// returned, or "" when no single row matched.
        /// </summary>
        private static string Authorize(string IpAddr, int Duration, int idletimeout, string Username)
        {
            string Macaddr = "";
            IntPtr pFilter;
            int Size;
            FWPM_FILTER_CONDITION0 condition;
            IntPtr lpMem;
            int Size2;
            FWPM_FILTER0 Filter;
            ulong Id;
            uint Result;
            DataRow[] foundRows;
            string ARPMacAddress;
            StreamReader File;
            int b;
            string Line1;
            string[] Raw1;
            string MacAddress1;
            Hashtable Packet;
            RADIUSAcctRequest Request = new RADIUSAcctRequest();
            Thread AcctThread;
            string HashedSession;

            try
            {
                Filter = new FWPM_FILTER0();
                Id = 0L;
                condition = new FWPM_FILTER_CONDITION0();
                condition.fieldKey = FWPM_CONDITION_IP_REMOTE_ADDRESS;
                condition.matchType = FWP_MATCH_TYPE_.FWP_MATCH_EQUAL;
                condition.conditionValue.type = FWP_DATA_TYPE.FWP_UINT32;
                condition.conditionValue.Union1.uint32 = IPToInteger(IpAddr);
                Size = 40;
                // The condition and the filter are marshalled into unmanaged memory for the native
                // call, and both blocks are freed right after it whatever the result.
                lpMem = Marshal.AllocHGlobal(Size);
                Marshal.StructureToPtr(condition, lpMem, false);
                Filter.subLayerKey = SubLayerGuid;
                Filter.layerKey = FWPM_LAYER_OUTBOUND_TRANSPORT_V4;
                Filter.displayData.name = "Permit Authenticated Out";
                Filter.numFilterConditions = 1U;
                Filter.filterCondition = lpMem;
                Filter.action.type = FWP_ACTION_PERMIT;
                Filter.weight.Union1.uint64 = (IntPtr)(long)AuthorizedCnt();
                Size2 = 292;
                pFilter = Marshal.AllocHGlobal(Size2);
                Marshal.StructureToPtr(Filter, pFilter, false);
                Result = FwpmFilterAdd0(engine, pFilter, null, out Id);
                Marshal.DestroyStructure(pFilter, typeof(FWPM_FILTER0));
                Marshal.FreeHGlobal(pFilter);
                Marshal.FreeHGlobal(lpMem);
                if (Result == 0U)
                {
                    // Updating stays true while ARPTable rows change, and it is cleared on the
                    // normal path and in the catch alike.
                    Wait();
                    Updating = true;
                    foundRows = ARPTable.Select("ipaddress='" + IpAddr + "'");
                    if (foundRows.Length == 1)
                    {
                        ARPMacAddress = Conversions.ToString(foundRows[0]["macaddress"]);
                        if (Operators.CompareString(ARPMacAddress, "", false) == 0)
                        {
                            // When the row has no MAC, "arp -a" output is scanned: three lines are
                            // skipped first, runs of spaces are collapsed, and the first field is
                            // compared with the IP while the second, uppercased, becomes the MAC.
                            File = ExecuteCommandLine("arp", "-a");
                            b = 0;
                            do
                            {
                                File.ReadLine();
                                b++;
                            }
                            while (b <= 2);
                            try
                            {
                                while (File.EndOfStream == false)
                                {
                                    try
                                    {
                                        Line1 = File.ReadLine().Trim();
                                        while (Line1.Contains("  "))
                                        {
                                            Line1 = Line1.Replace("  ", " ");
                                        }
                                        Raw1 = Line1.Split(' ');
                                        if (Raw1.Length > 1)
                                        {
                                            MacAddress1 = Raw1[1].ToUpper().Trim();
                                            if (Operators.CompareString(IpAddr, Raw1[0].Trim(), false) == 0)
                                            {
                                                ARPMacAddress = Raw1[1].ToUpper().Trim();
                                                foundRows[0]["macaddress"] = ARPMacAddress;
                                                break; // we found a match
                                            }
                                        }
                                    }
                                    catch (Exception)
                                    {
                                    }
                                }
                                File.Close();
                            }
                            catch (Exception)
                            {
                            }
                        }
                        // The row records the authorization, connect time, duration, filter id,
                        // user and idle timeout, and AcceptChanges commits them.
                        foundRows[0]["authorized"] = 1;
                        foundRows[0]["connected"] = DateAndTime.Now;
                        foundRows[0]["authorizedtime"] = Duration;
                        foundRows[0]["filterid"] = Id;
                        foundRows[0]["username"] = Username;
                        foundRows[0]["idletimeout"] = idletimeout;
                        ARPTable.AcceptChanges();
                        Macaddr = ARPMacAddress;
                        // The GUI receives MAC;IP;connected;user;expiry, where the expiry is now
                        // plus Duration seconds.
                        UpdateGUI("AddSession", Conversions.ToString(foundRows[0]["macaddress"]) + ";" + Conversions.ToString(foundRows[0]["ipaddress"]) + ";" + Conversions.ToString(foundRows[0]["connected"]) + ";" + Username + ";" + Conversions.ToString(DateAndTime.Now.AddSeconds(Duration)));
                        // Accounting start is sent only when accounting is enabled and not set to
                        // stop-only; the session id is the hash of connect time plus username and
                        // is mapped to the IP in SessionIDs.
                        if (AcctEnabled && RADIUSAcctStopOnly == 0)
                        {
                            Packet = new Hashtable();
                            HashedSession = Generatehash(Conversions.ToString(Operators.ConcatenateObject(foundRows[0]["connected"], foundRows[0]["username"])));
                            Packet.Add("1|1|string", Username);
                            Packet.Add("1|4|ipaddr", ScopeAddress);
                            Packet.Add("1|8|ipaddr", IpAddr);
                            Packet.Add("1|31|string", Macaddr);
                            Packet.Add("1|30|string", MyMAC);
                            Packet.Add("1|44|string", HashedSession);
                            Packet.Add("1|40|integer", 1);
                            if (WISPrEnabled)
                            {
                                Packet.Add("14122|1|string", WISPrLocation);
                                Packet.Add("14122|2|string", WISPrLocationName);
                            }
                            // The accounting id follows the same pattern as the authentication id:
                            // above 256 it resets to 1, otherwise it grows by one.
                            if (RadAcctId > 256)
                            {
                                RadAcctId = 1;
                            }
                            else
                            {
                                RadAcctId = RadAcctId + 1;
                            }
                            AcctThread = new Thread(RADIUSAcctClient);
                            Request.Server = RADIUSAcctServer;
                            Request.Port = RADIUSAcctPort;
                            Request.secret = Encoding.ASCII.GetBytes(RADIUSAcctSecret);
                            Request.Packet = Packet;
                            Request.Id = RadAcctId;
                            Request.Start = true;
                            SessionIDs.Add(HashedSession, IpAddr);
                            // The accounting exchange runs on a background thread, so the login
                            // reply is not held up and the thread does not keep the process alive.
                            AcctThread.IsBackground = true;
                            AcctThread.Start(Request);
                        }
                    }
                    Updating = false;
                }
            }
            catch (Exception ex)
            {
                if (Logging != 0)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (Authorize) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }
                Updating = false;
            }

            return Macaddr;
        }

        /// <summary>
        /// True only when exactly one ARPTable row has this IP and its authorized column equals 1;
        /// no row, several rows or a query error all give false.
        /// </summary>
        private static bool isAuthorized(string IpAddress)
        {
            DataRow[] foundRows;
            try
            {
                foundRows = ARPTable.Select("ipaddress='" + IpAddress + "'");
                if (foundRows.Length == 1)
                {
                    if (Operators.ConditionalCompareObjectEqual(foundRows[0]["authorized"], 1, false))
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (Logging != 0)
                {
                    LogWriter(writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff - ") + "Debug Message (isAuthorized) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                }

                return false;
            }
        }

        /// <summary>
        /// Counts rows with authorized=1, returning 0 if the query throws; Authorize uses this
        /// count as the new filter's weight.
        /// </summary>
        private static ulong AuthorizedCnt()
        {
            try
            {
                return (ulong)ARPTable.Select("authorized=1").Length;
            }
            catch (Exception)
            {
                return 0UL;
            }
        }
    }
}
