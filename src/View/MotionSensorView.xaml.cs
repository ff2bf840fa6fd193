/*
 * Edits motion-detection settings for four areas on camera devices. SetSelectedDevice clears the
 * area checkboxes and, for a camera, posts a login request. SetControl fills the controls from the
 * JSON held in json_DeviceFromWebMotionSensor. The two buttons copy the control state into
 * per-area arrays through SetControlData and open a modal CommonStatusView for the chosen devices.
 * DeviceSetup rewrites that JSON from the same arrays and posts it with the stored session ID, so
 * SetControlData must run before DeviceSetup reads them. SendMessage passes status lines to the
 * dialog while it is open.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace DeviceManager.View
{
    /// <summary>
    /// Interaction logic for motionsensorview.xaml
    /// </summary>
    public partial class MotionSensorView : UserControl
    {
        private MainWindow mainWindow;
        private LIST_DEVICEINFO m_selectedDeviceinfo;
        private CommonStatusView m_commonStatusView;
        /// <summary>
        /// Per-area flags, where index 0 to 3 is area 1 to 4. SetControlData copies them from the
        /// checkboxes and DeviceSetup reads them; DeviceSetup changes only the areas whose
        /// bIsSetArea entry is true.
        /// </summary>
        private bool[] bIsSetArea = new bool[4];
        private bool[] bSelectAllArea = new bool[4];
        private bool[] bDeselectAllArea = new bool[4];
        /// <summary>
        /// Sensitivity per area. SetControlData resets each entry to 15 and then overwrites it from
        /// the combo boxes, so the 15 only lasts until that copy.
        /// </summary>
        private int[]nSenseDayArea = { 15, 15, 15, 15 };
        private int[] nSenseNightArea = { 15, 15, 15, 15 };
        public MotionSensorView(MainWindow _mainWindow)
        {
            // Sensitivity choices run from 1 to 30. All eight combo boxes share one list, so
            // SelectedIndex 0 selects the value 1.
            List<int> nSenseList = new List<int>();
            for (int i = 1; i <= 30; i++)
            {
                nSenseList.Add(i);
            }
            mainWindow = _mainWindow;
            // InitializeComponent creates the named controls, so it has to run before any combo
            // box is touched.
            InitializeComponent();
            cb_Area1sensorDay.ItemsSource = nSenseList;
            cb_Area1sensorDay.SelectedIndex = 0;
            cb_Area2sensorDay.ItemsSource = nSenseList;
            cb_Area2sensorDay.SelectedIndex = 0;
            cb_Area3sensorDay.ItemsSource = nSenseList;
            cb_Area3sensorDay.SelectedIndex = 0;
            cb_Area4sensorDay.ItemsSource = nSenseList;
            cb_Area4sensorDay.SelectedIndex = 0;

            cb_Area1sensorNight.ItemsSource = nSenseList;
            cb_Area1sensorNight.SelectedIndex = 0;
            cb_Area2sensorNight.ItemsSource = nSenseList;
            cb_Area2sensorNight.SelectedIndex = 0;
            cb_Area3sensorNight.ItemsSource = nSenseList;
            cb_Area3sensorNight.SelectedIndex = 0;
            cb_Area4sensorNight.ItemsSource = nSenseList;
            cb_Area4sensorNight.SelectedIndex = 0;
        }
        
        /// <summary>
        /// All twelve checkboxes are cleared whatever the input. A null selection returns before
        /// m_selectedDeviceinfo is reset, so the previous device stays selected.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            ckb_Area1IsSet.IsChecked = false;
            ckb_Area2IsSet.IsChecked = false;
            ckb_Area3IsSet.IsChecked = false;
            ckb_Area4IsSet.IsChecked = false;
            ckb_Area1SelectAll.IsChecked = false;
            ckb_Area2SelectAll.IsChecked = false;
            ckb_Area3SelectAll.IsChecked = false;
            ckb_Area4SelectAll.IsChecked = false;
            ckb_Area1DeselectAll.IsChecked = false;
            ckb_Area2DeselectAll.IsChecked = false;
            ckb_Area3DeselectAll.IsChecked = false;
            ckb_Area4DeselectAll.IsChecked = false;

            if (selectedDeviceinfo == null)
            {
                return;
            }
            // This is cleared before the type check. A non-camera device, or one with no vend
            // data, leaves no selection, and Btn_Single_motionSensor then shows "No item
            // selected."
            m_selectedDeviceinfo = null;
            if (selectedDeviceinfo.mDeviceData.vend == null || selectedDeviceinfo.mDeviceData.vend[2] != (byte)Define.DEVICE_TYPE.CAMERA)
                return;
            m_selectedDeviceinfo = selectedDeviceinfo;
            // This is the time in milliseconds since the Unix epoch. The long cast applies before
            // the multiply, so fractional seconds are dropped: a TotalSeconds of 100.9 gives 100 *
            // 1000 = 100000.
            TimeSpan span = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            var json_login = new JObject();
            json_login.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
            json_login.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
            json_login.Add("timestamp", (long)span.TotalSeconds * 1000);
            
            var json_send = new JObject();
            json_send.Add("login", json_login);
            string strPath = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
            
            // Posts the login JSON as the body with an empty string as the last argument, where
            // DeviceSetup passes the stored session ID.
            HttpConnector.HttpDeviceInfo(
                HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN, 
                strPath, "",
                mainWindow.GetAccountID(m_selectedDeviceinfo),
                mainWindow.GetAccountPass(m_selectedDeviceinfo),
                HTTP_TYPE.POST,
                json_send.ToString(), string.Empty); 

        }
        public void SetControl(LIST_DEVICEINFO deviceinfo)
        {
            
            // BeginInvoke queues the update on the UI thread because it touches controls, so
            // callers on other threads do not block and the controls change later.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                var json_send = deviceinfo.json_DeviceFromWebMotionSensor;
                if (json_send == null)
                    return;
                try
                {
                    // A motion string with no '0' checks Select All, and one with no '1' checks
                    // Deselect All. For example, "111" checks Select All, "000" checks Deselect
                    // All, and "101" checks neither. An empty string contains neither digit, so
                    // both get checked. Nothing here unchecks a box.
                    string strMotion0 = json_send["area"]["motion0"].ToString();
                    if (!strMotion0.Contains("0"))
                        ckb_Area1SelectAll.IsChecked = true;
                    if (!strMotion0.Contains("1"))
                        ckb_Area1DeselectAll.IsChecked = true;
                    // ToObject<int> yields an int, which matches the int items of the shared
                    // sensitivity list.
                    cb_Area1sensorDay.SelectedItem = json_send["sense"]["day0"].ToObject<int>();
                    cb_Area1sensorNight.SelectedItem = json_send["sense"]["night0"].ToObject<int>();

                    string strMotion1 = json_send["area"]["motion1"].ToString();
                    if (!strMotion1.Contains("0"))
                        ckb_Area2SelectAll.IsChecked = true;
                    if (!strMotion1.Contains("1"))
                        ckb_Area2DeselectAll.IsChecked = true;
                    cb_Area2sensorDay.SelectedItem = json_send["sense"]["day1"].ToObject<int>();
                    cb_Area2sensorNight.SelectedItem = json_send["sense"]["night1"].ToObject<int>();

                    string strMotion2 = json_send["area"]["motion2"].ToString();
                    if (!strMotion2.Contains("0"))
                        ckb_Area3SelectAll.IsChecked = true;
                    if (!strMotion2.Contains("1"))
                        ckb_Area3DeselectAll.IsChecked = true;
                    cb_Area3sensorDay.SelectedItem = json_send["sense"]["day2"].ToObject<int>();
                    cb_Area3sensorNight.SelectedItem = json_send["sense"]["night2"].ToObject<int>();

                    string strMotion3 = json_send["area"]["motion3"].ToString();
                    if (!strMotion3.Contains("0"))
                        ckb_Area4SelectAll.IsChecked = true;
                    if (!strMotion3.Contains("1"))
                        ckb_Area4DeselectAll.IsChecked = true;
                    cb_Area4sensorDay.SelectedItem = json_send["sense"]["day3"].ToObject<int>();
                    cb_Area4sensorNight.SelectedItem = json_send["sense"]["night3"].ToObject<int>();


                } 
                catch (Exception ex)
                {
                    // A missing key or a failed conversion ends up here. Controls set before the
                    // failure keep their new values, so an area can be partly updated.
                    mainWindow.LogView(LOGLEVEL.ERROR, "MOTIONSENSOR", deviceinfo.IPADDR, "The json data received is invalid.");
                }
                
            }));
        }
        /// <summary>
        /// The device's JSON is modified in place and then posted. If it is null, indexing it
        /// throws inside the try, and the failure is reported through SendMessage.
        /// </summary>
        public void DeviceSetup(LIST_DEVICEINFO deviceinfo)
        {
            
            var json_send = deviceinfo.json_DeviceFromWebMotionSensor;
            try
            {
                for (int nIndex = 0; nIndex < 4; nIndex++)
                {
                    if(bIsSetArea[nIndex])
                    {
                        // The day and night sensitivities are written as numbers into the sense
                        // object under keys such as day0 and night0.
                        json_send["sense"][string.Format("day{0}", nIndex)] = nSenseDayArea[nIndex];
                        json_send["sense"][string.Format("night{0}", nIndex)] = nSenseNightArea[nIndex];
                        // Select All runs before Deselect All. When both are set, Deselect All
                        // wins: "1010" becomes "1111" and then "0000".
                        if (bSelectAllArea[nIndex])
                        {
                            string str = json_send["area"][string.Format("motion{0}", nIndex)].ToString().Replace("0", "1");
                            json_send["area"][string.Format("motion{0}", nIndex)] = str;
                        }
                        if (bDeselectAllArea[nIndex])
                        {
                            string str = json_send["area"][string.Format("motion{0}", nIndex)].ToString().Replace("1", "0");
                            json_send["area"][string.Format("motion{0}", nIndex)] = str;
                        }
                    }
                }
            }catch(Exception ex)
            {
                // The status dialog is marked done with a failure message, and nothing is posted
                // for this device.
                SendMessage(deviceinfo.IPADDR, "FAIL : The json data received is invalid.", true);
                return;
            }
            string strPath = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
            
            // Posts the whole modified JSON, authenticated by the strLoginISESSIONID stored on the
            // device info.
            HttpConnector.HttpDeviceInfo(
                HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP3_SET,
                strPath, "",
                mainWindow.GetAccountID(deviceinfo),
                mainWindow.GetAccountPass(deviceinfo),
                HTTP_TYPE.POST,
                deviceinfo.json_DeviceFromWebMotionSensor.ToString(),
                deviceinfo.strLoginISESSIONID);
            
        }

        /// <summary>
        /// Takes a snapshot of the UI into the shared arrays. int.Parse runs on
        /// SelectedItem.ToString(), so a combo box with no selection throws here.
        /// </summary>
        private void SetControlData()
        {
            for (int nIndex = 0; nIndex < 4; nIndex++)
            {
                bIsSetArea[nIndex] = false;
                bSelectAllArea[nIndex] = false;
                bDeselectAllArea[nIndex] = false;
                nSenseDayArea[nIndex] = 15;
                nSenseNightArea[nIndex] = 15;
            }
            if (ckb_Area1IsSet.IsChecked == true)
                bIsSetArea[0] = true;
            if (ckb_Area2IsSet.IsChecked == true)
                bIsSetArea[1] = true;
            if (ckb_Area3IsSet.IsChecked == true)
                bIsSetArea[2] = true;
            if (ckb_Area4IsSet.IsChecked == true)
                bIsSetArea[3] = true;

            if (ckb_Area1SelectAll.IsChecked == true)
                bSelectAllArea[0] = true;
            if (ckb_Area2SelectAll.IsChecked == true)
                bSelectAllArea[1] = true;
            if (ckb_Area3SelectAll.IsChecked == true)
                bSelectAllArea[2] = true;
            if (ckb_Area4SelectAll.IsChecked == true)
                bSelectAllArea[3] = true;

            if (ckb_Area1DeselectAll.IsChecked == true)
                bDeselectAllArea[0] = true;
            if (ckb_Area2DeselectAll.IsChecked == true)
                bDeselectAllArea[1] = true;
            if (ckb_Area3DeselectAll.IsChecked == true)
                bDeselectAllArea[2] = true;
            if (ckb_Area4DeselectAll.IsChecked == true)
                bDeselectAllArea[3] = true;

            nSenseDayArea[0] = int.Parse(cb_Area1sensorDay.SelectedItem.ToString());
            nSenseNightArea[0] = int.Parse(cb_Area1sensorNight.SelectedItem.ToString());
            nSenseDayArea[1] = int.Parse(cb_Area2sensorDay.SelectedItem.ToString());
            nSenseNightArea[1] = int.Parse(cb_Area2sensorNight.SelectedItem.ToString());
            nSenseDayArea[2] = int.Parse(cb_Area3sensorDay.SelectedItem.ToString());
            nSenseNightArea[2] = int.Parse(cb_Area3sensorNight.SelectedItem.ToString());
            nSenseDayArea[3] = int.Parse(cb_Area4sensorDay.SelectedItem.ToString());
            nSenseNightArea[3] = int.Parse(cb_Area4sensorNight.SelectedItem.ToString());
        }
        /// <summary>
        /// The control state is captured before the checked list is examined. ShowDialog blocks, so
        /// m_commonStatusView is only non-null while the dialog is open.
        /// </summary>
        private void Btn_Multi_MotionSensor(object sender, RoutedEventArgs e)
        {
            SetControlData();
            var list = mainWindow.GetCheckedDevice();
            if (list.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }
            MessageBoxResult result = MessageBox.Show("Do you really want to do Motion Sensor?", "Message", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
                return;
            // The dialog starts from the login step meant for setting, and SendMessage reports
            // progress into this same dialog.
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET, mainWindow);
            m_commonStatusView.SetDeviceList(list);
            m_commonStatusView.ShowDialog();
            m_commonStatusView = null;
        }

        /// <summary>
        /// Handles the currently selected device only. The one-item list is filled after the user
        /// confirms, and it reuses the same dialog flow as the multi-device button.
        /// </summary>
        private void Btn_Single_motionSensor(object sender, RoutedEventArgs e)
        {
            SetControlData();
            List<LIST_DEVICEINFO> list = new List<LIST_DEVICEINFO>();
            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }
            MessageBoxResult result = MessageBox.Show($"Are you sure you want to do the  Motion Sensor of {m_selectedDeviceinfo.IPADDR}?", "Message", MessageBoxButton.YesNo);

            if (result == MessageBoxResult.No)
                return;
            list.Add(m_selectedDeviceinfo);
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_MOSTIONSENSOR_STEP1_LOGIN_FORSET, mainWindow);
            m_commonStatusView.SetDeviceList(list);
            m_commonStatusView.ShowDialog();
            m_commonStatusView = null;

        }
        public void SendMessage(string strIP, string strMessage, bool bIsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Messages are dropped when no dialog exists or it is not loaded, for example once
                // ShowDialog has returned and the reference has been cleared.
                if (m_commonStatusView != null && m_commonStatusView.IsLoaded)
                {
                    m_commonStatusView.SetStatus(strIP, strMessage, bIsDone);
                }
            }));
        }
    }
    /// <summary>
    /// Holds a device IP and an update-state string as two settable properties.
    /// </summary>
    class FwDeviceData
    {
        public string DeviceIP { get; set; }
        public string UpdateState { get; set; }

    }
}
