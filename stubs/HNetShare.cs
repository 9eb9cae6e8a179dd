// Stand-in for the Windows COM class HNetCfg.HNetShare (Internet Connection Sharing).
// Mono has no COM: Interaction.CreateObject("HNetCfg.HNetShare") finds this class by its ProgId.
// It lists this machine's network adapters and keeps each one's sharing on/off state; it shares nothing.
using System;
using System.Collections;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using NETCONLib;

namespace FenvoTro.Stubs
{
    [ProgId("HNetCfg.HNetShare")]
    public class HNetShare : INetSharingManager, INetSharingEveryConnectionCollection
    {
        public class Connection : INetConnection, INetConnectionProps, INetSharingConfiguration
        {
            public string Guid { get; set; }
            public string Name { get; set; }
            public string DeviceName { get; set; }
            public bool SharingEnabled { get; private set; }
            public tagSHARINGCONNECTIONTYPE SharingConnectionType { get; private set; }

            public void DisableSharing()
            {
                SharingEnabled = false;
            }

            public void EnableSharing(tagSHARINGCONNECTIONTYPE Type)
            {
                SharingEnabled = true;
                SharingConnectionType = Type;
            }
        }

        private ArrayList Connections = new ArrayList();

        public HNetShare()
        {
            foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Windows reports each connection's own GUID. This stub builds the Guid from the
                // MD5 of the adapter name instead, so a given name always yields the same Guid.
                byte[] hash = MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(adapter.Name));
                Connections.Add(new Connection { Guid = new Guid(hash).ToString("B"), Name = adapter.Name, DeviceName = adapter.Description });
            }
        }

        public INetSharingEveryConnectionCollection EnumEveryConnection
        {
            get { return this; }
        }

        public IEnumerator GetEnumerator()
        {
            return Connections.GetEnumerator();
        }

        public INetConnectionProps get_NetConnectionProps(INetConnection pNetConnection)
        {
            return (Connection)pNetConnection;
        }

        public INetSharingConfiguration get_INetSharingConfigurationForINetConnection(INetConnection pNetConnection)
        {
            return (Connection)pNetConnection;
        }
    }
}
