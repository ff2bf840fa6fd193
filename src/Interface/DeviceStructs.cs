using System.Runtime.InteropServices;

namespace DeviceManager.Interface
{
    /// <summary>One device found by the search of daldanexDeviceLib.dll.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_INFO
    {
        /// <summary>
        /// Copied into LIST_DEVICEINFO.nXid by MainWindow.AddDeviceInfoCallBack.
        /// </summary>
        public int nXid;
        /// <summary>[2]: device kind (Define.DEVICE_TYPE), [IDX.Vendor]: how its IP is changed (Vendor).</summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public byte[] vend;
        /// <summary>
        /// MainWindow compares this with NetworkType.DHCP to show DHCP or STATIC, and passes it to
        /// the IP setting view.
        /// </summary>
        public int net_type;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strMacAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strSubnetMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strGateway;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strDNS1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strDNS2;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strModel;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strSWVer;
        public int nHttpPort;
        /// <summary>
        /// A value of 0 makes MainWindow build the preview address without a port.
        /// </summary>
        public int nRtspPort;
    }

    /// <summary>One network card of this PC.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_NIC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string strName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strIP;
    }

    /// <summary>An IP change sent with the search protocol.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    public struct DEVICE_IPCHANGE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strOldIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strNewIP;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strSubNetmask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strMacAddr;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strGatWay;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strDNS1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)]
        public string strDNS2;
        public int nHttpPort;
        public int nNetworkType;
        /// <summary>
        /// Each of these holds 32 characters including the terminator, so a longer account name or
        /// password is cut to 31 characters.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string strPassword;
        public int nXid;
    }

    /// <summary>Indexes of DEVICE_INFO.vend.</summary>
    public enum IDX
    {
        /// <summary>
        /// Byte 3 of vend. Byte 2, the device kind, is read by literal index rather than through
        /// this enum.
        /// </summary>
        Vendor = 3,
    }

    /// <summary>DEVICE_INFO.vend[IDX.Vendor]: which protocol changes the device's IP.</summary>
    public enum Vendor
    {
        /// <summary>
        /// Values start at 0, so a zeroed vend array reads as this first entry.
        /// </summary>
        WTC210,         // camera, web API
        UDP,            // camera, search protocol
        ASUS_AIBOX,     // AI box, REST
        GOODRISE_AIBOX, // AI box, search protocol
    }
}
