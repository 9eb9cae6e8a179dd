/*
 * Declares COM interop interfaces for the Windows Firewall manager, which let managed code read
 * the local policy's current profile and read or switch its FirewallEnabled flag. A caller walks
 * from INetFwMgr.LocalPolicy to INetFwPolicy.CurrentProfile to reach an INetFwProfile. Each
 * interface is dual, so members bind by DispId for late binding and by declaration order for
 * vtable calls, and the member order here must follow the native interface's vtable order.
 */
using System;
using NetFwTypeLib;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [
        ComImport,
        Guid("F7898AF5-CAC4-4632-A2EC-DA06E5111AF2"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetFwMgr
    {
        [System.Runtime.InteropServices.DispId(1)]
        INetFwPolicy LocalPolicy
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.InteropServices.DispId(1)]
            get;
        }
    }

    [
        ComImport,
        Guid("D46D2478-9AC9-4008-9DC7-5563CE5536CC"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetFwPolicy
    {
        [System.Runtime.InteropServices.DispId(1)]
        INetFwProfile CurrentProfile
        {
            [return: MarshalAs(UnmanagedType.Interface)]
            [System.Runtime.InteropServices.DispId(1)]
            get;
        }
    }

    [
        ComImport,
        Guid("174A0DDA-E9F9-449D-993B-21AB667CA456"),
        InterfaceType(ComInterfaceType.InterfaceIsDual)
    ]
    public interface INetFwProfile
    {
        [System.Runtime.InteropServices.DispId(1)]
        int Type
        {
            [System.Runtime.InteropServices.DispId(1)]
            get;
        }
        [System.Runtime.InteropServices.DispId(2)]
        bool FirewallEnabled
        {
            [System.Runtime.InteropServices.DispId(2)]
            get;
            // [In] marshals the new value only from the caller to the COM object, with nothing
            // copied back.
            [System.Runtime.InteropServices.DispId(2)]
            [param: In]
            set;
        }
    }
}
