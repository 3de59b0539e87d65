/*
 * COM interop declarations for the Windows Network List Manager. Creating a NetworkListManager
 * yields the NetworkListManagerClass object, whose GetNetworks returns an IEnumNetworks that
 * foreach can walk. INetwork reads a network's name and category. Only the members that are called
 * are declared, so slot order and DispIds must line up with the native interfaces.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

#pragma warning disable IDE1006 // Naming Styles

namespace NETWORKLIST
{
    [ComImport]
    [Guid("DCB00002-570F-4A9B-8D69-199FDBA5723B")]
    [TypeIdentifier]
    public interface INetwork
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        [return: MarshalAs(UnmanagedType.BStr)]
        string GetName();

        /// <summary>
        /// Fills the vtable slots of the methods with DispIds 2 to 11, so GetCategory is called
        /// through its own slot.
        /// </summary>
        void _VtblGap1_10();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(12)]
        NLM_NETWORK_CATEGORY GetCategory();
    }

    [TypeIdentifier("dcb00d01-570f-4a9b-8d69-199fdba5723b", "NETWORKLIST.NLM_ENUM_NETWORK")]
    public enum NLM_ENUM_NETWORK
    {
        /// <summary>
        /// ALL is CONNECTED | DISCONNECTED, that is 1 | 2 = 3.
        /// </summary>
        NLM_ENUM_NETWORK_CONNECTED = 1,
        NLM_ENUM_NETWORK_DISCONNECTED = 2,
        NLM_ENUM_NETWORK_ALL = 3
    }

    [TypeIdentifier("dcb00d01-570f-4a9b-8d69-199fdba5723b", "NETWORKLIST.NLM_NETWORK_CATEGORY")]
    public enum NLM_NETWORK_CATEGORY
    {
        /// <summary>
        /// The implicit values 0, 1 and 2 are what GetCategory's result maps to, so the order
        /// matters.
        /// </summary>
        NLM_NETWORK_CATEGORY_PUBLIC,
        NLM_NETWORK_CATEGORY_PRIVATE,
        NLM_NETWORK_CATEGORY_DOMAIN_AUTHENTICATED
    }

    /// <summary>
    /// The Network List Manager (CLSID DCB00C01-570F-4A9B-8D69-199FDBA5723B) and the part of its
    /// dual interface that is called: GetNetworks, the first method after IDispatch.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    public interface INetworkListManager
    {
        [DispId(1)]
        IEnumNetworks GetNetworks(NLM_ENUM_NETWORK Flags);
    }

    [ComImport]
    [Guid("DCB00003-570F-4A9B-8D69-199FDBA5723B")]
    public interface IEnumNetworks : System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is DISPID_NEWENUM, which lets COM hand back the enumerator that foreach uses.
        /// </summary>
        [DispId(-4)]
        new System.Collections.IEnumerator GetEnumerator();
    }

    /// <summary>
    /// The CoClass attribute makes new NetworkListManager() create a NetworkListManagerClass
    /// instance typed as this interface.
    /// </summary>
    [ComImport]
    [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
    [CoClass(typeof(NetworkListManagerClass))]
    public interface NetworkListManager : INetworkListManager
    {
    }

    [ComImport]
    [Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B")]
    public class NetworkListManagerClass
    {
    }
}
