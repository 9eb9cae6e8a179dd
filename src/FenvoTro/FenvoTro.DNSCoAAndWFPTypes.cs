/*
 * Holds the per-request workers started by the listeners, together with Windows Filtering Platform
 * interop types. UDPSender answers one DNS query: an authorized client's query is forwarded
 * through Resolver, and TTLs in the reply are cut to the time its session has left. Any other
 * client gets an answer pointing at ScopeAddress. RadAuthClass checks one RADIUS disconnect
 * request against the configured server and secret, ends the matching session through Clear, and
 * replies with an acknowledgement or a refusal. The WFP structs and enums mirror native layouts
 * for platform calls, with explicit-layout structs standing in for C unions.
 */
using System;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ServiceProcess;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Threading;
using System.Runtime.InteropServices;
using System.Management;
using System.IO;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;

namespace FenvoTro
{
	public partial class FenvoTro : ServiceBase
	{
		public partial class HTTPSession
		{
			private partial class ProcessRequestClass
			{
				/// <summary>
				/// Reads input to its end in 16 KB chunks and returns every byte read; an empty
				/// stream gives an empty array. Read returning 0 is the only end signal.
				/// </summary>
				private static byte[] ReadStream(Stream input)
				{
					byte[] array = new byte[16384];
					using (MemoryStream memoryStream = new MemoryStream())
					{
						checked
						{
							int count;
							while (0 < (count = input.Read(array, 0, array.Length)))
							{
								memoryStream.Write(array, 0, count);
							}
							return memoryStream.ToArray();
						}
					}
				}
			}
		}

