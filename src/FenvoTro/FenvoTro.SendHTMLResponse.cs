/*
 * Builds and writes one HTTP/1.0 response for a portal client on the session's TLS or plain
 * stream. The request path picks the content source: a proxied fetch from InternetHost, cached
 * menu assets, built-in pages filled from template strings (tslogin, redir, logout, fenvotro,
 * check), a child process run with CGI variables, or a file streamed from under RootDir. The
 * "check" page authenticates through RADIUS or the local user database, then authorizes the client
 * IP, may issue a session cookie and counts failed logins toward quarantine. Errors other than
 * ObjectDisposedException become a 500 page, and an NCSA log line may follow.
 */
using System;
using System.Collections;
using System.ServiceProcess;
using System.Net;
using System.Text;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Net.Sockets;
using System.Timers;
using System.Runtime.CompilerServices;

namespace FenvoTro
{
    public partial class FenvoTro : System.ServiceProcess.ServiceBase
	{
		
        public partial class HTTPSession
		{
            private partial class ProcessRequestClass
			{
			
				/// <summary>
				/// Resolves both RootDir (the current directory when RootDir is empty) and the
				/// candidate to absolute paths, then tests for a case-insensitive prefix match.
				/// </summary>
				private static bool IsInsideRootDir(string path)
				{
					try
					{
						string rootPath = Path.GetFullPath(string.IsNullOrEmpty(FenvoTro.RootDir) ? "." : FenvoTro.RootDir);
						if (!rootPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
						{
							rootPath += Path.DirectorySeparatorChar;
						}
						return Path.GetFullPath(path).StartsWith(rootPath, StringComparison.OrdinalIgnoreCase);
					}
					catch (Exception)
					{
						// Any failure while resolving a path, such as illegal characters, counts
						// as outside the root.
						return false;
					}
				}
				
				/// <summary>
				/// Serves one request: httpRequest is the path without its leading slash and
				/// possibly with a query, htmlReq is the raw request text that headers and form
				/// fields are read from, and Head suppresses the body but not the header.
				/// </summary>
				[MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
				
                void sendHTMLResponse(string httpRequest, string htmlReq, string InternetHost, string Method, bool isSSL, string File, bool Proxy, bool Head)
				{

					string dstIP;
					string contentType;
					string responseHeader;
					int responseCode;
					string documentRoot;
					string appHandler;
					int i;
					string queryString;
					string sessCookie;
					bool inMemory;
					// Starts empty so an unmatched branch leaves nothing in memory; for example, a
					// logout from an unauthorized IP keeps inMemory false and documentRoot empty,
					// so the code further down answers with a 302 to /fenvotro.
					byte[] htmlc = new byte[0];
					
					contentType = "";
					responseHeader = "";
					
					inMemory = false;
					queryString = "";
					responseCode = 200;
					i = 0;
					
					// Matches only names whose extension has exactly three characters:
					// "cgi/run.exe" gives group 2 "exe", while "index.html" does not match because
					// "tml" is preceded by "h" rather than a dot.
					Regex fileExt = new Regex(@"(^.+\.)(...)($)");
					documentRoot = "";
					appHandler = "";
					contentType = "";
					
					dstIP = MyHTTPclient.Client.RemoteEndPoint.ToString().Split(':').GetValue(0).ToString();
					
					// Fallback User-Agent, used for a proxied fetch when the client sent none.
					string userAgent = "FenvoTro Version " + My.MyProject.Application.Info.Version.ToString();
					bool isWISPr = false;
					sessCookie = "";
					int authorized = 0;
					
					// WISPr mode is chosen only when WISPrEnabled is set and the client's
					// User-Agent contains "wispr" in any letter case.
					if (Regex.IsMatch(htmlReq, @"^User-Agent:(.*)$", RegexOptions.Multiline))
					{
						
						userAgent = Regex.Match(htmlReq, @"^User-Agent:(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
						if (FenvoTro.WISPrEnabled ? userAgent.ToLowerInvariant().Contains("wispr") : false)
						{
							
							isWISPr = true;

						}
						
					}

					
					// The query is split off only when there is exactly one '?': "check?a=1" gives
					// path "check" and query "a=1", but "a?b?c" stays whole as the path.
					if (httpRequest.Split('?').Length == 2)
					{
						
						queryString = Conversions.ToString(httpRequest.Split('?').GetValue(1));
						httpRequest = Conversions.ToString(httpRequest.Split('?').GetValue(0));
						
					}
					
					try
					{
						
						// Proxy the request to the Internet host
						
						if (Proxy)
						{
							// The upstream URL is InternetHost plus the path, with "?query"
							// appended only when a query was present.
							var webReq = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(InternetHost + httpRequest + Interaction.IIf(string.Compare(queryString, "", false) == 0, "", "?" + queryString));
							
							// Forwards the client's Cookie header: each ';'-separated piece
							// becomes a cookie scoped to InternetHost, named by the text before
							// '=' and valued by the piece with "name=" removed.
							if (Regex.IsMatch(htmlReq, @"^Cookie:(.*)$", RegexOptions.Multiline))
							{
								
								var host = Regex.Match(htmlReq, @"^Cookie:(.*)$", RegexOptions.Multiline).Groups[1].Value.Trim();
								
								webReq.CookieContainer = new System.Net.CookieContainer();
								
								foreach (string pp in host.Split(';'))
								{
									webReq.CookieContainer.Add(new Uri(InternetHost), new System.Net.Cookie(pp.Split('=').GetValue(0).ToString().Trim(), pp.Replace((pp.Split('=').GetValue(0).ToString().Trim() + "="), "")));
								}
								
							}
							
							webReq.UserAgent = userAgent;
							
							// HttpWebRequest throws on failed requests and error statuses; that
							// exception reaches the generic catch below and the client gets the
							// 500 error page.
							System.Net.HttpWebResponse webResp = (System.Net.HttpWebResponse)webReq.GetResponse();
							System.IO.Stream rStream = webResp.GetResponseStream();
							
							htmlc = ReadStream(rStream);
							
							// Proxied content is fully buffered, so Content-Length below comes
							// from the byte array; contentType stays empty on this path.
							inMemory = true;
							
							rStream.Close();
							webResp.Close();
							
						}
						else
						{
							
							if (fileExt.IsMatch(httpRequest))
							{
								
								// A three-character extension picks a handler from Apps; an empty
								// handler means built-in handling, and "system" means the file is
								// executed.
								appHandler = Conversions.ToString(FenvoTro.Apps[fileExt.Match(httpRequest).Groups[2].Value]);
								
							}
							
							// The content type is derived from the request path, so built-in pages
							// such as "check" get whatever getContentType assigns to that name.
							contentType = getContentType(httpRequest);
							
							if (string.Compare(appHandler, "", false) == 0)
							{
								
								// Cached menu assets are served only for .gif, .png, .ico and .css
								// keys, matched on the lowercased path.
								if (FenvoTro.httpMenuOptions.ContainsKey(httpRequest.ToLowerInvariant()) &&
									(httpRequest.ToLowerInvariant().EndsWith(".gif") ||
									httpRequest.ToLowerInvariant().EndsWith(".png") ||
									httpRequest.ToLowerInvariant().EndsWith(".ico") ||
									httpRequest.ToLowerInvariant().EndsWith(".css")))
								{
									
									htmlc = (byte[])FenvoTro.httpMenuOptions[httpRequest.ToLowerInvariant()];
									inMemory = true;
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "error", false) == 0)
								{
									
									// Requesting "error" raises an exception on purpose, so the
									// catch below renders ErrorMessage with status 500.
									throw (new Exception("General Error"));
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "tslogin", false) == 0)
								{
									
									// An already authorized client sees its connection time and
									// remaining minutes, plus a link to the requested host when
									// one is known.
									if (FenvoTro.isAuthorized(dstIP))
									{
										
										if (string.Compare(InternetHost, "", false) != 0)
										{
											htmlc = Encoding.ASCII.GetBytes(
												FenvoTro.InfoMessage
												.Replace("%connected%", Conversions.ToString(FenvoTro.ConnectedDate(dstIP)))
												.Replace("%remained%", Conversions.ToString(FenvoTro.Remained(dstIP, false)) + " minutes")
												.Replace("%url%", "http://" + InternetHost)
												);
										}
										else
										{
											// With no host to return to, the button is changed to
											// "hidden" and its onclick removed, so the page shows
											// no popup link.
											htmlc = Encoding.ASCII.GetBytes(
												FenvoTro.InfoMessage
												.Replace("%connected%", Conversions.ToString(FenvoTro.ConnectedDate(dstIP)))
												.Replace("%remained%", Conversions.ToString(FenvoTro.Remained(dstIP, false)) + " minutes")
												.Replace("button", "hidden")
												.Replace(" onclick=\"newPopup('%url%')\"", "")
												);
										}
										
									}
									else if (isWISPr)
									{
										
										// WISPr clients get a login URL pointing at this server's
										// /tslogin, using https when TLS is enabled and carrying
										// ?host= when a host is known.
										if (FenvoTro.TLSEnabled)
										{
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrLogin.Replace("%loginurl%", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject("https://", FenvoTro.ScopeAddress), "/tslogin"), (string.Compare(InternetHost, "", false) != 0 ? "?host=" + InternetHost : "")))));
										}
										else
										{
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrLogin.Replace("%loginurl%", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject(Operators.ConcatenateObject("http://", FenvoTro.ScopeAddress), "/tslogin"), (string.Compare(InternetHost, "", false) != 0 ? "?host=" + InternetHost : "")))));
										}
										
									}
									else if (FenvoTro.WISPrEnabled)
									{
										
										// Browsers on a WISPr-enabled portal get the login form
										// with the %wisprlogin% placeholder blanked out.
										htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%wisprlogin%", "").Replace("%message%", "").Replace("%url%", InternetHost));
										
									}
									else
									{
										
										htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%message%", "").Replace("%url%", InternetHost));
										
									}
									
