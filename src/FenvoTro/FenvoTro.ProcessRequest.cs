using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Management;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Net.Security;
using System.ServiceProcess;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace FenvoTro
{
    public partial class FenvoTro : System.ServiceProcess.ServiceBase
    {
        public partial class HTTPSession
        {
            private partial class ProcessRequestClass
            {
                /// <summary>
                /// Handles exactly one request on MyHTTPclient. Empty input closes the stream and
                /// the socket. Non-empty input gets one response or command, and exceptions from
                /// that step are only logged.
                /// </summary>
                public void ProcessRequest()
                {
                    string reqStr = "";
                    StringBuilder stringBuilder = new StringBuilder();
                    byte[] clientData = new byte[16384]; // a whole TLS record, so that no read data stays behind in sslStream
                    Decoder decoder = Encoding.UTF8.GetDecoder(); // keeps a character that two reads split
                    // Sized by GetMaxCharCount so that decoding one full 16384-byte read, plus any
                    // bytes the decoder carried over, always fits in the array.
                    char[] chars = new char[Encoding.UTF8.GetMaxCharCount(clientData.Length)];

                    try
                    {
                        if (isSSL)
                        {
                            sslStream = new SslStream(MyHTTPclient.GetStream(), false);

                            try
                            {
                                // Server-side handshake with ServerCert and no client certificate,
                                // allowing TLS 1.0 through 1.2 and no revocation check; the
                                // 5-second timeouts are set only after it succeeds.
                                sslStream.AuthenticateAsServer(ServerCert, false, SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12, false);
                                sslStream.ReadTimeout = 5000;
                                sslStream.WriteTimeout = 5000;
                            }
                            catch (AuthenticationException ex)
                            {
                                LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (STARTTLS-1): " + ex.Message.Replace("\r\n", " ") + "\r\n");
                                if (sslStream != null)
                                    sslStream.Close();
                            }
                            catch (Exception ex)
                            {
                                // Any failure other than an authentication error tears down both
                                // the stream and the socket and ends the request here. An
                                // AuthenticationException only closes the stream and falls
                                // through.
                                LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (STARTTLS-2): " + ex.Message.Replace("\r\n", " ") + "\r\n");

                                try
                                {
                                    sslStream.Close();
                                    MyHTTPclient.Client.Shutdown(SocketShutdown.Both);
                                    MyHTTPclient.Close();
                                }
                                catch (Exception ex2) { }
                                return;
                            }

                            if (sslStream.CanRead)
                            {
                                do
                                {
                                    // Each pass reads up to one buffer and decodes it. The 150 ms
                                    // sleep gives the client time to send more, and the loop
                                    // repeats while the raw socket still reports unread bytes.
                                    var bytes = sslStream.Read(clientData, 0, clientData.Length);
                                    stringBuilder.Append(chars, 0, decoder.GetChars(clientData, 0, bytes, chars, 0));
                                    System.Threading.Thread.Sleep(150);
                                } while (MyHTTPclient.Available != 0);
                            }
                        }
                        else
                        {
                            serverSockStream = MyHTTPclient.GetStream();
                            serverSockStream.ReadTimeout = 5000;
                            serverSockStream.WriteTimeout = 5000;

                            if (serverSockStream.CanRead)
                            {
                                do
                                {
                                    // Same read loop as the TLS branch, but it stops when the
                                    // NetworkStream reports no more DataAvailable.
                                    var bytes = serverSockStream.Read(clientData, 0, clientData.Length);
                                    stringBuilder.Append(chars, 0, decoder.GetChars(clientData, 0, bytes, chars, 0));
                                    System.Threading.Thread.Sleep(150);
                                } while (serverSockStream.DataAvailable);
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        if (Developer)
                            LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - (ProcessRequest-Main [1]) " + ex.Message.Replace("\r\n", " ") + "\r\n");

                        // A read timeout or reset with nothing received closes a socket that is
                        // still connected. Partial data is kept and parsed below.
                        if (stringBuilder.ToString().Trim() == "" && MyHTTPclient.Client != null && SocketConnected(MyHTTPclient.Client))
                            MyHTTPclient.Client.Close();
                    }
                    catch (Exception ex)
                    {
                        if (Developer)
                            LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - (ProcessRequest-Main [2]) " + ex.Message.Replace("\r\n", " ") + "\r\n");
                    }

                    // NUL characters are trimmed so that a request padded with zero bytes still
                    // parses, and an all-NUL read counts as empty.
                    if (stringBuilder.Length > 0)
                        reqStr = stringBuilder.ToString().Trim('\0');

                    if (reqStr.Length > 0)
                    {
                        try
                        {
                            string myReqStr = "";

                            // Splits on single spaces, so "GET /index.html HTTP/1.1\r\nHost: ..."
                            // gives parts[0] = "GET" and parts[1] = "/index.html".
                            string[] requestParts = reqStr.Trim().Split(' ');
                            string hostheader = "";

                            // Fewer than two parts means the text had no space at all, which is
                            // the form the local control commands use.
                            if (requestParts.Length > 1)
                            {
                                // The method is upper-cased, so "get" and "Head" are accepted.
                                // Only GET, HEAD and POST get past the next test; every other
                                // method receives the "Error" page.
                                var myRequest = requestParts[0].Trim().ToUpper();
                                var message = requestParts[1].Trim();
                                bool isHEAD = myRequest.Equals("HEAD");

                                if (myRequest.Equals("GET") || isHEAD || myRequest.Equals("POST"))
                                {
                                    myReqStr = CleanString(requestParts[1].Trim());

                                    if (myRequest.Equals("GET") || isHEAD)
                                    {
                                        // For "/login?url=a.b/x", the host becomes the text after
                                        // the first '=' of the query, "a.b/x" (with ' turned into
                                        // %27 and then HTML-encoded), and the path is cut back to
                                        // "/login". Only the first '?' and first '=' are looked
                                        // at, and POST paths keep their query.
                                        if (myReqStr.Contains("?") && myReqStr.Contains("="))
                                        {
                                            hostheader = WebUtility.HtmlEncode(myReqStr.Split('?').GetValue(1).ToString().Split('=').GetValue(1).ToString().Trim().Replace("'", "%27"));
                                            myReqStr = myReqStr.Split('?').GetValue(0).ToString().Trim();
                                        }
                                    }

                                    // Dropping the leading slash and lower-casing makes
                                    // "/Index.html" the relative key "index.html" used for files
                                    // and menu options.
                                    if (myReqStr.StartsWith("/"))
                                        myReqStr = myReqStr.Substring(1);
                                    myReqStr = myReqStr.ToLowerInvariant();

                                    if (isAuthorized(Convert.ToString(MyHTTPclient.Client.RemoteEndPoint.ToString().Split(':').GetValue(0))))
                                    {
                                        // A Host header, when present, replaces any host taken
                                        // from the query. With Multiline, $ matches before \n, so
                                        // the captured value keeps its \r until Trim removes it.
                                        if (Regex.IsMatch(reqStr, @"^Host:(.*)$", RegexOptions.Multiline))
                                            hostheader = Regex.Match(reqStr, @"^Host:(.*)$", RegexOptions.Multiline).Groups[1].Value.ToLowerInvariant().Trim();

                                        if (hostheader != "" && Operators.ConditionalCompareObjectNotEqual(hostheader, ScopeAddress, false))
                                        {
                                            if (!hostheader.EndsWith("/"))
                                                hostheader += "/";
                                            if (!hostheader.StartsWith("http://"))
                                                hostheader = "http://" + hostheader;

                                            sendHTMLResponse(myReqStr, reqStr, hostheader, myRequest, isSSL, "", true, isHEAD);
                                        }
                                        else
                                        {
                                            // Removes every ".." and turns '/' into '\', so
                                            // "css/../x" becomes "css\\x". IsUnderRoot must still
                                            // accept the result, or the client gets the "Error"
                                            // page.
                                            var localPath = myReqStr.Replace("..", "").Replace("/", @"\");
                                            if (IsUnderRoot(localPath))
                                                sendHTMLResponse(localPath, reqStr, "", myRequest, isSSL, "", false, isHEAD);
                                            else
                                                sendHTMLResponse("Error", reqStr, "", myRequest, isSSL, "", false, false);
                                        }
                                    }
                                    else
                                    {
                                        // Because && binds tighter than ||, any request containing
                                        // "Password=" goes to "check". A UID cookie goes there
                                        // only when the path is empty.
                                        if (Regex.IsMatch(reqStr, @"Password=(.*)") || Regex.IsMatch(reqStr, @"Cookie\s*:\s+UID=(.*)") && myReqStr == "")
                                            sendHTMLResponse("check", reqStr, hostheader, myRequest, isSSL, message, false, isHEAD);
                                        else if (myReqStr != "tslogin")
                                        {
                                            // "status" and "fenvotro" are answered for
                                            // unauthorized clients whatever Host they sent.
                                            if (myReqStr == "status" || myReqStr == "fenvotro")
                                                sendHTMLResponse("fenvotro", reqStr, hostheader, "", isSSL, message, false, false);
                                            else
                                            {
                                                // This pattern needs whitespace after the colon and
                                                // a closing \r. When neither is present the group is
                                                // empty, and the empty host then goes through the
                                                // ScopeAddress comparison below.
                                                hostheader = Regex.Match(reqStr, @"Host:\s(.*)\r").Groups[1].Value;
                                                if (Operators.ConditionalCompareObjectEqual(hostheader, ScopeAddress, false))
                                                {
                                                    myReqStr = myReqStr.Replace("..", "").Replace("/", @"\");

                                                    // A request addressed to ScopeAddress is served only
                                                    // if the path stays under RootDir and names an
                                                    // existing file, a httpMenuOptions key or "logout".
                                                    if (IsUnderRoot(myReqStr) && (My.MyProject.Computer.FileSystem.FileExists(RootDir + myReqStr) || httpMenuOptions.ContainsKey(myReqStr) || myReqStr == "logout"))
                                                        sendHTMLResponse(myReqStr.Replace("..", "").Replace("/", @"\"), reqStr, "", myRequest, isSSL, "", false, isHEAD);
                                                    else
                                                        sendHTMLResponse("redir", reqStr, hostheader + Convert.ToString(Interaction.IIf(myReqStr != "", "/" + myReqStr, "")), "", isSSL, message, false, false);
                                                }
                                                else
                                                    sendHTMLResponse("redir", reqStr, hostheader + Conversions.ToString(Interaction.IIf(myReqStr != "", "/" + myReqStr, "")), "", isSSL, message, false, false);
                                            }
                                        }
                                        else
                                            sendHTMLResponse("tslogin", reqStr, hostheader, "", isSSL, message, false, isHEAD);
                                    }
                                }
                                else
                                    sendHTMLResponse("Error", reqStr, "", myRequest, isSSL, "", false, false);
                            }
                            else
                            {
                                // Control commands are honoured only from the loopback address;
                                // other senders of space-free text get the "Error" page.
                                if (Convert.ToString(MyHTTPclient.Client.RemoteEndPoint.ToString().Split(':').GetValue(0)) == "127.0.0.1")
                                {
                                    // The command must be exactly two parts split on '\r'.
                                    // "clear\r\nAA" splits into "clear" and "\nAA", and Trim('\n')
                                    // yields "clear" and "AA". A trailing "\r\n" would make three
                                    // parts and be rejected.
                                    if (reqStr.Split('\r').Length == 2)
                                    {
                                        var myReqStrLo = reqStr.Split('\r').GetValue(0).ToString().Trim('\n').ToLowerInvariant();
                                        var myReqStrP2 = reqStr.Split('\r').GetValue(1).ToString().Trim('\n');

                                        switch (myReqStrLo)
                                        {
                                            case "authorize":
                                                // Passes the second line on to Authorize with the
                                                // fixed arguments 600, 300 and "Manual".
                                                Authorize(myReqStrP2, 600, 300, "Manual");
                                                break;
                                            case "clear":
                                                Clear(myReqStrP2, 6);
                                                break;
                                            case "clearcache":
                                                // The session cache is emptied only when
                                                // CacheSessions is non-zero.
                                                if (CacheSessions != 0)
                                                    SessionCache.Clear();
                                                break;
                                            case "clearlog":
                                                // Logging is held at 0 while the writer is closed
                                                // and replaced, and the old level is restored once
                                                // the new writer exists. If the StreamWriter cannot
                                                // be created, Logging stays 0 and the GUI is told
                                                // that logging is disabled.
                                                int oldLogging = Logging;

                                                try
                                                {
                                                    Logging = 0;
                                                    // The close is done under _syncObject so it does not
                                                    // run alongside other code that locks the same
                                                    // object around the writer.
                                                    lock (_syncObject)
                                                    {
                                                        try
                                                        {
                                                            writer.Close();
                                                        }
                                                        catch { }
                                                    }

                                                    try
                                                    {
                                                        // Opening with append set to false truncates
                                                        // LogFile. AutoFlush writes each entry out at once.
                                                        writer = new StreamWriter(LogFile, false);
                                                        writer.AutoFlush = true;
                                                        Logging = oldLogging;

                                                        LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - ARPMiner Service " + My.MyProject.Application.Info.Version.ToString() + " (Revision " + Conversions.ToString(My.MyProject.Application.Info.Version.Revision) + ") is being started (" + Environment.OSVersion.ToString() + ").\r\n");

                                                        // The commercial-mode line is written only when
                                                        // Freeware is off and the restored level is
                                                        // non-zero.
                                                        if (!Freeware && Logging != 0)
                                                            LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Registration Key is valid; running in commercial mode." + (SPEdition ? " (SP)" : "") + "\r\n");
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        UpdateGUI("Status_Label", "Logging is disabled. " + ex.Message);
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    Logging = oldLogging;
                                                    UpdateGUI("Status_Label", "Cannot clear log file. " + ex.Message);
                                                }
                                                break;
                                            case "refreshgui":
                                                // Dir returns an empty string when the INI file is
                                                // missing, so GUIPort is re-read (default 2098) only
                                                // when the file exists. A value that fails to
                                                // convert leaves the old port in place.
                                                if (Operators.CompareString(FileSystem.Dir(sINIFile, FileAttribute.Normal), "", false) != 0)
                                                {
                                                    try
                                                    {
                                                        GUIPort = Conversions.ToInteger(sGetINI(sINIFile, "Server", "GUIPort", Conversions.ToString(2098), true));
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                    }
                                                }

                                                try
                                                {
                                                    // Sends each ARPTable row to the GUI as
                                                    // "mac;ip;connected;username;expiry". The expiry is
                                                    // now plus authorizedtime seconds, and rows whose
                                                    // authorizedtime is not above 0 get "N/A" for the
                                                    // last three fields.
                                                    if (ARPTable.Rows.Count > 0)
                                                    {
                                                        var loopTo1 = ARPTable.Rows.Count - 1;
                                                        for (int rI = 0; rI <= loopTo1; rI++)
                                                        {
                                                            if (Conversions.ToBoolean(Operators.ConditionalCompareObjectGreater(ARPTable.Rows[rI]["authorizedtime"], 0, false)))
                                                                UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(ARPTable.Rows[rI]["macaddress"], ";"), ARPTable.Rows[rI]["ipaddress"]), ";"), ARPTable.Rows[rI]["connected"]), ";"), ARPTable.Rows[rI]["username"]), ";"), DateAndTime.Now.AddSeconds(Conversions.ToDouble(ARPTable.Rows[rI]["authorizedtime"])))));
                                                            else
                                                                UpdateGUI("AddSession", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject(ARPTable.Rows[rI]["macaddress"], ";"), ARPTable.Rows[rI]["ipaddress"]), ";N/A;N/A;N/A")));
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                }
                                                break;
                                        }
                                    }
                                    else
                                        sendHTMLResponse("Error", reqStr, "", "", isSSL, "", false, false);
                                }
                                else
                                    sendHTMLResponse("Error", reqStr, "", "", isSSL, "", false, false);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Failures while routing are reported to both the event log and the
                            // log file, but only when Logging is non-zero; otherwise they are
                            // dropped.
                            if (Logging != 0)
                            {
                                WritetoEventLog("(ProcessRequest) " + ex.Message.Replace("\r\n", " "), EventLogEntryType.Error);
                                LogWriter(writer, DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (ProcessRequest) : " + ex.Message.Replace("\r\n", " ") + "\r\n");
                            }
                        }
                    }
                    else
                    {
                        // Nothing was read, so the stream used for this connection is closed,
                        // followed by the socket. Errors from the socket close are ignored.
                        if (isSSL)
                            sslStream.Close();
                        else
                            serverSockStream.Close();

                        try
                        {
                            MyHTTPclient.Client.Close();
                        }
                        catch (Exception ex)
                        {
                        }
                    }
                }
                /// <summary>
                /// Tells whether RootDir joined with relPath resolves to a location inside the root
                /// directory. Any path the framework cannot resolve counts as outside.
                /// </summary>
                private bool IsUnderRoot(string relPath)
                {
                    try
                    {
                        // An empty RootDir makes the current working directory the root.
                        string root = Path.GetFullPath(string.IsNullOrEmpty(RootDir) ? "." : RootDir);
                        // Plain concatenation rather than Path.Combine, so RootDir's own trailing
                        // separator, or the lack of one, decides how the two parts join.
                        string combined = RootDir + relPath;
                        string full = Path.GetFullPath(combined.Length > 0 ? combined : ".");
                        // The comparison ignores case. With RootDir "C:\www\" and relPath
                        // "img\a.png", "C:\www\img\a.png\" starts with "C:\www\" and returns true.
                        // The appended separator also lets a full path naming the root itself
                        // without a trailing separator match.
                        return (full + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception)
                    {
                        return false;
                    }
                }
                /// <summary>
                /// Decodes and normalises a request path. Every '+' becomes a space before
                /// percent-decoding, and whitespace runs collapse to one space. Whitespace before
                /// ';' is removed, control characters are stripped, and the ends are trimmed. For
                /// example, "/a+b%20%20c" becomes "/a b c".
                /// </summary>
                private static string CleanString(string input)
                {
                    return Regex.Replace(Regex.Replace(Regex.Replace(Uri.UnescapeDataString(input.Replace("+", " ")), @"\s+", " "), @"\s+;", ";"), @"[\x00-\x1F\x7F]", "").Trim();
                }
            }
        }
    }
}
