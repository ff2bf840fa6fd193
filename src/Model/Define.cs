/*
 * Holds shared constants, enums and one global search-mode setting for device handling, plus a
 * helper that turns an HTTP type number into a lowercase URL scheme.
 */
using DeviceManager.Interface;
using System.CodeDom.Compiler;
using System.Xml.Serialization;

namespace DeviceManager.Model
{
    public class Define
    {
        public static int Con_MAGIC = 1767143491;

        public static string HTTP_TYPE_HTTP = "HTTP";

        public static string HTTP_TYPE_HTTPS = "HTTPS";

        /// <summary>
        /// Static and writable, so a change here is seen by every reader in the process; it starts
        /// as LOCAL.
        /// </summary>
        public static Define.DeviceSearchType gDeviceSerchMode = Define.DeviceSearchType.LOCAL;

        public static string DEVICE_TYPE_CAMERA = "CAMERA";

        public static string DEVICE_TYPE_DVR = "NVR/DVR";

        public static string DEVICE_TYPE_AIBOX = "AIBOX";

        public static string DEVICE_TYPE_AIBRIDGE = "AIBridge";

        public enum DEVICE_HTTP_TYPE
        {
            HTTP,
            HTTPS,
        }

        public enum DEVICE_TYPE
        {
            CAMERA,
            NVR,
            AIBOX,
            AIBRIDGE,
        }

        /// <summary>
        /// Only the HTTPS value 1 gives "https"; 0 and any other number, even one out of the enum's
        /// range, fall back to "http".
        /// </summary>
        public static string GetHttpType(int nHttpType)
        {
            string result = "http";
            if (nHttpType == (int)DEVICE_HTTP_TYPE.HTTPS)
            {
                result = "https";
            }
            return result;
        }

        public enum DeviceSearchType
        {
            LOCAL,
            FILE_LIST,
        }

        public enum NetworkType
        {
            STATIC = 1,
            DHCP = 16,
        }

        /// <summary>
        /// Numbering starts at 1 and the rest follow in order, so MSG_CAM_ACK is 2 and
        /// MSG_WEB_RESCUE is 10.
        /// </summary>
        public enum OPCODE
        {
            MSG_IP_SEARCH = 1,
            MSG_CAM_ACK,
            MSG_IP_ACK,
            MSG_IP_SET,
            MSG_CAM_SET,
            MSG_IPUTIL_SEARCH,
            MSG_IPUTIL_RUN,
            MSG_IP_SET_AUTH,
            MSG_IP_SET_WIFI,
            MSG_WEB_RESCUE
        }

        public enum VIEWTYPE
        {
            DEVICE_EDITOR,
        }
    }
}
