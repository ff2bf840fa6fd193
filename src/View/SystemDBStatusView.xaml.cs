using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace DeviceManager.View
{
    /// <summary>
    /// Imports a system DB file (.ndb) into the checked devices, with a status row per device.
    /// </summary>
    public partial class SystemDBStatusView : Window
    {
        /// <summary>
        /// Rows shown in SystemDBList, one per checked device, matched by IP.
        /// </summary>
        readonly List<DeviceData> arrDeviceList = new List<DeviceData>();
        readonly MainWindow mainWindow;
        List<LIST_DEVICEINFO> m_arrCheckedList;
        string m_strFullfileName;
        string m_strfileName;
        byte[] m_fileByte;

        public SystemDBStatusView()
        {
            InitializeComponent();
            mainWindow = (MainWindow)Application.Current.MainWindow;
        }

        /// <summary>
        /// Must run before the window loads and before Start, because both read the stored list.
        /// </summary>
        public void SetFwList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                arrDeviceList.Add(new DeviceData { DeviceIP = deviceInfo.IPADDR, UpdateState = "preparing" });
            }
            m_arrCheckedList = arrCheckedList;
            SystemDBList.ItemsSource = arrDeviceList;
        }

        /// <summary>
        /// The full path is read when the window loads; the short name is sent as the multipart
        /// filename.
        /// </summary>
        public void SetFwEtcInfo(string strfileFullName, string strfileName)
        {
            m_strFullfileName = strfileFullName;
            m_strfileName = strfileName;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The whole file is read once, and the same buffer goes to every device thread.
            m_fileByte = File.ReadAllBytes(m_strFullfileName);
            FileLoadStaus.Text = "System Data Ready";
        }

        private void Btn_SystemDBBegin(object sender, RoutedEventArgs e)
        {
            // Both buttons stay disabled until SendMessage sees every row done.
            btn_Start.IsEnabled = false;
            btn_Corfirm.IsEnabled = false;
            FileLoadStaus.Text = "System Data Uploading....";

            foreach (LIST_DEVICEINFO deviceInfo in m_arrCheckedList)
            {
                // The row shows "Uploading..." before its thread starts, so the status never lags
                // the request.
                SendMessage(deviceInfo.IPADDR, "Uploading...", false);
                Thread thread = new Thread(() => SystemDBThreadRun(deviceInfo));
                // A background thread, so closing the app does not wait for an upload in progress.
                thread.IsBackground = true;
                thread.Start();
            }
        }

        void SystemDBThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            string url = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
            // Whole seconds since the Unix epoch, later multiplied by 1000. For example, 12.9 s
            // becomes 12000.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1);

            if (deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA || deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)
            {
                // camera / NVR: the login answer carries the upload on (MainWindow)
                JObject login = new JObject();
                login.Add("userid", mainWindow.GetAccountID(deviceInfo));
                login.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
                // Cameras send this value as "timestamp" and NVRs as "maxage".
                login.Add(deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA ? "timestamp" : "maxage", (long)t.TotalSeconds * 1000);
                JObject json = new JObject();
                json.Add("login", login);

                HTTP_GET_CGI type = deviceInfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA ? HTTP_GET_CGI.SET_SYSTEM_SETSYSTEMDATA_STEP1_LOGIN : HTTP_GET_CGI.SET_NVR_SYSTEMDB_IMPORT_LOGIN;
                HttpConnector.HttpDeviceInfo2(type, url, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, json.ToString(), deviceInfo.strLoginISESSIONID);
                // No SendMessage is called here, so this row stays open until another caller
                // reports its result.
                return;
            }

            // Any device that is not a camera, NVR or AI bridge is treated as ADBOX.
            HTTP_GET_CGI apiType = deviceInfo.DEVICETYPE == Define.DEVICE_TYPE_AIBRIDGE ? HTTP_GET_CGI.SET_AIBRIDGE_SYSTEMDB_IMPORT : HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_IMPORT;
            string strResult = "";
            bool bRet = HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = apiType,
                strUri = string.Format("{0}/{1}", url, HttpConnector.GetHttpProtocol(apiType)),
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                bySendBuffer = m_fileByte,
                FormDataTable = new Dictionary<string, string> { { "name", "file" }, { "filename", m_strfileName } },
                httpConType = HTTP_CONTYPE.MULTIPART,
                httpAuth = HTTP_AUTH.DIGEST,
                nTimeOutTime = 60000
            }, ref strResult);

            // On failure the row shows the response text. Both outcomes mark the row done.
            SendMessage(deviceInfo.IPADDR, bRet ? "Complete" : strResult, true);
        }

        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool bAllDone = true;
                foreach (DeviceData data in arrDeviceList)
                {
                    if (data.DeviceIP.Equals(strIP))
                    {
                        data.UpdateState = strMessage;
                        // OR-ing keeps a finished row finished even if a later message passes
                        // false.
                        data.bDone |= IsDone;
                    }
                    bAllDone &= data.bDone;
                }
                if (bAllDone)
                {
                    btn_Corfirm.IsEnabled = true;
                    FileLoadStaus.Text = "System Data Upload Finished";
                }
                SystemDBList.Items.Refresh();
            }));
        }

        private void Btn_Confirm(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
    }
}
