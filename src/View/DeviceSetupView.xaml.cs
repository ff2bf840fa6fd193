/*
 * Shows and edits the setup of a selected camera: three video streams and its audio. Selecting a
 * device empties the form and, for cameras only, sends a capability request over HTTP. SettingInfo
 * parses the device's setup JSON into its SetupSpec, and UpdateSetupControl renders that spec into
 * the combo boxes and text fields. Both queue their work with Dispatcher.BeginInvoke at the same
 * priority, so SettingInfo must be called first for the form to show the parsed values. The setup
 * buttons open a modal SetupStatusView for one device or for the checked devices. While it is
 * open, DeviceSetup, SetDeviceAudio and SendMessage forward progress to it, and after it closes
 * the selected device is queried again.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;

namespace DeviceManager.View
{
    public partial class DeviceSetupView : UserControl
    {
        /// <summary>
        /// Owner window. It supplies a device's account ID and password, and the list of checked
        /// devices for multi-device setup.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Set only when the selected device reports the camera type. For any other device it stays
        /// null, so single-device setup reports that nothing is selected.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo = null;
        /// <summary>
        /// Non-null only while a dialog opened by a click handler is showing, because ShowDialog
        /// blocks until the dialog closes and the field is cleared right after. Forwarded calls
        /// that arrive at other times are dropped.
        /// </summary>
        SetupStatusView setupStatusView = null;

        int nAudioIsUse;
        int nInAudioVol;
        int nOutAudioVol;

        string strCodec0 = "";
        string strCodec1 = "";
        string strCodec2 = "";

        string strSize0 = "";
        string strSize1 = "";
        string strSize2 = "";

        string strFPS0 = "";
        string strFPS1 = "";
        string strFPS2 = "";

        string strGop0 = "";
        string strGop1 = "";
        string strGop2 = "";

        string strBitrateControl0 = "";
        string strBitrateControl1 = "";
        string strBitrateControl2 = "";

        string strAverageBitrate0 = "";
        string strAverageBitrate1 = "";
        string strAverageBitrate2 = "";


        public DeviceSetupView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
            GRSetupControl.IsEnabled = false;
        }
        /// <summary>
        /// Null input is ignored and keeps the previous selection and form. Otherwise the form is
        /// emptied and the selection cleared before the type check, so choosing a non-camera device
        /// leaves an empty form and no selection.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;

            ControlReset();
            m_selectedDeviceinfo = null;

            // The third vendor byte carries the device type. Only a device whose byte equals the
            // camera type gets a capability request.
            if(selectedDeviceinfo.mDeviceData.vend != null && selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                m_selectedDeviceinfo = selectedDeviceinfo;
                // Clearing the spec drops values from an earlier read, so data for this request
                // starts from empty option lists.
                selectedDeviceinfo.SetupSpec.Clear();

                string strUrl = $"{Define.GetHttpType(m_selectedDeviceinfo.nHttpType)}://{m_selectedDeviceinfo.IPADDR}:{m_selectedDeviceinfo.HTTPPort}";

                // Nothing here waits for the reply, so the form stays empty until
                // UpdateSetupControl runs with a filled SetupSpec.
                HttpConnector.HttpDeviceInfo(
                        HTTP_GET_CGI.GET_CAPABILITY,
                        strUrl,
                        "",
                        mainWindow.GetAccountID(selectedDeviceinfo),
                        mainWindow.GetAccountPass(selectedDeviceinfo),
                        HTTP_TYPE.GET,
                        "",
                        ""
                        );
            }
        }

        /// <summary>
        /// Empties the three stream rows and the audio controls. UpdateSetupControl calls this
        /// before refilling, so its Add calls never append to items left from an earlier device.
        /// </summary>
        private void ControlReset()
        {
            // Each group of controls is put in an array of three, so index i addresses stream i.
            // UpdateSetupControl uses the same layout.
            ComboBox[] cbArrCodec = new ComboBox[] { cbCodec0, cbCodec1, cbCodec2 };
            ComboBox[] cbArrSize = new ComboBox[] { cbSize0, cbSize1, cbSize2 };
            ComboBox[] cbArrFps = new ComboBox[] { cbFps0, cbFps1, cbFps2 };
            TextBox[] cbArrGop = new TextBox[] { cbGop0, cbGop1, cbGop2 };
            TextBlock[] cbArrGopRange = new TextBlock[] { cbGopRange0, cbGopRange1, cbGopRange2 };
            ComboBox[] cbArrBitrateControl = new ComboBox[] { cbBitrateControl0, cbBitrateControl1, cbBitrateControl2 };
            TextBox[] cbArrAverageBitrate = new TextBox[] { cbAverageBitrate0, cbAverageBitrate1, cbAverageBitrate2 };
            TextBlock[] cbArrAverageBitrateRange = new TextBlock[] { cbAverageBitrateRange0, cbAverageBitrateRange1, cbAverageBitrateRange2 };

            // 1. Basic.
            for (int i = 0; i < 3; i++)
            {
                cbArrCodec[i].Items.Clear();
                cbArrSize[i].Items.Clear();
                cbArrFps[i].Items.Clear();
                cbArrGop[i].Text = "";
                cbArrGopRange[i].Text = "";
                cbArrBitrateControl[i].Items.Clear();
                cbArrAverageBitrate[i].Text = "";
                cbArrAverageBitrateRange[i].Text = "";
            }

            // 2. Audio.
            cbAudioIsUse.Items.Clear();

            cbMicVol.Text = "";
            cbMicVolRange.Text = "";

            cbSpeakerVol.Text = "";
            cbSpeakerRange.Text = "";
        }

        /// <summary>
        /// Fills deviceinfo.SetupSpec on the UI dispatcher from the JSON in jsonFroemCgiSetupInfo.
        /// No control is touched here, so UpdateSetupControl has to run afterwards to show the
        /// values.
        /// </summary>
        public void SettingInfo(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // The spec is cleared first so the option lists are not duplicated by the Add
                // calls below when the same device is parsed again.
                deviceinfo.SetupSpec.Clear();

                if (deviceinfo == null)
                    return;

                string strKey = "";

                JToken videoValue = deviceinfo.jsonFroemCgiSetupInfo["Video"];

                if(videoValue != null)
                {
                    // Stream i maps to keys with i appended, such as codec0, resolution0, fps0,
                    // gop_size0, bitctrl0 and bitavr0. A stream is read only when its codec key
                    // exists. After that, the other five keys are read without a check, each
                    // expected to hold "value" plus either "options" or "min" and "max".
                    for (int i = 0; i < 3; i++)
                    {
                        strKey = string.Format("codec{0}", i);
                        JToken codecValue = videoValue[strKey];
                        if(codecValue != null)
                        {
                            JToken value = codecValue["value"];

                            // The option list is the property names of the "options" object, in
                            // JSON order. For options {"H264":…, "H265":…}, arrCodec[i] receives
                            // "H264" and then "H265".
                            codecValue["options"].ToObject<JObject>().Properties().Select(p => p.Name).ToList().ForEach(x =>
                            {
                                deviceinfo.SetupSpec.arrCodec[i].Add(x);
                            });

                            deviceinfo.SetupSpec.strCurCodec[i] = value.ToString();

                            strKey = string.Format("resolution{0}", i);
                            JToken resolutionValue = videoValue[strKey];
                            value = resolutionValue["value"];

                            resolutionValue["options"].ToObject<JObject>().Properties().Select(p => p.Name).ToList().ForEach(x =>
                            {
                                deviceinfo.SetupSpec.arrSize[i].Add(x);
                            });

                            deviceinfo.SetupSpec.strCurSize[i] = value.ToString();

                            strKey = string.Format("fps{0}", i);
                            JToken fpsValue = videoValue[strKey];
                            // Numbers are converted through their string form, so a non-numeric
                            // value throws a FormatException inside the dispatcher callback.
                            deviceinfo.SetupSpec.nCurFps[i] = Convert.ToInt32(fpsValue["value"].ToString());
                            deviceinfo.SetupSpec.nMinFps[i] = Convert.ToInt32(fpsValue["min"].ToString());
                            deviceinfo.SetupSpec.nMaxFps[i] = Convert.ToInt32(fpsValue["max"].ToString());

                            strKey = string.Format("gop_size{0}", i);
                            JToken gopValue = videoValue[strKey];
                            deviceinfo.SetupSpec.nCurGop[i] = Convert.ToInt32(gopValue["value"].ToString());
                            deviceinfo.SetupSpec.nMinGop[i] = Convert.ToInt32(gopValue["min"].ToString());
                            deviceinfo.SetupSpec.nMaxGop[i] = Convert.ToInt32(gopValue["max"].ToString());

                            strKey = string.Format("bitctrl{0}", i);
                            JToken bitctrlValue = videoValue[strKey];
                            value = bitctrlValue["value"];

                            bitctrlValue["options"].ToObject<JObject>().Properties().Select(p => p.Name).ToList().ForEach(x =>
                            {
                                deviceinfo.SetupSpec.arrBitrateCon[i].Add(x);
                            });

                            deviceinfo.SetupSpec.strCurBitratecon[i] = value.ToString();

                            strKey = string.Format("bitavr{0}", i);
                            JToken bitavrValue = videoValue[strKey];
                            // The current value is stored as given. Nothing here checks that it
                            // lies between min and max.
                            deviceinfo.SetupSpec.nCurAvarageBitrate[i] = Convert.ToInt32(bitavrValue["value"].ToString());
                            deviceinfo.SetupSpec.nMinAvarageBitrate[i] = Convert.ToInt32(bitavrValue["min"].ToString());
                            deviceinfo.SetupSpec.nMaxAvarageBitrate[i] = Convert.ToInt32(bitavrValue["max"].ToString());
                        }
                    }
                }
               
                // The Audio section is optional, and each of its three entries is read only if
                // present. A missing key leaves that part of the spec as it was after Clear.
                JToken audioValue = deviceinfo.jsonFroemCgiSetupInfo["Audio"];
                if (audioValue != null)
                {
                    strKey = "audioon";
                    JToken audioItemValue = audioValue[strKey];
                    if (audioItemValue != null)
                    {
                        // Only the exact, case-sensitive string "yes" counts as enabled. Any other
                        // value, "Yes" included, becomes "Disable".
                        if (audioItemValue["value"].ToString().Equals("yes"))
                            deviceinfo.SetupSpec.strAudioEnable = "Enable";
                        else
                            deviceinfo.SetupSpec.strAudioEnable = "Disable";
                    }

                    strKey = "mic_volume";
                    audioItemValue = audioValue[strKey];
                    if (audioItemValue != null)
                    {
                        deviceinfo.SetupSpec.nCurMicVol = Convert.ToInt32(audioItemValue["value"].ToString());
                        deviceinfo.SetupSpec.nMinMicVol = Convert.ToInt32(audioItemValue["min"].ToString());
                        deviceinfo.SetupSpec.nMaxMicVol = Convert.ToInt32(audioItemValue["max"].ToString());
                    }

                    strKey = "spk_volume";
                    audioItemValue = audioValue[strKey];
                    if (audioItemValue != null)
                    {
                        deviceinfo.SetupSpec.nCurSpeakerVol = Convert.ToInt32(audioItemValue["value"].ToString());
                        deviceinfo.SetupSpec.nMinSpeakerVol = Convert.ToInt32(audioItemValue["min"].ToString());
                        deviceinfo.SetupSpec.nMaxSpeakerVol = Convert.ToInt32(audioItemValue["max"].ToString());
                    }
                }

            }));


        }

        /// <summary>
        /// Resets the form and refills it from deviceinfo.SetupSpec on the UI dispatcher. In each
        /// list, the selected item is the one equal to the current value, ignoring case. When
        /// nothing matches, index 0 is selected.
        /// </summary>
        public void UpdateSetupControl(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                ComboBox[] cbArrCodec = new ComboBox[] { cbCodec0, cbCodec1, cbCodec2 };
                ComboBox[] cbArrSize = new ComboBox[] { cbSize0, cbSize1, cbSize2 };
                ComboBox[] cbArrFps = new ComboBox[] { cbFps0, cbFps1, cbFps2 };
                TextBox[] cbArrGop = new TextBox[] { cbGop0, cbGop1, cbGop2 };
                TextBlock[] cbArrGopRange = new TextBlock[] { cbGopRange0, cbGopRange1, cbGopRange2 };
                ComboBox[] cbArrBitrateControl = new ComboBox[] { cbBitrateControl0, cbBitrateControl1, cbBitrateControl2 };
                TextBox[] cbArrAverageBitrate = new TextBox[] { cbAverageBitrate0, cbAverageBitrate1, cbAverageBitrate2 };
                TextBlock[] cbArrAverageBitrateRange = new TextBlock[] { cbAverageBitrateRange0, cbAverageBitrateRange1, cbAverageBitrateRange2 };

                ControlReset();

                DEVICE_SETUPSPEC tempspec = deviceinfo.SetupSpec;

                if (deviceinfo == null)
                    return;
                // 1. Basic.
                cbCodec1.Items.Add("None");
                cbCodec2.Items.Add("None");
                // The "None" entries just added give streams 1 and 2 a leading item, so their
                // device codecs start at index 1 and an unmatched current codec shows "None".
                // Stream 0 has no such entry and falls back to its first codec.
                for (int i = 0; i < 3; i++)
                {
                    int nIndex = 0;
                    int nSelectedIndex = 0;

                    foreach (string strCodec in tempspec.arrCodec[i])
                    {
                        cbArrCodec[i].Items.Add(strCodec);
                    }

                    // The match scans every item, "None" included, and keeps the last hit. For
                    // example, stream 1 with items None, H264, H265 and current value "h265"
                    // selects index 2.
                    foreach (string strCodec in cbArrCodec[i].Items)
                    {
                        if (tempspec.strCurCodec[i].ToUpper().Equals(strCodec.ToUpper()))
                        {
                            nSelectedIndex = nIndex;
                        }
                        nIndex++;
                    }

                    cbArrCodec[i].SelectedIndex = nSelectedIndex;
                    nIndex = 0;
                    nSelectedIndex = 0;

                    // Sizes are added and matched in one pass, with the same last-hit rule and the
                    // same fallback to index 0.
                    foreach (string strSize in tempspec.arrSize[i])
                    {
                        cbArrSize[i].Items.Add(strSize);
                        if (tempspec.strCurSize[i].ToUpper().Equals(strSize.ToUpper()))
                        {
                            nSelectedIndex = nIndex;
                        }
                        nIndex++;
                    }
                    cbArrSize[i].SelectedIndex = nSelectedIndex;
                    nIndex = 0;
                    nSelectedIndex = 0;

                    // The FPS list holds every integer from min to max inclusive. With min 1, max
                    // 30 and current 15, the items are 1 to 30 and index 14 is selected. A current
                    // value outside the range selects index 0, the minimum.
                    for (int j = tempspec.nMinFps[i]; j <= tempspec.nMaxFps[i]; j++)
                    {
                        cbArrFps[i].Items.Add(j);
                        if (tempspec.nCurFps[i] == j)
                        {
                            nSelectedIndex = nIndex;
                        }
                        nIndex++;
                    }

                    cbArrFps[i].SelectedIndex = nSelectedIndex;

                    // GOP is free text. The range label only shows the bounds, and nothing here
                    // checks an entered value against them.
                    cbArrGop[i].Text = tempspec.nCurGop[i].ToString();
                    cbArrGopRange[i].Text = string.Format("[{0} - {1}]", tempspec.nMinGop[i], tempspec.nMaxGop[i]);

                    nIndex = 0;
                    nSelectedIndex = 0;

                    foreach (string strBitratecon in tempspec.arrBitrateCon[i])
                    {
                        cbArrBitrateControl[i].Items.Add(strBitratecon);
                        if (tempspec.strCurBitratecon[i].ToUpper().Equals(strBitratecon.ToUpper()))
                        {
                            nSelectedIndex = nIndex;
                        }
                        nIndex++;
                    }

                    cbArrBitrateControl[i].SelectedIndex = nSelectedIndex;

                    cbArrAverageBitrate[i].Text = tempspec.nCurAvarageBitrate[i].ToString();
                    // This label has no spaces around the dash, unlike the GOP and volume labels.
                    cbArrAverageBitrateRange[i].Text = string.Format("[{0}-{1}]", tempspec.nMinAvarageBitrate[i], tempspec.nMaxAvarageBitrate[i]);
                }

                // 2. Audio.
                if (string.IsNullOrEmpty(tempspec.strAudioEnable) == false)
                {
                    // Audio controls are filled only when strAudioEnable is non-empty, which
                    // SettingInfo sets from the audioon key. Without it, the mic and speaker
                    // volumes stay blank even if their own keys were parsed.
                    cbAudioIsUse.Items.Add("Enable");
                    cbAudioIsUse.Items.Add("Disable");
                    // "Enable" selects index 0 and any other text selects index 1, matching the
                    // order in which the two items were just added.
                    if (tempspec.strAudioEnable.Equals("Enable"))
                    {
                        cbAudioIsUse.SelectedIndex = 0;
                    }
                    else
                    {
                        cbAudioIsUse.SelectedIndex = 1;
                    }

                    cbMicVol.Text = tempspec.nCurMicVol.ToString();
                    cbMicVolRange.Text = string.Format("[{0} - {1}]", tempspec.nMinMicVol, tempspec.nMaxMicVol);

                    cbSpeakerVol.Text = tempspec.nCurSpeakerVol.ToString();
                    cbSpeakerRange.Text = string.Format("[{0} - {1}]", tempspec.nMinSpeakerVol, tempspec.nMaxSpeakerVol);
                }
            }));
        }

        /// <summary>
        /// Forwards to the open setup dialog. It does nothing when no dialog is showing, as do
        /// SetDeviceAudio and SendMessage.
        /// </summary>
        public void DeviceSetup(LIST_DEVICEINFO deviceinfo)
        {
            if (setupStatusView != null)
            {
                setupStatusView.DeviceSetup(deviceinfo);
            }
        }
        public void SetDeviceAudio(LIST_DEVICEINFO deviceinfo)
        {
            if (setupStatusView != null)
            {
                setupStatusView.SetDeviceAudio(deviceinfo);
            }
        }
        /// <summary>
        /// Runs setup for the selected camera alone, as a one-element device list.
        /// </summary>
        private void Click_SingleDeviceSetup(object sender, RoutedEventArgs e)
        {
            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }
            List<LIST_DEVICEINFO> checkedDeviceList = new List<LIST_DEVICEINFO>();

            checkedDeviceList.Add(m_selectedDeviceinfo);

            if (checkedDeviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            setupStatusView = new SetupStatusView();
            setupStatusView.SetDeviceList(checkedDeviceList);

            setupStatusView.Topmost = true;
            // ShowDialog blocks this handler until the dialog closes. For that whole time
            // setupStatusView stays set, so forwarded calls reach the dialog.
            setupStatusView.ShowDialog();

            // Clearing the field stops later forwarded calls from reaching a closed dialog. The
            // SetSelectedDevice call that follows requests the capabilities again, so the form can
            // reflect the settings just applied.
            setupStatusView = null;
            // Refresh
            SetSelectedDevice(m_selectedDeviceinfo);
        }
        /// <summary>
        /// Uses the main window's checked devices rather than the selection. Afterwards the form is
        /// refreshed for the selected camera, and not at all when none is selected, because
        /// SetSelectedDevice ignores null.
        /// </summary>
        private void Click_MultiDeviceSetup(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> checkedDeviceList = mainWindow.GetCheckedDevice();

            if (checkedDeviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            setupStatusView = new SetupStatusView();
            setupStatusView.SetDeviceList(checkedDeviceList);

            setupStatusView.Topmost = true;
            setupStatusView.ShowDialog();

            setupStatusView = null;
            // Refresh
            SetSelectedDevice(m_selectedDeviceinfo);
        }

        /// <summary>
        /// Passes a status message for one IP, with its completion flag, to the open dialog. With
        /// no dialog open the message is lost.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            if (setupStatusView != null)
            {
                setupStatusView.SendMessage(strIP, strMessage, IsDone);
            }
        }
    }
}
