/*
 * Declares managed COM views of the Windows network-connection sharing interfaces. The manager's
 * EnumEveryConnection yields the connections. For each one, get_NetConnectionProps gives its Guid
 * and DeviceName, and get_INetSharingConfigurationForINetConnection gives the object that enables
 * or disables sharing on it.
 */
using System;
using System.Collections;
using NETCONLib;
using System.Runtime.InteropServices;

namespace NETCONLib
{
    /// <summary>
    /// The kind passed to EnableSharing: 0 sets the connection as the public side of sharing, 1 as
    /// the private side.
    /// </summary>
    public enum tagSHARINGCONNECTIONTYPE
    {
        ICSSHARINGTYPE_PUBLIC = 0,
        ICSSHARINGTYPE_PRIVATE = 1
    }

    /// <summary>
    /// Declared with no members, so managed code only passes it back to the manager's methods and
    /// reads nothing from it directly.
    /// </summary>
    [
        ComImport,
        Guid("C08956A1-1CD3-11D1-B1C5-00805FC1270E"),
        InterfaceType(ComInterfaceType.InterfaceIsIUnknown)
    ]
    public interface INetConnection
    {
    }

    /// <summary>
    /// Both properties are read-only and come back as BSTR strings.
    /// </summary>
    [
        ComImport,
        Guid("F4277C95-CE5B-463D-8167-5662D9BCAA72"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetConnectionProps
    {
        [System.Runtime.InteropServices.DispId(1)]
        string Guid
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispId(1)]
            get;
        }

        [System.Runtime.InteropServices.DispId(3)]
        string DeviceName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            [System.Runtime.InteropServices.DispId(3)]
            get;
        }
    }

    [
        ComImport,
        Guid("C08956B6-1CD3-11D1-B1C5-00805FC1270E"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetSharingConfiguration
    {
        /// <summary>
        /// Each member carries its DispId, which must match the COM interface's own numbers for
        /// calls through IDispatch.
        /// </summary>
        [System.Runtime.InteropServices.DispId(3)]
        void DisableSharing();

        [System.Runtime.InteropServices.DispId(4)]
        void EnableSharing([In] tagSHARINGCONNECTIONTYPE Type);
    }

    /// <summary>
    /// Declares only IEnumerable, so enumeration yields items typed as object. They must be treated
    /// as INetConnection before being passed to the manager.
    /// </summary>
    [
        ComImport,
        Guid("33C4643C-7811-46FA-A89A-768597BD7223"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetSharingEveryConnectionCollection : IEnumerable
    {
    }

    [
        ComImport,
        Guid("C08956B7-1CD3-11D1-B1C5-00805FC1270E"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetSharingManager
    {
        /// <summary>
        /// Takes a connection from EnumEveryConnection and returns the configuration that switches
        /// its sharing.
        /// </summary>
        [System.Runtime.InteropServices.DispId(4)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetSharingConfiguration get_INetSharingConfigurationForINetConnection([In, MarshalAs(UnmanagedType.Interface)] INetConnection pNetConnection);

        [System.Runtime.InteropServices.DispId(5)]
        INetSharingEveryConnectionCollection EnumEveryConnection
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.InteropServices.DispId(5)]
            get;
        }

        /// <summary>
        /// Takes a connection from EnumEveryConnection and returns the object holding its Guid and
        /// DeviceName.
        /// </summary>
        [System.Runtime.InteropServices.DispId(6)]
        [return: MarshalAs(UnmanagedType.Interface)]
        INetConnectionProps get_NetConnectionProps([In, MarshalAs(UnmanagedType.Interface)] INetConnection pNetConnection);
    }
}