									inMemory = true;
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "redir", false) == 0 && isWISPr)
								{
									
									// Only WISPr clients get a body for "redir"; other clients get
									// the 302 to /tslogin that is built further down.
									htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrLogin.Replace("%loginurl%", Conversions.ToString(Operators.ConcatenateObject(Operators.ConcatenateObject("http://", FenvoTro.ScopeAddress), "/tslogin"))));
									inMemory = true;
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "logout", false) == 0)
								{
									
									// Logout only takes effect for an authorized IP; otherwise
									// nothing is set and the request ends in the /fenvotro
									// redirect.
									if (FenvoTro.isAuthorized(dstIP))
									{
										
										FenvoTro.Clear(dstIP, 1);
										if (isWISPr)
										{
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrLogoffReply);
										}
										else if (FenvoTro.WISPrEnabled)
										{
											
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%wisprlogin%", "").Replace("%message%", " - Logged out"));
											
										}
										else
										{
											
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%message%", " - Logged out"));
											
										}
										
										authorized = 1;
										inMemory = true;
										
									}
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "fenvotro", false) == 0)
								{
									
									if (isWISPr)
									{
										
										// The WISPr status reply reports -1 when the IP is
										// authorized and 0 when it is not.
										authorized = (FenvoTro.isAuthorized(dstIP) ? -1 : 0);
										htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrStatusReply.Replace("%status%", Conversions.ToString(authorized)));
										
									}
									else if (string.Compare(InternetHost, "", false) != 0)
									{
										htmlc = Encoding.ASCII.GetBytes(FenvoTro.InfoMessage
										.Replace("%connected%", Conversions.ToString(FenvoTro.ConnectedDate(dstIP)))
										.Replace("%remained%", Conversions.ToString(FenvoTro.Remained(dstIP, false)) + " minutes")
										.Replace("%url%", "http://" + InternetHost));
									}
									else
									{
										htmlc = Encoding.ASCII.GetBytes(FenvoTro.InfoMessage
										.Replace("%connected%", Conversions.ToString(FenvoTro.ConnectedDate(dstIP)))
										.Replace("%remained%", Conversions.ToString(FenvoTro.Remained(dstIP, false)) + " minutes")
										.Replace("button", "hidden")
										.Replace(" onclick=\"newPopup('%url%')\"", ""));
									}
									
									inMemory = true;
									
								}
								else if (string.Compare(httpRequest.ToLowerInvariant(), "check", false) == 0)
								{
									
									// The defaults here (configured idle timeout, http status and
									// logout URLs) hold unless a RADIUS reply overrides them.
									string userName = "";
									string passWord = "";
									int idleTimeout = FenvoTro.IdleTimeout;
									string logoffframe = Conversions.ToString("http://" + FenvoTro.ScopeAddress + "/status");
									string logoutframe = Conversions.ToString("http://" + FenvoTro.ScopeAddress + "/logout");
									bool isCached = false;
									
									// With session caching on, a cookie such as "Cookie: a=1;
									// UID=ab12\r" yields "ab12", which is looked up in
									// SessionCache to reuse stored credentials.
									if (FenvoTro.CacheSessions != 0 ? Regex.IsMatch(htmlReq, @"Cookie\s*:(.*)UID=(.+)[\r|$]", RegexOptions.Multiline) : false)
									{
										
										string sessionHash = Regex.Match(htmlReq, @"Cookie\s*:(.*)UID=(.+)[\r|$]", RegexOptions.Multiline).Groups[2].Value;
										
										if (FenvoTro.SessionCache.ContainsKey(sessionHash))
										{
										
											FenvoTro.SessionCacheEntry sessionEntry = ((FenvoTro.SessionCacheEntry)FenvoTro.SessionCache[sessionHash]);

											userName = sessionEntry.Username;
											passWord = sessionEntry.Password;
											isCached = true;
											
											if (FenvoTro.Logging > 0)
											{
											
												FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Cached session info retrieved for user " + userName + " (" + dstIP + ").\r\n");
											
											}
										
										}
										
									}
										
									// Form credentials are read only when no cached user was
									// found; the Username= and Password= values run up to the next
									// '&' anywhere in the raw request and are passed through
									// CleanString.
									if (string.Compare(userName, "", false) == 0)
									{
										
										if (Regex.IsMatch(htmlReq, @"Username=([^&]+)", RegexOptions.IgnoreCase))
										{
											userName = (CleanString(Regex.Match(htmlReq, @"Username=([^&]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim()));
										}
										
										
										if (Regex.IsMatch(htmlReq, @"Password=([^&]+)", RegexOptions.IgnoreCase))
										{
											passWord = (CleanString(Regex.Match(htmlReq, @"Password=([^&]+)", RegexOptions.IgnoreCase).Groups[1].Value.Trim()));
										}
										
									}
									
									// A WISPrVersion=2.0 field switches the replies to WISPr
									// format even when the User-Agent did not.
									if (Regex.IsMatch(htmlReq, @"WISPrVersion=2.0", RegexOptions.IgnoreCase))
									{
										isWISPr = true;
									}

									// The Host field must follow an '&'; its value is HTML-encoded
									// and apostrophes become %27 before it goes into the
									// templates.
									if (Regex.IsMatch(htmlReq, @"&Host=([^&]+)", RegexOptions.IgnoreCase))
									{
										InternetHost = WebUtility.HtmlEncode(Regex.Match(htmlReq, @"&Host=([^&]+)", RegexOptions.IgnoreCase).Groups[1].Value.Replace("'", "%27"));
									}
									
									// The RADIUS path sends the credentials, both IPs and both
									// MACs; each key has three '|'-separated parts, the last
									// naming the value's type.
									if (FenvoTro.UseRADIUSAuth)
									{
										
										Hashtable radReqHashtable = new Hashtable();
										
										var session = FenvoTro.GetSessionInfo(dstIP, true);
										
										radReqHashtable.Add("1|1|string", userName);
										radReqHashtable.Add("1|2|string", passWord);
										radReqHashtable.Add("1|4|ipaddr", FenvoTro.ScopeAddress);
										radReqHashtable.Add("1|8|ipaddr", dstIP);
										radReqHashtable.Add("1|30|string", FenvoTro.MyMAC);
										radReqHashtable.Add("1|31|string", session.MACAddr);
										
										// The shared request id grows by one per login and resets
										// once it is above 256: 256 becomes 257, and the next
										// request sets it to 1.
										if (FenvoTro.RadAuthId > 256)
										{
											FenvoTro.RadAuthId = 1;
										}
										else
										{
											FenvoTro.RadAuthId++;
										}

										
										var radRequest = FenvoTro.RADIUSAuthClient(FenvoTro.RADIUSAuthServer, FenvoTro.RADIUSAuthPort, Encoding.ASCII.GetBytes(FenvoTro.RADIUSAuthSecret), radReqHashtable, FenvoTro.RadAuthId, true);

										// Success needs both the Authenticated flag and a nonzero
										// AuthorizedTime; the reply then supplies the session
										// length, the idle timeout and, under WISPr, the logoff
										// URL.
										if (radRequest.Authenticated & (radRequest.AuthorizedTime != 0))
										{
											
											authorized = radRequest.AuthorizedTime;
											idleTimeout = radRequest.IdleTimeout;

											if (FenvoTro.WISPrEnabled & radRequest.wisprlogoffurl != "")
											{
												logoutframe = radRequest.wisprlogoffurl;
											}

										}
										
									}
									else
									{
										// The local database returns the user's duration, and 0
										// means the login failed.
										authorized = FenvoTro.Authenticate(userName, passWord);
									}
									
									// authorized holds the session length in seconds; Authorize
									// opens the firewall for this IP and returns the MAC it
									// recorded.
									if (authorized > 0)
									{
										
										var macAddr = FenvoTro.Authorize(dstIP, authorized, idleTimeout, userName);
										
										if (isWISPr)
										{
											
											
											htmlc = Encoding.ASCII.GetBytes(
												FenvoTro.WISPrLoginSuccess
												.Replace("%maxsessiontime%", Conversions.ToString(authorized))
												.Replace("%statusurl%", logoffframe)
												.Replace("%logoffurl%", logoutframe)
												.Replace("%url%", "http://" + InternetHost)
												);
										}
										else
										{
											htmlc = Encoding.ASCII.GetBytes(
												FenvoTro.InfoMessage
												.Replace("%connected%", Conversions.ToString(FenvoTro.ConnectedDate(dstIP)))
												.Replace("%remained%", Conversions.ToString(FenvoTro.Remained(dstIP, false)) + " minutes")
												.Replace("%url%", "http://" + InternetHost)
												);
										}
										
										inMemory = true;
										
										// A new cookie is issued only when no cached session was
										// used; the tick count makes the hash differ on every
										// login, and AddSession stores it so a later check can
										// find the credentials again.
										if (authorized > 0 && FenvoTro.CacheSessions != 0 && !isCached)
										{
											
											string signedUser = userName + ";" + passWord + ";;SESSION_SALT" + DateAndTime.Now.Ticks.ToString();
											
											var hashedUser = Generatehash(signedUser);
											sessCookie = "Set-Cookie: UID=" + hashedUser + "\r\n";
											
											FenvoTro.AddSession(hashedUser, userName, passWord);
											
										}

										
										
										FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Client authorized: " + macAddr + " (" + dstIP + "); " + userName + " [" + Conversions.ToString(authorized) + "]\r\n");
										
										// A successful login wipes the client's failure history.
										if (FenvoTro.BlacklistEP && FenvoTro.FirstFailureTable.ContainsKey(dstIP))
										{
											
											FenvoTro.FirstFailureTable.Remove(dstIP);
											FenvoTro.FailureCountTable.Remove(dstIP);
											
										}
										
									}
									else
									{
										
										if (isWISPr)
										{
											
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.WISPrLoginReject.Replace("%replymessage%", "Authentication failed"));
											
										}
										else if (FenvoTro.WISPrEnabled)
										{
											
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%wisprlogin%", "").Replace("%message%", " - Authentication failed"));
											
										}
										else
										{
											
											htmlc = Encoding.ASCII.GetBytes(FenvoTro.LoginForm.Replace("%message%", " - Authentication failed"));
											
										}
										
										inMemory = true;
										
										// The first failure records its time with a count of 1;
										// later failures raise the count, and quarantine starts
										// when the count reaches FailureCount within FailurePeriod
										// seconds of the first failure. With 15 and 60, the 15th
										// failure inside a minute quarantines the IP.
										if (FenvoTro.BlacklistEP)
										{
											
											if (!FenvoTro.FirstFailureTable.ContainsKey(dstIP))
											{
												FenvoTro.FirstFailureTable.Add(dstIP, DateAndTime.Now);
												FenvoTro.FailureCountTable.Add(dstIP, 1);
											}
											else
											{
												FenvoTro.FailureCountTable[dstIP] = Operators.AddObject(FenvoTro.FailureCountTable[dstIP], 1);
												
												if (DateAndTime.Now.Subtract(Conversions.ToDate(FenvoTro.FirstFailureTable[dstIP])).TotalSeconds <= FenvoTro.FailurePeriod && Operators.ConditionalCompareObjectGreaterEqual(FenvoTro.FailureCountTable[dstIP], FenvoTro.FailureCount, false))
												{
													
													FenvoTro.QuarantineUnit qUnit = new FenvoTro.QuarantineUnit();
													qUnit.UserAgent = "";
													
													qUnit.EntryDate = DateAndTime.Now;
													
													// A quarantined IP gets a fresh entry date, and the
													// GUI receives UnSetQuarantine before the
													// SetQuarantine sent below; a new IP increments the
													// quarantine performance counter instead.
													if (FenvoTro.QuarantineTable.ContainsKey(dstIP))
													{
														FenvoTro.QuarantineTable[dstIP] = qUnit;
														
														if (!FenvoTro.Freeware) {
														   FenvoTro.UpdateGUI("UnSetQuarantine", dstIP);
														}
														
													}
													else
													{
														FenvoTro.QuarantineTable.Add(dstIP, qUnit);
														
														if (FenvoTro.PerformanceCounterInitialized) {
														    FenvoTro.QuaCnt.Increment();
														}
														
													}
													
													if (FenvoTro.Logging > 0)
													{
													   FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - " + dstIP + " has been added to quarantine list.\r\n");
													}
													
													if (!FenvoTro.Freeware)
													{
													   FenvoTro.UpdateGUI("SetQuarantine", dstIP + ";" + qUnit.UserAgent + ";" + qUnit.EntryDate.ToString());
													}

													// The counters are dropped after quarantine, so
													// counting starts over from the next failure.
													FenvoTro.FirstFailureTable.Remove(dstIP);
													FenvoTro.FailureCountTable.Remove(dstIP);
												}

											}
											
										}
										
									}
								}
								else
								{
									
									// The path is appended to RootDir with backslashes; a result
									// outside the root is blanked, so FileExists fails and the
									// client gets the 302 to /fenvotro.
									documentRoot = FenvoTro.RootDir + httpRequest.Replace("/", "\\");
									
									if (!IsInsideRootDir(documentRoot))
									{
										documentRoot = "";
									}
									
									if (My.MyProject.Computer.FileSystem.FileExists(documentRoot))
									{
										
										var reqFileInf = new System.IO.FileInfo(documentRoot);
										// i carries the file size into Content-Length and into the
										// streaming loop below.
										i = (int)reqFileInf.Length;
										
									}
									
								}
								
							}
							
							
							else if (string.Compare(appHandler, "system", false) == 0)
							{
								
								// The "system" handler runs the requested file as a process with
								// CGI/1.1 variables and sends its standard output, encoded as
								// UTF-8, as the body; no request body is passed on, hence
								// CONTENT_LENGTH 0.
								string sysExecReply = "";
								var sysExec = new System.Diagnostics.Process();
								// An executable path outside RootDir surfaces as a 500 response
								// through the generic catch.
								if (!IsInsideRootDir(FenvoTro.RootDir + httpRequest))
								{
									throw (new FileNotFoundException("File not found"));
								}
								var cgiStart = new System.Diagnostics.ProcessStartInfo(FenvoTro.RootDir + httpRequest);
								
								cgiStart.EnvironmentVariables.Add("GATEWAY_INTERFACE", "CGI/1.1");
								cgiStart.EnvironmentVariables.Add("REQUEST_METHOD", Method);
								cgiStart.EnvironmentVariables.Add("QUERY_STRING", queryString);
								cgiStart.EnvironmentVariables.Add("CONTENT_TYPE", "text/html");
								cgiStart.EnvironmentVariables.Add("CONTENT_LENGTH", "0");
								cgiStart.EnvironmentVariables.Add("REMOTE_ADDR", dstIP);
								cgiStart.EnvironmentVariables.Add("REMOTE_HOST", dstIP);
								cgiStart.EnvironmentVariables.Add("SERVER_NAME", MyHTTPclient.Client.LocalEndPoint.ToString().Split(':').GetValue(0).ToString());
								cgiStart.EnvironmentVariables.Add("SERVER_PORT", MyHTTPclient.Client.LocalEndPoint.ToString().Split(':').GetValue(1).ToString());
								cgiStart.EnvironmentVariables.Add("SERVER_PROTOCOL", "HTTP/1.0");
								cgiStart.EnvironmentVariables.Add("SERVER_SOFTWARE", "FenvoTro HTTP Server " + My.MyProject.Application.Info.Version.ToString());
								
								cgiStart.RedirectStandardOutput = true;
								cgiStart.UseShellExecute = false;
								cgiStart.CreateNoWindow = true;
								
								sysExec.StartInfo = cgiStart;
								sysExec.Start();
								
								// Output is read to the end before waiting for exit, so a child
								// that fills the pipe cannot block forever on its write.
								sysExecReply = sysExec.StandardOutput.ReadToEnd();
								sysExec.WaitForExit();
								sysExec.Dispose();
								
								htmlc = Encoding.UTF8.GetBytes(sysExecReply);
								
								inMemory = true;
							}
							
						}

						
						
						// Evaluate file size for serving
						
						if (inMemory)
						{
							// Content in memory uses the array length; file responses keep the
							// length taken from FileInfo.
							i = htmlc.Length;
						}
						
						// Last-Modified and Date are the current UTC time in RFC 1123 format, and
						// a pending Set-Cookie line goes in before Expires.
						responseHeader = "HTTP/1.0 200 OK\r\nServer: FenvoTro HTTP Server " + My.MyProject.Application.Info.Version.ToString() + "\r\n" + "Last-Modified: " + DateAndTime.Now.ToUniversalTime().ToString("R", global::FenvoTro.FenvoTro.MyCultureInfo) + "\r\n" + "Date: ";
						responseHeader = responseHeader + DateAndTime.Now.ToUniversalTime().ToString("R", global::FenvoTro.FenvoTro.MyCultureInfo) + "\r\n" + "Content-Length: " + Conversions.ToString(i) + "\r\n" + "Content-Type: " + contentType + "\r\n" + Interaction.IIf(!(string.Compare(sessCookie, "", false) == 0), sessCookie, "") + "Expires: ";
						// HTML types get "Expires: -1"; all other types expire three minutes from
						// now.
						responseHeader = responseHeader + (contentType.Contains("html") ? "-1" : DateAndTime.Now.AddMinutes(3).ToString("r", global::FenvoTro.FenvoTro.MyCultureInfo)) + "\r\n" + "\r\n";
						
						byte[] redirectBytes;
						
						// When the peer has closed the socket nothing is written, but the NCSA log
						// line at the end still records the response code.
						if (FenvoTro.SocketConnected(MyHTTPclient.Client))
						{
							
							// For non-WISPr clients "redir" throws away the prepared header and
							// sends a 302 to /tslogin, with https under TLS and ?host= when a host
							// is known.
							if (string.Compare(httpRequest, "redir", false) == 0 ? !isWISPr : false)
							{
								
								responseCode = 302;
								
								responseHeader = "HTTP/1.0 302 Found\r\nServer: FenvoTro HTTP Server " + My.MyProject.Application.Info.Version.ToString() + "\r\n" + "Location: http" + (FenvoTro.TLSEnabled ? "s" : "") + "://" + FenvoTro.ScopeAddress + "/tslogin" + (string.Compare(InternetHost, "", false) != 0 ? "?host=" + InternetHost : "") + "\r\n" + "Date: " + DateAndTime.Now.ToUniversalTime().ToString("R", global::FenvoTro.FenvoTro.MyCultureInfo) + "\r\n" + "Content-Length: 0" + "\r\n" + "\r\n";
								
								redirectBytes = Encoding.ASCII.GetBytes(responseHeader);
								
								if (isSSL)
								{
									sslStream.Write(redirectBytes, 0, redirectBytes.Length);
									sslStream.Flush();
								}
								else
								{
									serverSockStream.Write(redirectBytes, 0, redirectBytes.Length);
									serverSockStream.Flush();
								}
							}
							else
							{
								
								// Buffered content is sent as header then body; a HEAD request
								// gets the same header with the full Content-Length but no body.
								if (inMemory)
								{
									byte[] headerBytes;
									headerBytes = Encoding.ASCII.GetBytes(responseHeader);
									
									if (isSSL)
									{
										sslStream.Write(headerBytes, 0, headerBytes.Length);
										if (!Head)
										{
											sslStream.Write(htmlc, 0, htmlc.Length);
										}
										sslStream.Flush();
									}
									else
									{
										serverSockStream.Write(headerBytes, 0, headerBytes.Length);
										if (!Head)
										{
											serverSockStream.Write(htmlc, 0, htmlc.Length);
										}
										serverSockStream.Flush();
									}
									
								}
								else
								{
									
									if (My.MyProject.Computer.FileSystem.FileExists(documentRoot))
										
									{
										
										// The file is opened with FileShare.ReadWrite so it can be
										// read while other processes hold it open for writing.
										using (FileStream documentRootFileStream = new FileStream(documentRoot, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
										
										{
											
											using (var reqFileBReader = new BinaryReader(documentRootFileStream, Encoding.Default))
											{
												
												int buffSize;
												int buffIndex;
												byte[] dataBuffer;
												byte[] headerBytes;
												
												dataBuffer = new byte[1024];
												
												headerBytes = Encoding.ASCII.GetBytes(responseHeader);
												
												buffIndex = 0;
												buffSize = 1024;
												
												if (isSSL)
												{
													sslStream.Write(headerBytes, 0, headerBytes.Length);
													sslStream.Flush();
												}
												else
												{
													serverSockStream.Write(headerBytes, 0, headerBytes.Length);
													serverSockStream.Flush();
												}
												
												if (!Head)
												{
													
													// Files under 1024 bytes go out in one buffer of
													// exactly their size.
													if (i < 1024)
													{
														dataBuffer = new byte[i];
														reqFileBReader.Read(dataBuffer, 0, i);
														if (isSSL)
														{
															sslStream.Write(dataBuffer, 0, dataBuffer.Length);
															sslStream.Flush();
														}
														else
														{
															serverSockStream.Write(dataBuffer, 0, dataBuffer.Length);
															serverSockStream.Flush();
														}
													}
													else
													{
														// Larger files are sent in 1024-byte chunks, with
														// the last chunk resized to fit. For 2500 bytes:
														// 1024, then 1024, then buffIndex 2048 leaves 452,
														// which is sent; at 3072 the remainder turns
														// negative, its absolute value fails the loop test
														// and the loop ends after 2500 bytes.
														while (buffIndex + buffSize <= i)
														{
															
															reqFileBReader.Read(dataBuffer, 0, buffSize);
															if (isSSL)
															{
																sslStream.Write(dataBuffer, 0, dataBuffer.Length);
																sslStream.Flush();
															}
															else
															{
																serverSockStream.Write(dataBuffer, 0, dataBuffer.Length);
																serverSockStream.Flush();
															}
															buffIndex += 1024;
															
															if ((buffIndex + buffSize) > i)
															{
																buffSize = i - buffIndex;
																if (buffSize < 0)
																{
																	buffSize = (-1) * buffSize;
																}
																dataBuffer = new byte[buffSize];
															}

														}
														
													}
													
												}
											}
										}
									}
									else
									{
										
										// A missing or out-of-root file redirects to the /fenvotro
										// status page.
										responseCode = 302;
										
										responseHeader = "HTTP/1.0 302 Found\r\nServer: FenvoTro HTTP Server " + My.MyProject.Application.Info.Version.ToString() + "\r\n" + "Location: http" + (FenvoTro.TLSEnabled ? "s" : "") + "://" + FenvoTro.ScopeAddress + "/fenvotro" + "\r\n" + "Date: " + DateAndTime.Now.ToUniversalTime().ToString("R", global::FenvoTro.FenvoTro.MyCultureInfo) + "\r\n" + "Content-Length: 0" + "\r\n" + "\r\n";
										redirectBytes = Encoding.ASCII.GetBytes(responseHeader);
										
										if (isSSL)
										{
											sslStream.Write(redirectBytes, 0, redirectBytes.Length);
											sslStream.Flush();
										}
										else
										{
											serverSockStream.Write(redirectBytes, 0, redirectBytes.Length);
											serverSockStream.Flush();
										}
									}
								}
							}
						}
					}
					catch (System.ObjectDisposedException ex)
					{
						// A disposed stream means the connection is already gone; the error is
						// cleared with no reply, and NCSA logging still runs.
						ProjectData.SetProjectError(ex);
						ProjectData.ClearProjectError();
					}
					catch (Exception ex)
					{
						
						// Any other failure renders ErrorMessage with the exception text as a 500
						// response, sent only while the socket is still connected.
						ProjectData.SetProjectError(ex);
						
						try
						{
							
							htmlc = Encoding.ASCII.GetBytes(FenvoTro.ErrorMessage.Replace("%error%", ex.Message));
							responseCode = 500;
							string anotherHeader = "HTTP/1.0 500 Internal Server Error\r\n" + "Server: FenvoTro HTTP Server " + My.MyProject.Application.Info.Version.ToString() + "\r\n" + "Date: " + DateAndTime.Now.ToUniversalTime().ToString("R", global::FenvoTro.FenvoTro.MyCultureInfo) + "\r\n" + "Content-Length: " + Conversions.ToString(htmlc.Length) + "\r\n" + "Content-Type: text/html\r\n\r\n";
							
							byte[] headerBytes = Encoding.ASCII.GetBytes(anotherHeader);

							if (FenvoTro.SocketConnected(MyHTTPclient.Client))
							{
								
								if (isSSL)
								{
									sslStream.Write(headerBytes, 0, headerBytes.Length);
									sslStream.Write(htmlc, 0, htmlc.Length);
									sslStream.Flush();
								}
								else
								{
									serverSockStream.Write(headerBytes, 0, headerBytes.Length);
									serverSockStream.Write(htmlc, 0, htmlc.Length);
									serverSockStream.Flush();
								}
								
							}
							
							// A socket found closed after the error reply has its stream closed.
							if (!FenvoTro.SocketConnected(MyHTTPclient.Client))
							{
								if (isSSL)
								{
									sslStream.Close();
								}
								else
								{
									serverSockStream.Close();
								}
							}

						}
						catch (Exception ex2)
						{
							
							// If even the error reply fails, the original exception message is
							// written to the event log and the log file, provided logging is on.
							ProjectData.SetProjectError(ex2);
							
							if (FenvoTro.Logging != 0)
							{
								
								FenvoTro.WritetoEventLog("(SendHTMLResponse [" + httpRequest + "]) " + Strings.Replace(ex.Message, "\r\n", " "), EventLogEntryType.Error);
								
								FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (SendHTMLResponse [" + httpRequest + "]) : " + Strings.Replace(ex.Message, "\r\n", " ") + "\r\n");
								
							}
							ProjectData.ClearProjectError();
						}
						ProjectData.ClearProjectError();
					}
					
					// NCSA log lines need both a Logging level above 2 and NCSALogging;
					// responseCode is 200, 302 or 500 by then.
					if ((FenvoTro.Logging > 2 && FenvoTro.NCSALogging))
					{
						
						FenvoTro.NCSALogWriter(htmlReq, Conversions.ToString(responseCode), dstIP);
						
					}
                }
            }
        }
    }
}