		/// <summary>
		/// Carries one received query and its sender from DNSListener to the worker thread that
		/// answers it.
		/// </summary>
		public class UDPSender
		{
			private SendPacket ReceivedDNSPacket;
			public UDPSender(SendPacket ReceivedDNSPacket)
			{
				this.ReceivedDNSPacket = ReceivedDNSPacket;
			}
			/// <summary>
			/// Answers the stored query. Only queries whose last two bytes, read through GetInt,
			/// equal 1 get a reply; the others get none but are still counted. Null references and
			/// thread aborts end the call silently, and other errors are logged when DNS logging is
			/// on.
			/// </summary>
			public void SendUDPPacket()
			{
				ProjectData.ClearProjectError();
				try
				{
					byte[] message = ReceivedDNSPacket.message;
					// Zeroes byte 11, the low byte of the header's additional-record count, before
					// the query is forwarded or sent back.
					message[11] = 0;
					int queryClass = FenvoTro.GetInt(0, 0, message[message.Length - 2], message[message.Length - 1]);
					if (queryClass == 1)
					{
						checked
						{
							// Template answer record of 16 bytes: a pointer to the question name
							// at offset 12, the record type, the query's class, four TTL bytes at
							// offset 6, a data length of 4, and four address bytes at offsets 12
							// to 15.
							byte[] answer = new byte[16]
							{
								192,
								12,
								0,
								1,
								0,
								(byte)queryClass,
								0,
								0,
								56,
								64,
								0,
								4,
								0,
								0,
								0,
								0
							};
							// TTLValue supplies the template's four TTL bytes.
							Array.Copy(FenvoTro.TTLValue, 0, answer, 6, 4);
							if (FenvoTro.isAuthorized(ReceivedDNSPacket.sendto))
							{
								string pstring = Regex.Replace(Encoding.ASCII.GetString(FenvoTro.GetBytes(message, 13, checked(message.Length - 17))), "[\\x00-\\x1f]", ".");
								string queryName = pstring.TrimEnd('.');
								if (FenvoTro.Logging > 2 && FenvoTro.DNSLogging)
								{
									FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Forwarding DNS request from : " + ReceivedDNSPacket.sendto + ":" + Conversions.ToString(ReceivedDNSPacket.sendtoport) + " for " + queryName + "\r\n");
								}
								byte[] reply = FenvoTro.Resolver(message);
								if (reply != null)
								{
									// findOccurences returns one index per match of AReplyPattern,
									// set one before the match start. The four bytes 5 to 8 past
									// that index are read as a TTL.
									List<int> list = UDPSender.findOccurences(reply, FenvoTro.AReplyPattern);
									int ttl;
									byte[] ttlBytes;
									// The cap is the client's remaining session seconds minus 5,
									// kept between 0 and 1800: 100 seconds left gives 95, 3 left
									// gives 0, and 4000 left gives 1800.
									if ((ttl = FenvoTro.Remained(ReceivedDNSPacket.sendto, true) - 5) < 0)
									{
										ttl = 0;
									}
									else
									{
										if (ttl > 1800)
										{
											ttl = 1800;
										}
									}
									// BitConverter gives machine byte order; on a little-endian
									// machine, reversing makes it big-endian, which is the order
									// DNS uses.
									ttlBytes = BitConverter.GetBytes(ttl);
									Array.Reverse(ttlBytes);
									foreach (int current in list)
									{
										// Only matches preceded by a 192 byte are rewritten, and a
										// TTL is only ever lowered, never raised.
										if (reply[current - 1] == 192)
										{
											if (FenvoTro.GetInt(reply[current + 5], reply[current + 6], reply[current + 7], reply[current + 8]) > ttl)
											{
												Array.Copy(ttlBytes, 0, reply, current + 5, 4);
											}
										}
									}
									if (FenvoTro.Logging > 2 && FenvoTro.DNSLogging)
									{
										FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Forwarding DNS received reply to : " + ReceivedDNSPacket.sendto + ":" + Conversions.ToString(ReceivedDNSPacket.sendtoport) + " for " + queryName + "\r\n");
									}
									FenvoTro.udplistener.Send(reply, reply.Length, ReceivedDNSPacket.sendto, ReceivedDNSPacket.sendtoport);
								}
								else
								{
									// When no upstream server answers, the query itself is sent
									// back with its flag bytes set to 129 and 131, which the log
									// reports as 'Not found'.
									message[2] = 129;
									message[3] = 131;
									if (FenvoTro.Logging > 1 && FenvoTro.DNSLogging)
									{
										FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - DNS reply to : " + ReceivedDNSPacket.sendto + ":" + Conversions.ToString(ReceivedDNSPacket.sendtoport) + " 'Not found' for " + queryName + "\r\n");
									}
									FenvoTro.udplistener.Send(message, message.Length, ReceivedDNSPacket.sendto, ReceivedDNSPacket.sendtoport);
								}
							}
							else
							{
								if (FenvoTro.Logging > 2 && FenvoTro.DNSLogging)
								{
									FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Redirecting unauthorized client " + ReceivedDNSPacket.sendto + " to HotSpot login page.\r\n");
								}
								// Unauthorized clients get the template with its last two TTL
								// bytes overwritten and ScopeAddress as the address, so every name
								// they look up resolves to the hotspot.
								answer[8] = 0;
								answer[9] = 2;
								string[] scopeOctets = Conversions.ToString(FenvoTro.ScopeAddress).Split('.');
								answer[12] = Conversions.ToByte(scopeOctets[0]);
								answer[13] = Conversions.ToByte(scopeOctets[1]);
								answer[14] = Conversions.ToByte(scopeOctets[2]);
								answer[15] = Conversions.ToByte(scopeOctets[3]);
								// The query grows by 16 bytes to hold the answer at its end. The
								// flag bytes become 129 and 128, and the low byte of the answer
								// count becomes 1.
								message = (byte[])Utils.CopyArray(message, new byte[message.Length + 16]);
								Array.Copy(answer, 0, message, message.Length - 16, 16);
								message[2] = 129;
								message[3] = 128;
								message[7] = 1;
								FenvoTro.udplistener.Send(message, message.Length, ReceivedDNSPacket.sendto, ReceivedDNSPacket.sendtoport);
							}
						}
					}
					if (FenvoTro.PerformanceCounterInitialized)
					{
						FenvoTro.DNSReqRecvdCnt.Increment();
						FenvoTro.DNSReqRecvdRateCnt.Increment();
					}
				}
				catch (ThreadAbortException ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				catch (NullReferenceException ex)
				{
					ProjectData.SetProjectError(ex);
					ProjectData.ClearProjectError();
				}
				catch (Exception ex)
				{
					ProjectData.SetProjectError(ex);
					if (FenvoTro.Logging > 2 && FenvoTro.DNSLogging)
					{
						if (FenvoTro.Developer)
						{
							FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message (SendUDPPacket): " + Strings.Replace(ex.Message, "\r\n", " ") + "\r\n");
						}
						else
						{
							FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : " + Strings.Replace(ex.Message, "\r\n", " ") + "\r\n");
						}
					}
					ProjectData.ClearProjectError();
				}
			}
			/// <summary>
			/// Scans input for non-overlapping copies of pattern, resuming one byte after the end
			/// of each match. For each match it returns the match start minus one, so a match at
			/// index 40 yields 39. A partial match that runs off the end of input is not counted,
			/// and any exception returns the matches found so far.
			/// </summary>
			private static List<int> findOccurences(byte[] input, byte[] pattern)
			{
				List<int> list = new List<int>();
				ProjectData.ClearProjectError();
				checked
				{
					try
					{
						int last = input.Length - 1;
						int start = 0;
						while (start <= last)
						{
							if (pattern[0] == input[start])
							{
								bool found = true;
								int p = 0;
								int pos = start;
								while (p < pattern.Length)
								{
									if (pos >= input.Length || pattern[p] != input[pos])
									{
										found = false;
										break;
									}
									p++;
									pos++;
								}
								if (found)
								{
									list.Add(start - 1);
									start = pos;
								}
							}
							start++;
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						ProjectData.ClearProjectError();
					}
					return list;
				}
			}
		}

		/// <summary>
		/// Quarantine entry; CheckQuarantine measures QuarantinePeriod from EntryDate.
		/// </summary>
		public struct QuarantineUnit
		{
			public string UserAgent;
			public DateTime EntryDate;
		}

		/// <summary>
		/// Carries one datagram received by RadAuth, with its sender's address and port, to the
		/// worker that handles it.
		/// </summary>
		public class RadAuthClass
		{
			private ReceivedCoAPacket ReceivedRadAuthPacket;
			public RadAuthClass(ReceivedCoAPacket ReceivedRadAuthPacket)
			{
				this.ReceivedRadAuthPacket = ReceivedRadAuthPacket;
			}
			/// <summary>
			/// Handles one disconnect request. The request is acted on only when its declared
			/// length fits the datagram, it comes from RADIUSAuthServer, its code is 40, and its
			/// authenticator verifies with the accounting secret. Anything else is logged when
			/// Logging is nonzero and gets no reply.
			/// </summary>
			public void SendRadAuthPacket()
			{
				ProjectData.ClearProjectError();
				checked
				{
					try
					{
						byte[] packet = ReceivedRadAuthPacket.Packet;
						string endpoint = ReceivedRadAuthPacket.Endpoint;
						int port = ReceivedRadAuthPacket.Port;
						int pos = 20;
						int length = FenvoTro.GetInt(0, 0, packet[2], packet[3]);
						Hashtable attributes = new Hashtable();
						string cKey = "ietf";
						int identifier = packet[1];
						bool vendorSpecific = false;
						// Reply template of 20 bytes: code 41, the request's identifier, a length
						// of 20, and 16 filler bytes that the response authenticator overwrites
						// before sending.
						byte[] reply = new byte[]
						{
							41,
							packet[1],
							0,
							20,
							0,
							1,
							0,
							1,
							0,
							1,
							0,
							1,
							0,
							1,
							0,
							1,
							0,
							1,
							0,
							1
						};
						byte[] secret = Encoding.ASCII.GetBytes(FenvoTro.RADIUSAcctSecret);
						if (length <= packet.Length && Operators.CompareString(endpoint, FenvoTro.RADIUSAuthServer, false) == 0 && packet[0] == 40 && RadAuthClass.VerifyRequestAuthenticator(packet, length, secret))
						{
							if (FenvoTro.Logging != 0)
							{
								FenvoTro.LogWriter(FenvoTro.writer, "RADIUS PoD from : " + endpoint + ":" + Conversions.ToString(port) + " - " + DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff"));
								FenvoTro.LogWriter(FenvoTro.writer, "Size            : " + Conversions.ToString(length) + " / " + Conversions.ToString(packet.Length));
								FenvoTro.LogWriter(FenvoTro.writer, "Identifier      : " + Conversions.ToString(identifier) + "\r\n");
							}
							// Attribute parsing covers at most 4096 bytes.
							if (length > 4096)
							{
								length = 4096;
							}
							// Each attribute is a type byte, a length byte covering the whole
							// attribute, and the value, so pos advances by that length; type 44
							// with length 10 holds 8 value bytes. A vendor-specific attribute,
							// type 26, stops parsing, and the request is refused.
							while (pos != length)
							{
								int type = packet[pos];
								int attributeLength = packet[pos + 1];
								if (type != 26)
								{
									string key = cKey + "|" + Conversions.ToString(type);
									// Values are trimmed of spaces and NUL characters and have
									// single quotes doubled. Empty values are not stored. A
									// repeated attribute type makes Add throw, which ends the call
									// with a log entry and no reply.
									string value = Encoding.UTF8.GetString(packet, pos + 2, attributeLength - 2).Trim().Trim(new char[1]).Replace("'", "''");
									if (Operators.CompareString(value, "", false) != 0)
									{
										attributes.Add(key, value);
									}
									pos += attributeLength;
								}
								else
								{
									vendorSpecific = true;
									break;
								}
							}
							// The request is acknowledged only when it names a session id held in
							// SessionIDs. That entry is then removed, and Clear ends the client's
							// session with cause 6.
							if (!vendorSpecific && attributes.ContainsKey("ietf|44") && FenvoTro.SessionIDs.ContainsKey(attributes["ietf|44"]))
							{
								string sessionId = Conversions.ToString(attributes["ietf|44"]);
								string ipAddress = Conversions.ToString(FenvoTro.SessionIDs[sessionId]);
								if (FenvoTro.Logging != 0)
								{
									FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Disconnecting active session due to disconnect request from RADIUS server - (" + ipAddress + ")\r\n");
								}
								FenvoTro.SessionIDs.Remove(sessionId);
								FenvoTro.Clear(ipAddress, 6);
							}
							else
							{
								if (FenvoTro.Logging != 0)
								{
									FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Disconnect reuqest does not contain the Acct-Session-Id of an active session, sending Disconnect-NAK.\r\n");
								}
								// Code 42 turns the reply into the Disconnect-NAK named in the
								// log.
								reply[0] = 42;
							}
							// The response authenticator is computed over the reply, using the
							// request's authenticator (bytes 4 to 19) and the same secret.
							Array.Copy(FenvoTro.RADIUSAuthenticator(reply, reply.Length, FenvoTro.GetBytes(packet, 4, 16), secret), 0, reply, 4, 16);
							FenvoTro.RadAuthListener.Send(reply, reply.Length, endpoint, port);
						}
						else
						{
							if (FenvoTro.Logging != 0)
							{
								if (length > packet.Length)
								{
									FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA) Received RADIUS request has an invalid length.\r\n");
								}
								else
								{
									if (Operators.CompareString(endpoint, FenvoTro.RADIUSAuthServer, false) != 0)
									{
										FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA) Ignoing RADIUS request from an unknown RADIUS server (" + endpoint + ").\r\n");
									}
									else
									{
										FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA) Ignoing unrecognized RADIUS request.\r\n");
									}
								}
							}
						}
					}
					catch (Exception ex)
					{
						ProjectData.SetProjectError(ex);
						if (FenvoTro.Logging != 0)
						{
							FenvoTro.LogWriter(FenvoTro.writer, DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " - Debug Message : (Radius CoA) " + ex.Message + "\r\n");
						}
						ProjectData.ClearProjectError();
					}
				}
			}
			/// <summary>
			/// Calls RADIUSAuthenticator on the first length bytes with a 16-byte zero array, then
			/// compares the result with bytes 4 to 19 of the packet. Lengths below 20 or beyond the
			/// datagram fail at once. The differences of all 16 bytes are OR-ed together instead of
			/// stopping at the first mismatch, so the result is true only when every byte matches.
			/// </summary>
			private static bool VerifyRequestAuthenticator(byte[] packet, int length, byte[] secret)
			{
				if (length < 20 || length > packet.Length)
				{
					return false;
				}
				byte[] hash = FenvoTro.RADIUSAuthenticator(packet, length, new byte[16], secret);
				int diff = 0;
				for (int i = 0; i < 16; i++)
				{
					diff |= hash[i] ^ packet[4 + i];
				}
				return diff == 0;
			}
		}

