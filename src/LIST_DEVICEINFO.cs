/*
 * Declares the log level and sub-view enums and the record the main window keeps for each listed
 * device. LIST_DEVICEINFO mixes bound properties, which are the list columns, with plain fields.
 * Those fields hold network settings, account data, the raw DEVICE_INFO from the search and JSON
 * objects for the settings views. Nothing raises change notifications, so the main window calls
 * Items.Refresh after editing an entry.
 */
using DeviceManager.Interface;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

namespace DeviceManager
{
    public enum LOGLEVEL
    {
        INFO,
        ERROR,
    }

    public enum SUBVIEW
    {
        NONE,
        FACTORYRESET,
    }

    /// <summary>One device of the main window's list.</summary>
    public class LIST_DEVICEINFO
    {
        public bool bChecked { get; set; }
        public string IPADDR { get; set; }
        public string MACADDR { get; set; }
        public string Model { get; set; }
        public string SWVer { get; set; }
        public string DEVICETYPE { get; set; }
        public int HTTPPort { get; set; }
        public int RtspPort { get; set; }
        public string PING { get; set; }
        public string STATUS { get; set; }

        public string SubnetMask;
        public string GateWay;
        public string DNS1;
        public string DNS2;
        public int nHttpType;
        public int nXid;

        // account set in DeviceEditor (or kept after a password change); empty: the main window's account
        public string ID;
        /// <summary>
        /// MainWindow.GetAccountPass reads this only when ID is non-empty. With an empty ID the
        /// main window's password is used, even if this field is set.
        /// </summary>
        public string strPasswd;

        public bool bCheckConnection;
        public string strNewIP;
        public int nToHttpPort;
        public int nToRtspPort;
        public int nAiBoxtimeFmt;
        public string strLoginISESSIONID = "";
        public string strTryChangePassword;

        /// <summary>
        /// vend is allocated here because a default DEVICE_INFO leaves it null, and AddDeviceItem
        /// and the device list loader index vend[2] and vend[3] directly.
        /// </summary>
        public DEVICE_INFO mDeviceData = new DEVICE_INFO { vend = new byte[8] };
        /// <summary>key=value answer of the last camera CGI request (return_code, return_message).</summary>
        public Dictionary<string, string> mDeviceInfo = new Dictionary<string, string>();
        public DEVICE_SETUPSPEC SetupSpec = new DEVICE_SETUPSPEC();

        public JObject jsonFroemCgiSetupInfo = new JObject();
        public JObject json_DeviceFromWebSetupData;
        public JObject json_DeviceFromWebAudioData;
        public JObject json_DeviceFromWebNetwork;
        public JObject json_DeviceFromWebMotionSensor;
        public JObject json_DeviceFromWebTimeSync;
        public JObject json_DeviceFromWeb_UPNP;
        public JObject json_DeviceFromWeb_DDNS;
        public JObject json_DeviceFromWeb_HTTPS;
    }
}
