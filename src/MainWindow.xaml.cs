/*
 * Runs the main window. It searches for devices through Connector on a background thread, or reads
 * DeviceList.json in file-list mode. It keeps one LIST_DEVICEINFO per device in an observable
 * collection bound to the list view. It pushes the selected device to every tab view and to the
 * optional editor and preview windows. Search answers arrive through AddDeviceInfoCallBack and are
 * handled on the UI thread, where they are merged by MAC address; each newly added device gets its
 * own ping thread. Credentials come from the window's account fields unless the device carries its
 * own ID.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceManager.View;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using static DeviceManager.Model.Define;

namespace DeviceManager
{
    /// <summary>
    /// Finds the devices, lists them and hosts every view.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Resolved beside the executable rather than the working directory. LoadDeviceListFile
        /// reads it and ChangeDeviceList rewrites it.
        /// </summary>
        static readonly string DEVICE_LIST_FILE = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DeviceList.json");

        /// <summary>
        /// Each method that touches the collection takes this lock. Because it is bound to
        /// LV_DeviceList, adding and removing show at once, but edits to an entry's properties need
        /// Items.Refresh.
        /// </summary>
        readonly ObservableCollection<LIST_DEVICEINFO> m_deviceList = new ObservableCollection<LIST_DEVICEINFO>();
        readonly Connector m_connector;
        List<DEVICE_NIC> m_nicList = new List<DEVICE_NIC>();
        /// <summary>
        /// The default account for any device whose own ID is empty. The text box and password box
        /// change handlers keep it in step.
        /// </summary>
        string m_strAccountID = "admin";
        string m_strAccountPass = "";

        readonly IPSettingView m_ipSettingView;
        readonly PasswordView m_passwordView;
        readonly FwUpdateView m_fwUpdateView;
        readonly FactoryResetView m_factoryResetView;
        readonly RebootingView m_rebootingView;
        readonly SystemSetupView m_systemSetupView;
        readonly DeviceSetupView m_deviceSetupView;
        readonly MotionSensorView m_motionSensorView;
        readonly TimeSettingView m_timeSettingView;
        readonly NetworkSettingView m_networkSettingView;
        readonly ScriptExcutionView m_scriptExcutionView;
        /// <summary>
        /// Null while no editor window is open. Btn_DeviceEditor creates it, and
        /// SendClose(DEVICE_EDITOR) clears it so the next click builds a new window.
        /// </summary>
        DeviceEditor m_deviceEditor;
        /// <summary>
        /// Null while no preview is open. Btn_Preview creates it and ClosePreviewView clears it.
        /// </summary>
        PreviewView m_previewView;

        public MainWindow()
        {
            InitializeComponent();
            LV_DeviceList.ItemsSource = m_deviceList;

            m_ipSettingView = new IPSettingView(this);
            m_passwordView = new PasswordView(this);
            m_fwUpdateView = new FwUpdateView(this);
            m_factoryResetView = new FactoryResetView(this);
            m_rebootingView = new RebootingView(this);
            m_systemSetupView = new SystemSetupView(this);
            m_deviceSetupView = new DeviceSetupView(this);
            m_motionSensorView = new MotionSensorView(this);
            m_timeSettingView = new TimeSettingView(this);
            m_networkSettingView = new NetworkSettingView(this);
            m_scriptExcutionView = new ScriptExcutionView(this);

            AddTab("IP Setting", m_ipSettingView);
            AddTab("Password", m_passwordView);
            AddTab("Firmware", m_fwUpdateView);
            AddTab("Factory Default", m_factoryResetView);
            AddTab("Rebooting", m_rebootingView);
            AddTab("System", m_systemSetupView);
            AddTab("Video/Audio", m_deviceSetupView);
            AddTab("Motion Sensor", m_motionSensorView);
            AddTab("Date/Time", m_timeSettingView);
            AddTab("Network", m_networkSettingView);
            AddTab("Script", m_scriptExcutionView);

            // The connector must exist before Window_Loaded asks it for the network card list. The
            // IP setting view is given the same instance.
            m_connector = new Connector(this);
            m_ipSettingView.SetConnector(m_connector);
            // A static hook, so HTTP results are reported to whichever window assigned it last.
            HttpConnector.s_HttpResultCallback = HttpResultCallBack;

            CB_SearchMode.ItemsSource = Enum.GetValues(typeof(DeviceSearchType));
            // If this raises CB_SearchMode_SelectionChanged, IsLoaded is still false, so no search
            // starts before Window_Loaded.
            CB_SearchMode.SelectedItem = gDeviceSerchMode;
        }

        void AddTab(string strHeader, UserControl view)
        {
            TC_Views.Items.Add(new TabItem { Header = strHeader, Content = view });
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // Only a missing or wrong-platform library is caught here; other exceptions
                // propagate. The device search still runs afterwards, and its thread catches the
                // same error.
                m_nicList = m_connector.GetNicList();
                CB_Nic.ItemsSource = m_nicList.Select(nic => nic.strIP).ToList();
                // With no card found nothing is selected, so SetNicSelectedIP is not called.
                if (m_nicList.Count > 0)
                    CB_Nic.SelectedIndex = 0;
            }
            catch (Exception ex) when (LibraryMissing(ex))
            {
                LogView(LOGLEVEL.ERROR, "SEARCH", "", "daldanexDeviceLib.dll: " + ex.Message);
            }
            UpdateDeviceLIst();
        }

        /// <summary>daldanexDeviceLib.dll is not beside the program (or not for this platform).</summary>
        static bool LibraryMissing(Exception ex)
        {
            // BadImageFormatException covers a DLL built for the other bitness, such as a 32-bit
            // library loaded into a 64-bit process.
            return ex is DllNotFoundException || ex is EntryPointNotFoundException || ex is BadImageFormatException;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            try
            {
                // A missing library is ignored on close so that the remaining windows still close
                // and shutdown proceeds.
                m_connector.DetachDll();
            }
            catch (Exception ex) when (LibraryMissing(ex))
            {
            }
            m_previewView?.Close();
            m_deviceEditor?.Close();
            Application.Current.Shutdown();
        }

        private void CB_Nic_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CB_Nic.SelectedItem != null)
                m_connector.SetNicSelectedIP(CB_Nic.SelectedItem.ToString());
        }

        private void CB_SearchMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            gDeviceSerchMode = (DeviceSearchType)CB_SearchMode.SelectedItem;
            // The handler can fire before the window is loaded; in that case Window_Loaded runs
            // the first search.
            if (IsLoaded)
                UpdateDeviceLIst();
        }

        private void AccountID_Changed(object sender, TextChangedEventArgs e)
        {
            m_strAccountID = TB_AccountID.Text;
        }

        private void AccountPass_Changed(object sender, RoutedEventArgs e)
        {
            m_strAccountPass = PB_AccountPass.Password;
        }

        private void Btn_Search(object sender, RoutedEventArgs e)
        {
            UpdateDeviceLIst();
        }

        private void Btn_DeviceEditor(object sender, RoutedEventArgs e)
        {
            if (m_deviceEditor == null)
            {
                m_deviceEditor = new DeviceEditor(this);
                m_deviceEditor.SetInit(LV_DeviceList.SelectedItem as LIST_DEVICEINFO);
                m_deviceEditor.Show();
            }
            // An editor that is already open is only brought to the front. Later selections reach
            // it through LV_DeviceList_SelectionChanged.
            m_deviceEditor.Activate();
        }

        private void Btn_Preview(object sender, RoutedEventArgs e)
        {
            if (m_previewView == null)
            {
                m_previewView = new PreviewView(this);
                m_previewView.Show();
                // With no selected device, SetPreviewDevice returns at once and the preview stays
                // empty until a device is selected.
                SetPreviewDevice(LV_DeviceList.SelectedItem as LIST_DEVICEINFO);
            }
            m_previewView.Activate();
        }

        void SetPreviewDevice(LIST_DEVICEINFO deviceInfo)
        {
            if (m_previewView == null || deviceInfo == null)
                return;
            m_previewView.SetRtspAddr(deviceInfo.RtspPort == 0 ? string.Format("rtsp://{0}/", deviceInfo.IPADDR)
                : string.Format("rtsp://{0}:{1}/", deviceInfo.IPADDR, deviceInfo.RtspPort));
            m_previewView.IsPreView(true);
        }

        private void LV_DeviceList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LIST_DEVICEINFO deviceInfo = LV_DeviceList.SelectedItem as LIST_DEVICEINFO;
            // Clearing the list for a new search raises a selection change with no item; the views
            // then keep the device they had.
            if (deviceInfo == null)
                return;

            m_ipSettingView.SetSelectedDevice(deviceInfo);
            m_passwordView.SetSelectedDevice(deviceInfo);
            // Unlike the other views, the password view also reloads its user info on every
            // selection change.
            m_passwordView.UserInfoLoad();
            m_fwUpdateView.SetSelectedDevice(deviceInfo);
            m_factoryResetView.SetSelectedDevice(deviceInfo);
            m_rebootingView.SetSelectedDevice(deviceInfo);
            m_systemSetupView.SetSelectedDevice(deviceInfo);
            m_deviceSetupView.SetSelectedDevice(deviceInfo);
            m_motionSensorView.SetSelectedDevice(deviceInfo);
            m_timeSettingView.SetSelectedDevice(deviceInfo);
            m_networkSettingView.SetSelectedDevice(deviceInfo);
            m_scriptExcutionView.SetSelectedDevice(deviceInfo);
            m_deviceEditor?.SelectItem(deviceInfo);
            SetPreviewDevice(deviceInfo);

            // Rebuilt on each selection. Network shows STATIC for any net_type other than DHCP.
            LV_DeviceInfo.ItemsSource = new List<InforValue>
            {
                new InforValue { Item = "Type", Value = deviceInfo.DEVICETYPE },
                new InforValue { Item = "Model", Value = deviceInfo.Model },
                new InforValue { Item = "Version", Value = deviceInfo.SWVer },
                new InforValue { Item = "IP Address", Value = deviceInfo.IPADDR },
                new InforValue { Item = "MAC Address", Value = deviceInfo.MACADDR },
                new InforValue { Item = "Subnet Mask", Value = deviceInfo.SubnetMask },
                new InforValue { Item = "Gateway", Value = deviceInfo.GateWay },
                new InforValue { Item = "DNS 1", Value = deviceInfo.DNS1 },
                new InforValue { Item = "DNS 2", Value = deviceInfo.DNS2 },
                new InforValue { Item = "Network", Value = deviceInfo.mDeviceData.net_type == (int)NetworkType.DHCP ? "DHCP" : "STATIC" },
                new InforValue { Item = "HTTP", Value = string.Format("{0} {1}", GetHttpType(deviceInfo.nHttpType), deviceInfo.HTTPPort) },
                new InforValue { Item = "RTSP Port", Value = deviceInfo.RtspPort.ToString() },
            };
        }

        public string GetAccountID(LIST_DEVICEINFO deviceInfo)
        {
            // The device's own account is used only when its ID is non-empty, and ID also decides
            // which password is used. A device with ID set but strPasswd null yields a null
            // password. A null device gets the window's account.
            return string.IsNullOrEmpty(deviceInfo?.ID) ? m_strAccountID : deviceInfo.ID;
        }

        public string GetAccountPass(LIST_DEVICEINFO deviceInfo)
        {
            return string.IsNullOrEmpty(deviceInfo?.ID) ? m_strAccountPass : deviceInfo.strPasswd;
        }

        public List<LIST_DEVICEINFO> GetCheckedDevice()
        {
            // Returns a copy, so callers can iterate it while the collection changes.
            lock (m_deviceList)
            {
                return m_deviceList.Where(x => x.bChecked).ToList();
            }
        }

        public LIST_DEVICEINFO GetDeviceInfo(string strIP)
        {
            lock (m_deviceList)
            {
                // Entries are searched in list order and the first one with that IP is returned.
                return m_deviceList.FirstOrDefault(x => x.IPADDR == strIP);
            }
        }

        /// <summary>A line in the log list; callable from any thread.</summary>
        public void LogView(LOGLEVEL level, string strCategory, string strIP, string strMessage)
        {
            // BeginInvoke queues the update and returns at once, so a worker thread does not wait
            // on the UI. Lines queued at the same priority appear in the order they were queued.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LB_Log.Items.Add(string.Format("{0:HH:mm:ss} [{1}] {2} {3} {4}", DateTime.Now, level, strCategory, strIP, strMessage));
                // Scrolling to the last item keeps the newest line visible.
                LB_Log.ScrollIntoView(LB_Log.Items[LB_Log.Items.Count - 1]);
            }));
        }

        /// <summary>Lists the devices again: a new search, or the device list file in FILE_LIST mode.</summary>
        public void UpdateDeviceLIst()
        {
            lock (m_deviceList)
            {
                // Emptying the list first means every answer from the new search is treated as a
                // new device in AddDeviceInfoCallBack.
                m_deviceList.Clear();
            }

            // File mode adds the entries synchronously on the calling thread and skips the search.
            // A missing file leaves the list empty.
            if (gDeviceSerchMode == DeviceSearchType.FILE_LIST)
            {
                foreach (LIST_DEVICEINFO deviceInfo in LoadDeviceListFile())
                    AddDeviceItem(deviceInfo);
                return;
            }

            // The search runs on its own thread so the window keeps responding, and results arrive
            // through AddDeviceInfoCallBack. IsBackground lets the process exit while a search is
            // still running.
            Thread thread = new Thread(() =>
            {
                try
                {
                    m_connector.ConDeviceSearch();
                }
                catch (Exception ex) when (LibraryMissing(ex))
                {
                    LogView(LOGLEVEL.ERROR, "SEARCH", "", "daldanexDeviceLib.dll: " + ex.Message);
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void DeleteDeviceItem(string strMacAddr)
        {
            lock (m_deviceList)
            {
                // ToList copies the matches first because removing entries while enumerating the
                // collection would throw. Every entry with that MAC is removed.
                foreach (LIST_DEVICEINFO deviceInfo in m_deviceList.Where(x => x.MACADDR == strMacAddr).ToList())
                    m_deviceList.Remove(deviceInfo);
            }
        }

        /// <summary>A device answered the search (called on the search thread).</summary>
        public void AddDeviceInfoCallBack(DEVICE_INFO stDeviceInfo)
        {
            // An entry with the same MAC is updated in place and the list is refreshed; otherwise
            // a new entry is added and pinged. DEVICETYPE and PING are set only in AddDeviceItem,
            // so an update keeps their earlier values.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                LIST_DEVICEINFO deviceInfo;
                lock (m_deviceList)
                {
                    deviceInfo = m_deviceList.FirstOrDefault(x => x.MACADDR == stDeviceInfo.strMacAddr);
                }
                bool bNew = deviceInfo == null;
                if (bNew)
                    deviceInfo = new LIST_DEVICEINFO();

                // Replacing the whole struct also replaces vend with the array marshalled from the
                // library, in place of the 8-byte default.
                deviceInfo.mDeviceData = stDeviceInfo;
                deviceInfo.IPADDR = stDeviceInfo.strIP;
                deviceInfo.MACADDR = stDeviceInfo.strMacAddr;
                deviceInfo.Model = stDeviceInfo.strModel;
                deviceInfo.SWVer = stDeviceInfo.strSWVer;
                deviceInfo.SubnetMask = stDeviceInfo.strSubnetMask;
                deviceInfo.GateWay = stDeviceInfo.strGateway;
                deviceInfo.DNS1 = stDeviceInfo.strDNS1;
                deviceInfo.DNS2 = stDeviceInfo.strDNS2;
                deviceInfo.HTTPPort = stDeviceInfo.nHttpPort;
                deviceInfo.RtspPort = stDeviceInfo.nRtspPort;
                deviceInfo.nXid = stDeviceInfo.nXid;

                if (bNew)
                    AddDeviceItem(deviceInfo);
                else
                    LV_DeviceList.Items.Refresh();

                // Every answer, new or repeated, is passed to the IP setting view with the
                // reported MAC, address and net_type.
                m_ipSettingView.CallIPStatus(stDeviceInfo.strMacAddr, stDeviceInfo.strIP, stDeviceInfo.net_type);
            }));
        }

        void AddDeviceItem(LIST_DEVICEINFO deviceInfo)
        {
            // vend[2] indexes this array. For example, kind 2 shows DEVICE_TYPE_AIBOX, and kind 4
            // or above shows an empty type.
            string[] deviceTypes = { DEVICE_TYPE_CAMERA, DEVICE_TYPE_DVR, DEVICE_TYPE_AIBOX, DEVICE_TYPE_AIBRIDGE };
            byte nKind = deviceInfo.mDeviceData.vend[2];
            deviceInfo.DEVICETYPE = nKind < deviceTypes.Length ? deviceTypes[nKind] : "";
            // Shown until the ping thread writes OK or FAIL.
            deviceInfo.PING = "...";
            lock (m_deviceList)
            {
                m_deviceList.Add(deviceInfo);
            }

            // One thread per added device, so a large search starts many pings at once. Each
            // thread waits about a second at most, then refreshes the list on the UI thread.
            Thread thread = new Thread(() =>
            {
                bool bAlive = PingTester.PingTest(deviceInfo.IPADDR);
                deviceInfo.PING = bAlive ? "OK" : "FAIL";
                deviceInfo.bCheckConnection = bAlive;
                Dispatcher.BeginInvoke(new Action(() => LV_DeviceList.Items.Refresh()));
            });
            thread.IsBackground = true;
            thread.Start();
        }

        static List<LIST_DEVICEINFO> LoadDeviceListFile()
        {
            List<LIST_DEVICEINFO> list = new List<LIST_DEVICEINFO>();
            if (!File.Exists(DEVICE_LIST_FILE))
                return list;

            // Each array element must be an object. If port, httpType or type is missing, the int
            // or byte cast throws, and malformed JSON throws from Parse. Either way the exception
            // leaves this method and nothing from the file is listed.
            foreach (JObject item in JArray.Parse(File.ReadAllText(DEVICE_LIST_FILE)))
            {
                LIST_DEVICEINFO deviceInfo = new LIST_DEVICEINFO
                {
                    IPADDR = (string)item["ip"],
                    MACADDR = "",
                    HTTPPort = (int)item["port"],
                    nHttpType = (int)item["httpType"],
                    ID = (string)item["id"],
                    strPasswd = (string)item["passwd"],
                };
                deviceInfo.mDeviceData.vend[2] = (byte)item["type"];
                // Kinds from AI box upward get the REST AI-box vendor value. Lower kinds keep
                // vendor 0.
                if (deviceInfo.mDeviceData.vend[2] >= (byte)DEVICE_TYPE.AIBOX)
                    deviceInfo.mDeviceData.vend[(int)IDX.Vendor] = (byte)Vendor.ASUS_AIBOX;
                list.Add(deviceInfo);
            }
            return list;
        }

        /// <summary>Changes the device list file (DeviceEditor), and the shown list in FILE_LIST mode.</summary>
        void ChangeDeviceList(LIST_DEVICEINFO removeInfo, LIST_DEVICEINFO addInfo)
        {
            // The file is read again so the change applies to its current contents rather than to
            // the shown list.
            List<LIST_DEVICEINFO> list = LoadDeviceListFile();
            if (removeInfo != null)
                list.RemoveAll(x => x.IPADDR == removeInfo.IPADDR && x.HTTPPort == removeInfo.HTTPPort);
            if (addInfo != null)
                list.Add(addInfo);

            // The whole file is rewritten with only these six keys for each entry.
            File.WriteAllText(DEVICE_LIST_FILE, new JArray(list.Select(x => new JObject
            {
                ["ip"] = x.IPADDR,
                ["port"] = x.HTTPPort,
                ["httpType"] = x.nHttpType,
                ["type"] = x.mDeviceData.vend[2],
                ["id"] = x.ID,
                ["passwd"] = x.strPasswd,
            })).ToString());

            if (gDeviceSerchMode == DeviceSearchType.FILE_LIST)
                UpdateDeviceLIst();
        }

        public void AddDeviceList(LIST_DEVICEINFO deviceInfo)
        {
            ChangeDeviceList(null, deviceInfo);
        }

        public void DelDeviceList(LIST_DEVICEINFO deviceInfo)
        {
            ChangeDeviceList(deviceInfo, null);
        }

        public void EditDeviceList(LIST_DEVICEINFO deviceInfo)
        {
            ChangeDeviceList(LV_DeviceList.SelectedItem as LIST_DEVICEINFO ?? deviceInfo, deviceInfo);
        }

        public void SendClose(VIEWTYPE viewType)
        {
            // Other view types are ignored here.
            if (viewType == VIEWTYPE.DEVICE_EDITOR)
                m_deviceEditor = null;
        }

        public void ClosePreviewView()
        {
            m_previewView = null;
        }
    }
}