		/// <summary>
		/// Explicit layout puts both fields at offset 0, so the struct overlaps them like the
		/// native union; only one of them is meaningful at a time.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct FWPM_FILTER0_UNION
		{
			[FieldOffset(0)]
			public ulong rawContext;
			[FieldOffset(0)]
			public Guid providerContextKey;
		}

		[StructLayout(LayoutKind.Explicit)]
		public struct FWPM_ACTION0_UNION
		{
			[FieldOffset(0)]
			public Guid filterType;
			[FieldOffset(0)]
			public Guid calloutKey;
		}

		/// <summary>
		/// Overlapping union of WFP value fields; the type field of FWP_VALUE0 says which member is
		/// valid. The 64-bit, double and array members are IntPtr because the native union holds
		/// pointers for those.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct FWP_VALUE0_UNION
		{
			[FieldOffset(0)]
			public byte uint8;
			[FieldOffset(0)]
			public ushort uint16;
			[FieldOffset(0)]
			public uint uint32;
			[FieldOffset(0)]
			public IntPtr uint64;
			[FieldOffset(0)]
			public byte int8;
			[FieldOffset(0)]
			public short int16;
			[FieldOffset(0)]
			public int int32;
			[FieldOffset(0)]
			public IntPtr int64;
			[FieldOffset(0)]
			public float float32;
			[FieldOffset(0)]
			public IntPtr double64;
			[FieldOffset(0)]
			public IntPtr byteArray16;
			[FieldOffset(0)]
			public IntPtr byteBlob;
			[FieldOffset(0)]
			public IntPtr sid;
			[FieldOffset(0)]
			public IntPtr sd;
			[FieldOffset(0)]
			public IntPtr tokenInformation;
			[FieldOffset(0)]
			public IntPtr tokenAccessInformation;
			[FieldOffset(0)]
			public IntPtr unicodeString;
		}

