/*
 * Declares plain value-type records, nested in the partial service class, that carry RADIUS
 * accounting requests and replies, received change-of-authorization packets, outgoing UDP messages
 * and per-user session data between the class's other members. Being structs, they are copied on
 * assignment, so changing a field of a copy leaves the original untouched. Reference-type fields
 * such as the byte arrays, the Hashtable and the Socket are still shared by every copy.
 */
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.Collections;
using System.Configuration.Install;
using System.Data.SqlClient;
using System.Management;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.ServiceProcess;

namespace FenvoTro
{
    public partial class FenvoTro : ServiceBase
    {

        public struct RADIUSAcctRequest
        {
            public string Server;
            public int Port;
            public byte[] secret;
            /// <summary>
            /// Untyped Hashtable, so its keys and values come back as object and need casts when
            /// read.
            /// </summary>
            public Hashtable Packet;
            public int Id;
            public bool Start;
        }

        public struct RADIUSResponse
        {
            public bool Authenticated;
            public int AuthorizedTime;
            public int IdleTimeout;
            public string wisprredirectionurl;
            public string wisprlogoffurl;
        }

        public struct ReceivedCoAPacket
        {
            public byte[] Packet;
            public string Endpoint;
            public int Port;
        }

        public struct SendPacket
        {
            public byte[] message;
            public string sendto;
            public int sendtoport;
            public int receivedport;
            public string sender;
            public Socket UDPSender;
        }

        public struct SessionCacheEntry
        {
            public string Username;
            public string Password;
            public DateTime EntryTime;
        }

        public struct SessionInfo
        {
            public string Username;
            public string MACAddr;
            public string IPAddr;
            public DateTime Authorized;
            public int AuthorizedTime;
            public int IdleTimeout;
        }
    }
}
