/*
 * Shows a window that applies one set of stream and audio settings to several checked devices and
 * tracks each device's progress in a status list. SetDeviceList must run first. On load, a
 * background thread sends one capability request per device, each on its own thread, and waits for
 * all of them. It then fills three track columns of controls on the UI thread from each device's
 * SetupSpec, merging choices and numeric ranges across devices. Confirm copies the chosen values
 * into fields, checks them against each device's own spec, and sends a login request to every
 * connected device that passes; DeviceSetup and SetDeviceAudio post those stored values with the
 * device's session ID, and SendMessage marks rows done, enabling OK once all are finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;

namespace DeviceManager.View
{
    public partial class SetupStatusView : Window
    {
        /// <summary>
        /// Per-track union of resolution strings seen across all devices so far; index 0 to 2
        /// matches the three track columns, and entries are only added, never removed.
        /// </summary>
        public List<string>[] m_arrSize = { new List<string>(), new List<string>(), new List<string>() };

        /// <summary>
        /// One row per checked device, bound to FwUpdateList; rows are found by DeviceIP, and their
        /// CheckConnection, UpdateState and bDone drive the status list and the OK button.
        /// </summary>
        private List<DeviceData> arrDeviceList = new List<DeviceData>();
        /// <summary>
        /// Null until SetDeviceList runs; Window_Loaded, SetUpdateSettingInfo and the confirm
        /// handler all iterate it, so SetDeviceList must be called before the window loads.
        /// </summary>
        private List<LIST_DEVICEINFO> m_arrCheckedList = null;
        private MainWindow mainWindow;

        /// <summary>
        /// Merged per-track ranges across devices, where 0 means not yet set: the smallest minimum
        /// and largest maximum reported so far are kept.
        /// </summary>
        private int[] nMinFps = new int[3];
        private int[] nMaxFps = new int[3];

        private int[] nMinGop = new int[3];
        private int[] nMaxGop = new int[3];

        private int[] nMinAverageBitrate = new int[3];
        private int[] nMaxAverageBitrate = new int[3];

        /// <summary>
        /// Snapshot of the control text taken when Confirm is pressed; CheckSpecOut and DeviceSetup
        /// read these fields rather than the controls, so they hold the last confirmed choice.
        /// </summary>
        private string strCodec0 = "";
        private string strCodec1 = "";
        private string strCodec2 = "";

        private string strSize0 = "";
        private string strSize1 = "";
        private string strSize2 = "";

        private string strFPS0 = "";
        private string strFPS1 = "";
        private string strFPS2 = "";

        private string strGop0 = "";
        private string strGop1 = "";
        private string strGop2 = "";

        private string strBitrateControl0 = "";
        private string strBitrateControl1 = "";
        private string strBitrateControl2 = "";

        private string strAverageBitrate0 = "";
        private string strAverageBitrate1 = "";
        private string strAverageBitrate2 = "";

        /// <summary>
        /// Audio choices captured at confirm: nAudioIsUse is the audio combo box index, where 0 is
        /// treated as Enable, and both volumes end up clamped to 0 to 100.
        /// </summary>
        private int nAudioIsUse;
        private int nInAudioVol;
        private int nOutAudioVol;

        public SetupStatusView()
        {
            // The main window supplies each device's account ID and password and the log view, so
            // the application's main window must be a MainWindow.
            mainWindow = (MainWindow)Application.Current.MainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Sets the status text of the first row whose IP matches, without marking it done, then
        /// refreshes the list; an unknown IP only refreshes. It touches FwUpdateList directly, so
        /// it must run on the UI thread, unlike SendMessage, which queues itself.
        /// </summary>
        public void SetStatus(string strIP, string strStatus)
        {
            foreach (DeviceData item in arrDeviceList)
            {
                if (item.DeviceIP.Equals(strIP))
                {
                    item.UpdateState = strStatus;
                    break;
                }
            }
            FwUpdateList.Items.Refresh();
        }

        /// <summary>
        /// Devices already flagged connected show Connected and the rest show Checking... until
        /// UpdateSetupControl resolves them; every row starts as preparing, and repeated calls
        /// append rows rather than replacing them.
        /// </summary>
        public void SetDeviceList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            foreach (LIST_DEVICEINFO item in arrCheckedList)
            {
                string strCheckConnection = "Checking...";
                if (item.bCheckConnection) strCheckConnection = "Connected";
                arrDeviceList.Add(new DeviceData()
                {
                    DeviceIP = item.IPADDR,
                    CheckConnection = strCheckConnection,
                    UpdateState = "preparing"
                });
            }
            m_arrCheckedList = arrCheckedList;
            FwUpdateList.ItemsSource = arrDeviceList;
        }

        /// <summary>
        /// Each device's update is queued to the dispatcher, so the controls are filled after this
        /// method returns, one device at a time in list order, with later devices overriding the
        /// selections of earlier ones.
        /// </summary>
        public void SetUpdateSettingInfo()
        {
            foreach (LIST_DEVICEINFO deviceinfo in m_arrCheckedList)
            {
                UpdateSetupControl(deviceinfo);
            }

            btn_Corfirm.IsEnabled = true;
        }

        public void UpdateSetupControl(LIST_DEVICEINFO deviceinfo)
        {
            // Queued on the dispatcher so the method can be called from any thread; the body runs
            // later, not before this call returns.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                foreach (DeviceData item in arrDeviceList)
                {
                    if (item.DeviceIP.Equals(deviceinfo.IPADDR))
                    {
                        // A device still not flagged connected is shown as Not Connected, which
                        // the confirm handler later treats as a skip.
                        if (deviceinfo.bCheckConnection) item.CheckConnection = "Connected";
                        else item.CheckConnection = "Not Connected";
                        break;
                    }
                }
                FwUpdateList.Items.Refresh();

                ComboBox[] cbCodec = { cbCodec0, cbCodec1, cbCodec2 };
                ComboBox[] cbSize = { cbSize0, cbSize1, cbSize2 };
                ComboBox[] cbFps = { cbFps0, cbFps1, cbFps2 };
                TextBox[] tbGob = { cbGop0, cbGop1, cbGop2 };
                TextBlock[] cbGopRange = { cbGopRange0, cbGopRange1, cbGopRange2 };
                ComboBox[] cbBitratecon = { cbBitrateControl0, cbBitrateControl1, cbBitrateControl2 };
                TextBox[] tbAverageBitrate = { cbAverageBitrate0, cbAverageBitrate1, cbAverageBitrate2 };
                TextBlock[] cbAverageBitrateRange = { cbAverageBitrateRange0, cbAverageBitrateRange1, cbAverageBitrateRange2 };

                if (deviceinfo == null)
                {
                    return;
                }

                // Only tracks 1 and 2 get a None choice, and the Contains check stops it being
                // added twice across devices; CheckSpecOut accepts None and DeviceSetup sends it
                // as codec 0.
                string strNoneCodec = "None";
                if (!cbCodec1.Items.Contains(strNoneCodec)) cbCodec1.Items.Add(strNoneCodec);
                if (!cbCodec2.Items.Contains(strNoneCodec)) cbCodec2.Items.Add(strNoneCodec);


                DEVICE_SETUPSPEC specData = deviceinfo.SetupSpec;
                // A device whose spec lists no main-track codecs leaves all track and audio
                // controls as they are.
                if (specData.arrCodec[0].Count == 0)
                {
                    return;
                }

                // Each control array above is indexed by this same track number.
                for (int i = 0; i < 3; i++)
                {
                    int nIndex = 0;
                    int nSelectIndex = 0;

                    //Codec
                    foreach (string strCodec in specData.arrCodec[i])
                    {
                        if (!cbCodec[i].Items.Contains(strCodec))
                        {
                            cbCodec[i].Items.Add(strCodec);
                        }
                    }

                    // Selects the item matching the device's current codec ignoring case; with
                    // several matches the last one wins, and with none index 0 is selected.
                    foreach (string item in cbCodec[i].Items)
                    {
                        if (specData.strCurCodec[i].ToUpper().Equals(item.ToUpper()))
                        {
                            nSelectIndex = nIndex;
                        }
                        nIndex++;
                    }
                    cbCodec[i].SelectedIndex = nSelectIndex;
                    nIndex = 0;
                    nSelectIndex = 0;

                    //Size
                    foreach (string ourSize in specData.arrSize[i])
                    {
                        if (!m_arrSize[i].Contains(ourSize))
                        {
                            m_arrSize[i].Add(ourSize);
                        }
                    }
                    m_arrSize[i].Sort();
                    cbSize[i].Items.Clear();

                    foreach (var item in m_arrSize[i])
                    {
                        cbSize[i].Items.Add(item);
                        if (specData.strCurSize[i].ToUpper().Equals(item.ToUpper()))
                        {
                            nSelectIndex = nIndex;
                        }
                        nIndex++;
                    }
                    cbSize[i].SelectedIndex = nSelectIndex;
                    nSelectIndex = 0;

                    //Fps
                    if (nMinFps[i] == 0 || nMinFps[i] > specData.nMinFps[i])
                    {
                        nMinFps[i] = specData.nMinFps[i];
                    }
                    if (nMaxFps[i] == 0 || nMaxFps[i] < specData.nMaxFps[i])
                    {
                        nMaxFps[i] = specData.nMaxFps[i];
                    }

                    // Adds every integer fps in the merged range as an int item, skipping ones
                    // already present, and remembers where the device's current fps sits; if it
                    // lies outside the range, index 0 is selected.
                    for (int nFps = nMinFps[i]; nFps <= nMaxFps[i]; nFps++)
                    {
                        if (!cbFps[i].Items.Contains(nFps))
                        {
                            cbFps[i].Items.Add(nFps);
                        }

                        if (specData.nCurFps[i] == nFps)
                        {
                            nSelectIndex = cbFps[i].Items.IndexOf(nFps);
                        }
                    }

                    cbFps[i].SelectedIndex = nSelectIndex;

                    //Gop
                    if (nMinGop[i] == 0 || nMinGop[i] > specData.nMinGop[i])
                    {
                        nMinGop[i] = specData.nMinGop[i];
                    }
                    if (nMaxGop[i] == 0 || nMaxGop[i] < specData.nMaxGop[i])
                    {
                        nMaxGop[i] = specData.nMaxGop[i];
                    }
                    // Gop is a free text box: only the shown range is merged, and each device's
                    // current value overwrites what the previous device wrote.
                    tbGob[i].Text = specData.nCurGop[i].ToString();
                    cbGopRange[i].Text = string.Format("[{0} - {1}]", nMinGop[i], nMaxGop[i]);
                    nSelectIndex = 0;

                    //BitrateControl
                    foreach (string strBitrateControl in specData.arrBitrateCon[i])
                    {
                        if (!cbBitratecon[i].Items.Contains(strBitrateControl))
                        {
                            cbBitratecon[i].Items.Add(strBitrateControl);
                        }

                        if (specData.strCurBitratecon[i].ToUpper().Equals(strBitrateControl.ToUpper()))
                        {
                            nSelectIndex = cbBitratecon[i].Items.IndexOf(strBitrateControl);
                        }
                    }
                    cbBitratecon[i].SelectedIndex = nSelectIndex;

                    //AverageBitrate
                    if (nMinAverageBitrate[i] == 0 || nMinAverageBitrate[i] > specData.nMinAvarageBitrate[i])
                    {
                        nMinAverageBitrate[i] = specData.nMinAvarageBitrate[i];
                    }
                    if (nMaxAverageBitrate[i] == 0 || nMaxAverageBitrate[i] < specData.nMaxAvarageBitrate[i])
                    {
                        nMaxAverageBitrate[i] = specData.nMaxAvarageBitrate[i];
                    }

                    tbAverageBitrate[i].Text = specData.nCurAvarageBitrate[i].ToString();
                    cbAverageBitrateRange[i].Text = string.Format("[{0}-{1}]", nMinAverageBitrate[i], nMaxAverageBitrate[i]);

                }

                // A null or empty audio setting disables the audio controls; otherwise Enable is
                // added before Disable, and this method, the confirm handler and SetDeviceAudio
                // all treat index 0 as Enable.
                if (!String.IsNullOrEmpty(specData.strAudioEnable))
                {
                    if (!cbAudioIsUse.Items.Contains("Enable"))
                        cbAudioIsUse.Items.Add("Enable");

                    if (!cbAudioIsUse.Items.Contains("Disable"))
                        cbAudioIsUse.Items.Add("Disable");


                    // Only the exact text Enable selects index 0; any other non-empty value
                    // selects Disable.
                    if (specData.strAudioEnable.Equals("Enable"))
                        cbAudioIsUse.SelectedIndex = 0;
                    else
                        cbAudioIsUse.SelectedIndex = 1;


                    // Volumes and their ranges are not merged, so the last device processed that
                    // has audio settings decides what is shown.
                    cbMicVol.Text = specData.nCurMicVol.ToString();
                    cbMicVolRange.Text = string.Format("[{0} - {1}]", specData.nMinMicVol, specData.nMaxMicVol);
                    cbSpeakerVol.Text = specData.nCurSpeakerVol.ToString();
                    cbSpeakerRange.Text = string.Format("[{0} - {1}]", specData.nMinSpeakerVol, specData.nMaxSpeakerVol);

                }
                else
                {
                    cbAudioIsUse.IsEnabled = false;
                    cbMicVol.IsEnabled = false;
                    cbSpeakerVol.IsEnabled = false;
                }

                this.UpdateLayout();
            }));
        }

        public void SetConfirmButton(bool bEnable)
        {
            btn_Corfirm.IsEnabled = bEnable;
        }


        /// <summary>
        /// Confirm is disabled first, and nothing in this handler enables it again; each control's
        /// text is copied into the snapshot fields before any device is processed.
        /// </summary>
        private void Btn_SetupConfirm(object sender, RoutedEventArgs e)
        {
            btn_Corfirm.IsEnabled = false;

            strCodec0 = cbCodec0.Text;
            strCodec1 = cbCodec1.Text;
            strCodec2 = cbCodec2.Text;

            strSize0 = cbSize0.Text;
            strSize1 = cbSize1.Text;
            strSize2 = cbSize2.Text;

            strFPS0 = cbFps0.Text;
            strFPS1 = cbFps1.Text;
            strFPS2 = cbFps2.Text;

            strGop0 = cbGop0.Text;
            strGop1 = cbGop1.Text;
            strGop2 = cbGop2.Text;

            strBitrateControl0 = cbBitrateControl0.Text;
            strBitrateControl1 = cbBitrateControl1.Text;
            strBitrateControl2 = cbBitrateControl2.Text;

            strAverageBitrate0 = cbAverageBitrate0.Text;
            strAverageBitrate1 = cbAverageBitrate1.Text;
            strAverageBitrate2 = cbAverageBitrate2.Text;


            nAudioIsUse = cbAudioIsUse.SelectedIndex;
            // Volume text that does not parse keeps the previous value, which starts at 0; the
            // result is then clamped, so 150 becomes 100 and -5 becomes 0.
            if (int.TryParse(cbMicVol.Text, out int nMicVol))
                nInAudioVol = nMicVol;
            if (int.TryParse(cbSpeakerVol.Text, out int nSpeakerVol))
                nOutAudioVol = nSpeakerVol;

            if (nInAudioVol < 0)
                nInAudioVol = 0;
            if (nInAudioVol > 100)
                nInAudioVol = 100;
            if (nOutAudioVol < 0)
                nOutAudioVol = 0;
            if (nOutAudioVol > 100)
                nOutAudioVol = 100;

            // A device failing the spec check has already been given a done message by
            // CheckSpecOut; a device shown as Not Connected is marked done with Pass and gets no
            // request.
            foreach (LIST_DEVICEINFO deviceinfo in m_arrCheckedList)
            {
                if (CheckSpecOut(deviceinfo)) continue;


                // The row must exist; SetDeviceList creates one for each device in this list, and
                // among the texts this class sets, only Not Connected contains Not.
                if (arrDeviceList.Find(x => x.DeviceIP.Equals(deviceinfo.IPADDR)).CheckConnection.Contains("Not"))
                {
                    SendMessage(deviceinfo.IPADDR, "Pass", true);
                    continue;
                }

                // Step1 login
                TimeSpan t = (DateTime.UtcNow - new DateTime(1970, 1, 1));
                JObject json_Login = new JObject();
                json_Login.Add("userid", mainWindow.GetAccountID(deviceinfo));
                json_Login.Add("passwd", mainWindow.GetAccountPass(deviceinfo));
                json_Login.Add("timestamp", (long)t.TotalSeconds * 1000);

                JObject jsonLogin = new JObject();
                jsonLogin.Add("login", json_Login);

                // The row shows Setting up... but is not marked done; a later SendMessage with
                // IsDone true must finish it before OK can be enabled.
                SetStatus(deviceinfo.IPADDR, "Setting up...");

                string strTempIp = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_SETUP_STEP1_LOGIN, strTempIp, "",
                    mainWindow.GetAccountID(deviceinfo), mainWindow.GetAccountPass(deviceinfo), HTTP_TYPE.POST, jsonLogin.ToString(), "");
            }
        }

        /// <summary>
        /// Checks the confirmed values against this device's own spec, not the merged ranges shown,
        /// so a value valid for one device can fail another: with merged fps 1 to 30 and this
        /// device at 5 to 25, choosing 30 fails here. The first failing field is reported through
        /// SendMessage, marking the row done, and true is returned; false means all three tracks
        /// pass every check.
        /// </summary>
        bool CheckSpecOut(LIST_DEVICEINFO deviceinfo)
        {
            DEVICE_SETUPSPEC specData = deviceinfo.SetupSpec;

            string[] strCodecs = { strCodec0, strCodec1, strCodec2 };
            for (int i = 0; i < 3; i++)
            {
                // Codec and size matches are exact and case-sensitive, unlike the selection in
                // UpdateSetupControl; None in any letter case passes for every track.
                if (!specData.arrCodec[i].Exists(x => x.Equals(strCodecs[i])) && !strCodecs[i].ToUpper().Equals("NONE"))
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in Codec specification[{0}]", strCodecs[i]), true);
                    return true;
                }
            }

            string[] strSizes = { strSize0, strSize1, strSize2 };
            for (int i = 0; i < 3; i++)
            {
                if (!specData.arrSize[i].Exists(x => x.Equals(strSizes[i])))
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in Size specification[{0}]", strSizes[i]), true);
                    return true;
                }
            }

            string[] strFpss = { strFPS0, strFPS1, strFPS2 };
            for (int i = 0; i < 3; i++)
            {
                // Bounds are inclusive, and text that is not an integer fails.
                if (!int.TryParse(strFpss[i], out int nFps) || (specData.nMinFps[i] > nFps) || (specData.nMaxFps[i] < nFps))
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in Fps specification[{0}]", strFpss[i]), true);
                    return true;
                }
            }

            string[] strGops = { strGop0, strGop1, strGop2 };
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(strGops[i], out int nGop) || specData.nMinGop[i] > nGop || specData.nMaxGop[i] < nGop)
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in Gop specification[{0}]", strGops[i]), true);
                    return true;
                }
            }

            string[] arrBitrateCons = { strBitrateControl0, strBitrateControl1, strBitrateControl2 };
            for (int i = 0; i < 3; i++)
            {
                if (!specData.arrBitrateCon[i].Exists(x => x.Equals(arrBitrateCons[i])))
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in BitrateControl specification[{0}]", arrBitrateCons[i]), true);
                    return true;
                }
            }

            string[] strAverageBitrates = { strAverageBitrate0, strAverageBitrate1, strAverageBitrate2 };
            for (int i = 0; i < 3; i++)
            {
                if (!int.TryParse(strAverageBitrates[i], out int nAverageBitrate) || (specData.nMinAvarageBitrate[i] > nAverageBitrate) || (specData.nMaxAvarageBitrate[i] < nAverageBitrate))
                {
                    SendMessage(deviceinfo.IPADDR, string.Format("Not in Gop AvarageBitrate[{0}]", strAverageBitrates[i]), true);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Starts one thread per device and blocks until all have returned, so it must not run on
        /// the UI thread; Window_Loaded calls it from its own thread. Afterwards Confirm is enabled
        /// and the controls are filled on the UI thread.
        /// </summary>
        public void GetMultiSettingInfoThreadRun(List<LIST_DEVICEINFO> arrCheckedList)
        {
            var threads = new List<Thread>();

            foreach (LIST_DEVICEINFO deviceInfo in arrCheckedList)
            {
                // deviceInfo is a foreach variable, so each lambda captures its own device.
                var thread = new Thread(() => SettingInfoThreadRun(deviceInfo));
                thread.Start();
                threads.Add(thread);
            }

            threads.ForEach(p => p.Join());

            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                btn_Corfirm.IsEnabled = true;
                SetUpdateSettingInfo();
            }));
        }


        public void SettingInfoThreadRun(LIST_DEVICEINFO deviceInfo)
        {
            // When CheckCapacity returns false an error is logged for the device and no request is
            // sent.
            if (!CheckCapacity())
            {
                string strLog = string.Format("These settings are not supported for [{0}].", deviceInfo.IPADDR);
                mainWindow.LogView(LOGLEVEL.ERROR, "SETTING", deviceInfo.IPADDR, strLog);
            }
            else
            {
                string strTempIp = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.GET_CAPABILITY_Multi, strTempIp, "",
                    mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.GET, "", "");
            }
        }

        public bool CheckCapacity()
        {
            return true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs the loading on a separate thread so the window stays responsive while
            // GetMultiSettingInfoThreadRun waits for every device.
            Thread thread = new Thread(() => GetMultiSettingInfoThreadRun(m_arrCheckedList));
            thread.Start();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left click anywhere on the window starts dragging it.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void Btn_SetupOk(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }

        /// <summary>
        /// Writes the confirmed values into the device's stored setup JSON in place, since
        /// setupData is the same object, then posts that whole JSON with the login session ID; the
        /// snapshot fields must already be filled by Btn_SetupConfirm.
        /// </summary>
        public void DeviceSetup(LIST_DEVICEINFO deviceinfo)
        {
            JObject setupData = deviceinfo.json_DeviceFromWebSetupData;

            string[] strTrackValues = { "main", "second", "third" };
            string[] strCodecs = { strCodec0, strCodec1, strCodec2 };
            string[] strSizes = { strSize0, strSize1, strSize2 };
            string[] strFPSes = { strFPS0, strFPS1, strFPS2 };
            string[] strGoPs = { strGop0, strGop1, strGop2 };
            string[] strBitrateControls = { strBitrateControl0, strBitrateControl1, strBitrateControl2 };
            string[] strAverageBitrates = { strAverageBitrate0, strAverageBitrate1, strAverageBitrate2 };

            int nCodecValue = 0;
            for (int i = 0; i < 3; i++)
            {
                // Tracks missing from the device's JSON are skipped rather than created.
                if (setupData[strTrackValues[i]] != null)
                {
                    #region CODEC 
                    // Codec names map to device codes ignoring case: H265 to 3, H264 to 1, MJPEG
                    // to 2, None to 0, and any other name to 1.
                    if (strCodecs[i].ToUpper().Equals("H265"))
                    {
                        nCodecValue = 3;
                    }
                    else if (strCodecs[i].ToUpper().Equals("H264"))
                    {
                        nCodecValue = 1;
                    }
                    else if (strCodecs[i].ToUpper().Equals("MJPEG"))
                    {
                        nCodecValue = 2;
                    }
                    else if (strCodecs[i].ToUpper().Equals("NONE"))
                    {
                        nCodecValue = 0;
                    }
                    else
                    {
                        nCodecValue = 1;
                    }

                    setupData[strTrackValues[i]]["codec"] = nCodecValue;
                    #endregion

                    setupData[strTrackValues[i]]["size"] = strSizes[i];
                    // Convert.ToInt32 throws on non-numeric text, so these fields must have passed
                    // CheckSpecOut first.
                    setupData[strTrackValues[i]]["fps"] = Convert.ToInt32(strFPSes[i]);
                    setupData[strTrackValues[i]]["gop"] = Convert.ToInt32(strGoPs[i]);
                    setupData[strTrackValues[i]]["rate_control"] = strBitrateControls[i];
                    setupData[strTrackValues[i]]["bitrate"] = Convert.ToInt32(strAverageBitrates[i]);

                }
            }

            string strTempIp = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_SETUP_STEP3_SETSETUP, strTempIp, "",
                mainWindow.GetAccountID(deviceinfo), mainWindow.GetAccountPass(deviceinfo), HTTP_TYPE.POST, deviceinfo.json_DeviceFromWebSetupData.ToString(), deviceinfo.strLoginISESSIONID);
        }
        /// <summary>
        /// Edits the stored audio JSON in place: index 0 becomes enable 1, and any other index,
        /// including -1 for no selection, becomes 0. The clamped volumes are written unchanged and
        /// the JSON is posted with the session ID.
        /// </summary>
        public void SetDeviceAudio(LIST_DEVICEINFO deviceinfo)
        {
            JObject audioData = deviceinfo.json_DeviceFromWebAudioData;
            if (nAudioIsUse == 0)
                audioData["enable"] = 1;
            else
                audioData["enable"] = 0;

            audioData["in_volume"] = nInAudioVol;
            audioData["out_volume"] = nOutAudioVol;

            string strTempIp = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_SETUP_STEP3_SETAUDIO, strTempIp, "",
                mainWindow.GetAccountID(deviceinfo), mainWindow.GetAccountPass(deviceinfo), HTTP_TYPE.POST, deviceinfo.json_DeviceFromWebAudioData.ToString(), deviceinfo.strLoginISESSIONID);
        }

        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            // Queued to the dispatcher, so it can be called from any thread; every row with the
            // matching IP gets the message, and IsDone true marks it finished, with no way here to
            // clear that flag.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool isFinished = true;
                foreach (DeviceData item in arrDeviceList)
                {
                    if (item.DeviceIP.Equals(strIP))
                    {
                        item.UpdateState = strMessage;
                        if(IsDone)
                            item.bDone = true;
                    }
                    // Checked for every row, so a single row still in progress keeps OK disabled.
                    if (!item.bDone) isFinished = false;
                }

                if(isFinished)
                    btn_OK.IsEnabled = true;

                FwUpdateList.Items.Refresh();
            }));


        }
    }
}