		/// <summary>
		/// Same overlap as FWP_VALUE0_UNION, plus pointer members used only in filter conditions: a
		/// six-byte array, address masks and a range.
		/// </summary>
		[StructLayout(LayoutKind.Explicit)]
		public struct FWP_CONDITION_VALUE0_UNION
		{
			[FieldOffset(0)]
			public byte uint8;
			[FieldOffset(0)]
			public ushort uint16;
			[FieldOffset(0)]
			public uint uint32;
			[FieldOffset(0)]
			public IntPtr uint64;
			[FieldOffset(0)]
			public byte int8;
			[FieldOffset(0)]
			public short int16;
			[FieldOffset(0)]
			public int int32;
			[FieldOffset(0)]
			public IntPtr int64;
			[FieldOffset(0)]
			public float float32;
			[FieldOffset(0)]
			public IntPtr double64;
			[FieldOffset(0)]
			public IntPtr byteArray16;
			[FieldOffset(0)]
			public IntPtr byteBlob;
			[FieldOffset(0)]
			public IntPtr sid;
			[FieldOffset(0)]
			public IntPtr sd;
			[FieldOffset(0)]
			public IntPtr tokenInformation;
			[FieldOffset(0)]
			public IntPtr tokenAccessInformation;
			[FieldOffset(0)]
			public IntPtr unicodeString;
			[FieldOffset(0)]
			public IntPtr byteArray6;
			[FieldOffset(0)]
			public IntPtr v4AddrMask;
			[FieldOffset(0)]
			public IntPtr v6AddrMask;
			[FieldOffset(0)]
			public IntPtr rangeValue;
		}

