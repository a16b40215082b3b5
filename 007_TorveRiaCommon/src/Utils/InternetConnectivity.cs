using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using SmartAssembly.Attributes;

namespace TorveRia.Common.Utils
{
    /// <summary>
    /// Network availability as real internet connectivity, not just the adapter
    /// state: the adapter check is refined by the Windows Network List Manager.
    /// <see href="https://learn.microsoft.com/en-us/windows/win32/api/netlistmgr/nf-netlistmgr-inetworklistmanager-getconnectivity"/>
    /// </summary>
    public static class InternetConnectivity
    {
        internal const int Ipv4Internet = 0x40;

        internal const int Ipv6Internet = 0x400;

        /// <summary>
        /// NLM_CONNECTIVITY: the network reaches the internet through IPv4 or IPv6.
        /// </summary>
        public static bool HasInternet(int connectivity)
        {
            // True when either the IPv4 or the IPv6 internet flag is set.
            return (connectivity & (Ipv4Internet | Ipv6Internet)) != 0;
        }

        public static bool IsUp()
        {
            // If the adapter query fails, the network is assumed to be up.
            bool networkUp;
            try
            {
                networkUp = NetworkInterface.GetIsNetworkAvailable();
            }
            catch (NetworkInformationException)
            {
                // An adapter query error does not report offline; NLM still gets to decide.
                networkUp = true;
            }
            if (!networkUp)
            {
                return false;
            }

            // Without an answer from NLM the adapter state decides.
            return QueryNlm() is int connectivity ? HasInternet(connectivity) : true;
        }

        /// <summary>
        /// The NLM connectivity flags, or null when NLM is unavailable or fails.
        /// </summary>
        public static int? QueryNlm()
        {
            // NLM is a Windows COM service; elsewhere null lets the adapter state decide.
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }
            object nlm = null;
            try
            {
                Type type = Type.GetTypeFromCLSID(NetworkListManagerClsid, false);
                if (type == null)
                {
                    return null;
                }
                nlm = Activator.CreateInstance(type);
                // An object that does not implement the interface gives null instead of an
                // exception.
                return (nlm as INetworkListManager)?.GetConnectivity();
            }
            catch (Exception ex) when (ex is COMException or InvalidCastException
                or UnauthorizedAccessException or InvalidComObjectException)
            {
                return null;
            }
            finally
            {
                // The COM object is released right away.
                if (nlm != null && Marshal.IsComObject(nlm))
                {
                    Marshal.ReleaseComObject(nlm);
                }
            }
        }

        private static readonly Guid NetworkListManagerClsid = new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B");

        // Only GetConnectivity is called; the preceding members hold the vtable order.
        [ComImport]
        [Guid("DCB00000-570F-4A9B-8D69-199FDBA5723B")]
        [InterfaceType(ComInterfaceType.InterfaceIsDual)]
        [DoNotObfuscateType]
        [DoNotPrune]
        internal interface INetworkListManager
        {
            /// <summary>
            /// These members only fill vtable slots; reordering or removing them would make
            /// GetConnectivity call a different method.
            /// </summary>
            void GetNetworks();
            void GetNetwork();
            void GetNetworkConnections();
            void GetNetworkConnection();
            void IsConnectedToInternet();
            void IsConnected();
            int GetConnectivity();
        }
    }
}