		public struct FWPM_ACTION0
		{
			public uint type;
			public FWPM_ACTION0_UNION Union1;
		}
		public struct FWPM_DISPLAY_DATA0
		{
			[MarshalAs(UnmanagedType.LPWStr)]
			public string name;
			[MarshalAs(UnmanagedType.LPWStr)]
			public string description;
		}
		/// <summary>
		/// Field order and types follow the native filter struct, so this struct can be marshaled
		/// in its place.
		/// </summary>
		public struct FWPM_FILTER0
		{
			public Guid filterKey;
			public FWPM_DISPLAY_DATA0 displayData;
			public uint flags;
			public IntPtr providerKey;
			public FWP_BYTE_BLOB providerData;
			public Guid layerKey;
			public Guid subLayerKey;
			public FWP_VALUE0 weight;
			public uint numFilterConditions;
			public IntPtr filterCondition;
			public FWPM_ACTION0 action;
			public FWPM_FILTER0_UNION Union1;
			public IntPtr reserved;
			public ulong filterId;
			public FWP_VALUE0 effectiveWeight;
		}
		public struct FWPM_FILTER_CONDITION0
		{
			public Guid fieldKey;
			public FWP_MATCH_TYPE_ matchType;
			public FWP_CONDITION_VALUE0 conditionValue;
		}
		public struct FWPM_SESSION0
		{
			public Guid sessionKey;
			public FWPM_DISPLAY_DATA0 displayData;
			public uint flags;
			public uint txnWaitTimeoutInMSec;
			public uint processId;
			public SecurityIdentifier sid;
			public string username;
			public bool kernelMode;
		}
		public struct FWPM_SUBLAYER0
		{
			public Guid subLayerKey;
			public FWPM_DISPLAY_DATA0 displayData;
			public uint flags;
			public Guid providerKey;
			public FWP_BYTE_BLOB providerData;
			public ushort weight;
		}
		/// <summary>
		/// data is marshaled as a pointer to an ANSI string.
		/// </summary>
		public struct FWP_BYTE_BLOB
		{
			public uint size;
			[MarshalAs(UnmanagedType.LPStr)]
			public string data;
		}
		public struct FWP_CONDITION_VALUE0
		{
			public FWP_DATA_TYPE type;
			public FWP_CONDITION_VALUE0_UNION Union1;
		}
		/// <summary>
		/// Values run from 0 in declaration order up to FWP_BYTE_ARRAY6_TYPE. The 255 marker and
		/// the three types from 256 upward are set explicitly so they keep their native numbers.
		/// </summary>
		public enum FWP_DATA_TYPE
		{
			FWP_EMPTY,
			FWP_UINT8,
			FWP_UINT16,
			FWP_UINT32,
			FWP_UINT64,
			FWP_INT8,
			FWP_INT16,
			FWP_INT32,
			FWP_INT64,
			FWP_FLOAT,
			FWP_DOUBLE,
			FWP_BYTE_ARRAY16_TYPE,
			FWP_BYTE_BLOB_TYPE,
			FWP_SID,
			FWP_SECURITY_DESCRIPTOR_TYPE,
			FWP_TOKEN_INFORMATION_TYPE,
			FWP_TOKEN_ACCESS_INFORMATION_TYPE,
			FWP_UNICODE_STRING_TYPE,
			FWP_BYTE_ARRAY6_TYPE,
			FWP_SINGLE_DATA_TYPE_MAX = 255,
			FWP_V4_ADDR_MASK = 256,
			FWP_V6_ADDR_MASK,
			FWP_RANGE_TYPE,
			FWP_DATA_TYPE_MAX
		}
		/// <summary>
		/// Match types are numbered from 0 in declaration order, as in the native enumeration.
		/// </summary>
		public enum FWP_MATCH_TYPE_
		{
			FWP_MATCH_EQUAL,
			FWP_MATCH_GREATER,
			FWP_MATCH_LESS,
			FWP_MATCH_GREATER_OR_EQUAL,
			FWP_MATCH_LESS_OR_EQUAL,
			FWP_MATCH_RANGE,
			FWP_MATCH_FLAGS_ALL_SET,
			FWP_MATCH_FLAGS_ANY_SET,
			FWP_MATCH_FLAGS_NONE_SET,
			FWP_MATCH_EQUAL_CASE_INSENSITIVE,
			FWP_MATCH_NOT_EQUAL,
			FWP_MATCH_TYPE_MAX
		}
		public struct FWP_RANGE0
		{
			public FWP_VALUE0 valueLow;
			public FWP_VALUE0 valueHigh;
		}
		public struct FWP_VALUE0
		{
			public FWP_DATA_TYPE type;
			public FWP_VALUE0_UNION Union1;
		}
	}
}
