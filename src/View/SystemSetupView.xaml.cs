/*
 * Backs a WPF setup panel that runs maintenance actions (reboot, factory default, system database
 * download and system database upload) on either the device selected in the main window or every
 * device checked there. Reboot and factory-default actions hand a device list to a modal
 * CommonStatusView. Upload hands the list and the chosen .ndb file to a modal SystemDBStatusView.
 * Both dialogs are kept in fields so that the public SendMessage, SendMessage_FactoryD_Rebooting
 * and SettingInfo callbacks can post progress to them through the UI dispatcher. Downloads pick a
 * protocol from the device-type byte: cameras and NVRs get a JSON login request, while AI box and
 * AI bridge devices are fetched synchronously in two GET requests and saved through a file dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using DeviceManager.Interface;
using DeviceManager.Model;
using Microsoft.Win32;
using System.Configuration;
using Newtonsoft.Json.Linq;
using static DeviceManager.Interface.HTTP_GET_CGI;
using System.Windows.Threading;
using System.Security.Cryptography;

namespace DeviceManager.View
{
    /// <summary>
    /// SystemSetupView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SystemSetupView : UserControl
    {
        /// <summary>
        /// Owning window, used to read the checked devices and each device's account ID and
        /// password.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Device used by the single-device buttons; it is set only through SetSelectedDevice and
        /// stays null until then.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo;

        /// <summary>
        /// Latest reboot or factory-default dialog; each button press replaces it, so the status
        /// callbacks below target the most recently opened one.
        /// </summary>
        CommonStatusView m_commonStatusView = null;
        /// <summary>
        /// Latest system database upload dialog, the target of SendMessage.
        /// </summary>
        SystemDBStatusView m_statusView = null;

        /// <summary>
        /// Short name and full path of the .ndb file chosen in Bt_SystemData_FileSelect; both stay
        /// null until a file is picked and keep their value if a later pick is cancelled.
        /// </summary>
        string fileName;
        string fileFullName;
        /// <summary>
        /// Labels are filled from the AIBoxName app setting; a missing setting leaves a gap in the
        /// text, since string.Format prints a null argument as an empty string.
        /// </summary>
        public SystemSetupView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
            tb_suported_device.Text = string.Format("Supported Devices - Camera, {0}, NVR", ConfigurationManager.AppSettings["AIBoxName"]);
            gb_aibox_setup.Header = string.Format("{0} PRODUCTS",ConfigurationManager.AppSettings["AIBoxName"]);
        }

        /// <summary>
        /// Exposes the file chosen for system database upload; this is null until one is picked.
        /// </summary>
        public string GetFileName()
        {
            return fileName;
        }

        public string GetFileFullName()
        {
            return fileFullName;
        }

        /// <summary>
        /// A null argument is ignored, so the previous selection is kept rather than cleared.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (null == selectedDeviceinfo) return;

            m_selectedDeviceinfo = selectedDeviceinfo;
        }
        /// <summary>
        /// Single reboot wraps the selected device in a one-item list and reuses the multi-device
        /// reboot request, so both buttons report through the same dialog path.
        /// </summary>
        private void Btn_Single_Rebooting(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> devlist = new List<LIST_DEVICEINFO>();
            if (null == m_selectedDeviceinfo)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Are you sure you want to Reboot?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return; // Do nothing..            
            }

            devlist.Add(m_selectedDeviceinfo);

            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi,mainWindow);
            m_commonStatusView.SetDeviceList(devlist);
            // ShowDialog blocks until the dialog closes; while it is open, SettingInfo and
            // SendMessage_FactoryD_Rebooting can update it through the dispatcher.
            m_commonStatusView.ShowDialog();
        }

        private void Btn_Multi_Rebooting(object sender, RoutedEventArgs e)
        {
            // Checked devices come from the main window; an empty list stops here before any
            // prompt.
            List<LIST_DEVICEINFO>devlist = mainWindow.GetCheckedDevice();
            if (devlist.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Do you really want to do Rebooting?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return; // Do nothing..            
            }

            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi,mainWindow);
            m_commonStatusView.SetDeviceList(devlist);
            m_commonStatusView.ShowDialog();
        }

        private void Btn_Single_FactoryDefault(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> devlist = new List<LIST_DEVICEINFO>();
            if (null == m_selectedDeviceinfo)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Are you sure you want to Default?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return; // Do nothing..            
            }

            devlist.Add(m_selectedDeviceinfo);
            string netsetYn = "false";
            string staticYn = "false";
            // IsChecked is a nullable bool, so comparing it with true treats an unset checkbox as
            // unchecked; the options reach the dialog as the strings true or false.
            if (true == cb_FactotyDefault_RetsetNetSet.IsChecked)
            {
                netsetYn = "true";
            }

            if (true==cb_FactotyDefault_RetsetStatic.IsChecked)
            {
                staticYn = "true";
            }
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi,mainWindow);
            m_commonStatusView.AIBoxFactiryDefaultOption(netsetYn,staticYn);
            m_commonStatusView.SetDeviceList(devlist);
            m_commonStatusView.ShowDialog();
        }

        /// <summary>
        /// Same flow as the single-device version, but over every checked device, with the same two
        /// reset checkboxes applied to all of them.
        /// </summary>
        private void Btn_Multi_FactoryDefault(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> devlist = mainWindow.GetCheckedDevice();
            if (devlist.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Reset all selected devices to factory default state?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return; // Do nothing..            
            }
            string netsetYn = "false";
            string staticYn = "false";
            if (true == cb_FactotyDefault_RetsetNetSet.IsChecked)
            {
                netsetYn = "true";
            }

            if (true == cb_FactotyDefault_RetsetStatic.IsChecked)
            {
                staticYn = "true";
            }
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi,mainWindow);
            m_commonStatusView.AIBoxFactiryDefaultOption(netsetYn, staticYn);
            m_commonStatusView.SetDeviceList(devlist);
            m_commonStatusView.ShowDialog();
        }

        /// <summary>
        /// Downloads the selected device's system data. The branch is chosen by the device-type
        /// byte at vend[2]. A device whose byte matches none of the three branches gets no request
        /// after the confirmation.
        /// </summary>
        private void Btn_SystemDataDownLoad(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> devlist = new List<LIST_DEVICEINFO>();
            if (null == m_selectedDeviceinfo)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show(string.Format("Download system data for {0}?",m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return; // Do nothing..            
            }

            devlist.Add(m_selectedDeviceinfo);

            // Elapsed time since the Unix epoch in UTC. The cast binds to TotalSeconds before the
            // multiply, so fractional seconds are dropped and the result is whole seconds
            // expressed in milliseconds: 12.9 seconds becomes 12000.
            TimeSpan span = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

            // Camera: a body of the form {login:{userid,passwd,timestamp}} is posted as the first
            // login step, and the method returns without reading any reply here.
            if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.CAMERA)
            {
                JObject data = new JObject();
                data.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                data.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                data.Add("timestamp", (long)span.TotalSeconds*1000);

                JObject jsonData = new JObject();
                jsonData.Add("login", data);

                string strUrl = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_SYSTEM_GETSYSTEMDATA_STEP1_LOGIN, strUrl, "", 
                    mainWindow.GetAccountID(m_selectedDeviceinfo), mainWindow.GetAccountPass(m_selectedDeviceinfo),
                    HTTP_TYPE.POST, jsonData.ToString(),"");
                return;
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.NVR)
            {
                //NVR
                JObject data = new JObject();
                // NVR: the login body is the same, but the time value goes under maxage, the
                // request uses HttpDeviceInfo2, and the device's stored login session ID is passed
                // along.
                data.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                data.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                data.Add("maxage", (long)span.TotalSeconds * 1000);

                JObject jsonData = new JObject();
                jsonData.Add("login", data);

                string strUrl = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                HttpConnector.HttpDeviceInfo2(HTTP_GET_CGI.SET_NVR_SYSTEMDB_EXPORT_LOGIN, strUrl, "",
                    mainWindow.GetAccountID(m_selectedDeviceinfo), mainWindow.GetAccountPass(m_selectedDeviceinfo),
                    HTTP_TYPE.POST, jsonData.ToString(), m_selectedDeviceinfo.strLoginISESSIONID);
                return;
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBOX
                || m_selectedDeviceinfo.mDeviceData.vend[2] == (byte)Define.DEVICE_TYPE.AIBRIDGE)
            {
                // AI box and AI bridge share this branch, which runs synchronously on the UI
                // thread. A first GET asks the device to prepare an export, and a second GET
                // fetches the file that the device names.
                string strResult = "";
                HTTP_GET_CGI reqType = HTTP_GET_CGI.SET_ADBOX_SYSTEMDB_EXPORT_REQUEST;
                // Both device kinds enter this branch by the vend[2] byte, but the bridge request
                // is chosen by comparing DEVICETYPE instead.
                if(m_selectedDeviceinfo.DEVICETYPE==Define.DEVICE_TYPE_AIBRIDGE)
                    reqType = HTTP_GET_CGI.SET_AIBRIDGE_SYSTEMDB_EXPORT_REQUEST;

                // The request path from GetHttpProtocol is joined after a slash here.
                string httpUrl = string.Format("{0}://{1}:{2}/{3}",
                    Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
                    m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort,
                    HttpConnector.GetHttpProtocol(reqType));

                // Uses digest authentication with the device account; the reply text comes back
                // through strResult.
                bool bResult = HttpConnector.HttpInterfaceRun(
                    new HttpSenderModel
                    {
                        type = reqType,
                        strUri = httpUrl,
                        strID = mainWindow.GetAccountID(m_selectedDeviceinfo),
                        strPasswd = mainWindow.GetAccountPass(m_selectedDeviceinfo),
                        httpType = HTTP_TYPE.GET,
                        HeaderTable = null,
                        bySendBuffer = null,
                        httpConType = HTTP_CONTYPE.NON,
                        httpAuth = HTTP_AUTH.DIGEST,
                        strCookie = null
                    }, ref strResult);

                if (!bResult)
                {
                    MessageBox.Show("SystemDB Down Ready Fail!");
                    return;
                }

                // The reply must parse as a JSON object that has a url field; either failure shows
                // a message and stops.
                JObject exportInfo = MainWindow.TryParse(strResult);
                if (null == exportInfo)
                {
                    MessageBox.Show("SystemDB Down Ready Fail - The json data received is invalid.");
                    return;
                }

                JToken data = exportInfo["url"];
                if (null == data)
                {
                    MessageBox.Show("SystemDB Down Ready Fail - There are no Expires,Token of Json data");
                    return;
                }

                byte[] savebuffer=null;
                httpUrl = string.Format("{0}://{1}:{2}{3}",
                    Define.GetHttpType(m_selectedDeviceinfo.nHttpType),
                    m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort,
                    data);

                // The same settings and request type are reused, but this overload returns the raw
                // body bytes in savebuffer.
                if (!HttpConnector.HttpInterfaceRun(
                    new HttpSenderModel
                    {
                        type = reqType,
                        strUri = httpUrl,
                        strID = mainWindow.GetAccountID(m_selectedDeviceinfo),
                        strPasswd = mainWindow.GetAccountPass(m_selectedDeviceinfo),
                        httpType = HTTP_TYPE.GET,
                        HeaderTable = null,
                        bySendBuffer = null,
                        httpConType = HTTP_CONTYPE.NON,
                        httpAuth = HTTP_AUTH.DIGEST,
                        strCookie = null
                    }, ref savebuffer))
                {
                    // On failure the body bytes are decoded as UTF-8 so that the device's error
                    // text appears in the message.
                    MessageBox.Show(string.Format("SystemDB Down Fail! {0}", System.Text.Encoding.UTF8.GetString(savebuffer)));
                    return;
                }

                // The suggested name combines the software version with the local time, giving
                // db_<SWVer>_yyyyMMdd_HHmmss.ndb; cancelling the save dialog discards the
                // downloaded bytes.
                string strSaveFileName = string.Format("db_{0}_{1}.ndb", m_selectedDeviceinfo.SWVer, DateTime.Now.ToString("yyyyMMdd_HHmmss"));

                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "DB file (*.ndb)|*.ndb";
                saveFileDialog.FileName = strSaveFileName;
                if (true == saveFileDialog.ShowDialog())
                {
                    File.WriteAllBytes(saveFileDialog.FileName, savebuffer);
                }
            }
         }

        /// <summary>
        /// Upload needs a file chosen through Bt_SystemData_FileSelect and at least one checked
        /// device; both the full path and the short name are handed to the dialog.
        /// </summary>
        private void Btn_Multi_SystemData(object sender, RoutedEventArgs e)
        {
            if(string.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("No firmware file selected.");
                return;
            }

            List<LIST_DEVICEINFO> devlist = mainWindow.GetCheckedDevice();
            if (devlist.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            m_statusView= new SystemDBStatusView();
            m_statusView.SetFwList(devlist);
            m_statusView.SetFwEtcInfo(fileFullName,fileName);
            m_statusView.ShowDialog();
        }

        /// <summary>
        /// Single upload checks the file first and the selection second, then sends a one-item list
        /// to the same dialog the multi version uses.
        /// </summary>
        private void Btn_Single_SystemData(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("No firmware file selected.");
                return;
            }
            if (null == m_selectedDeviceinfo)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            List<LIST_DEVICEINFO> devlist = new List<LIST_DEVICEINFO>();
            devlist.Add(m_selectedDeviceinfo);
            m_statusView = new SystemDBStatusView();
            m_statusView.SetFwList(devlist);
            m_statusView.SetFwEtcInfo(fileFullName, fileName);
            m_statusView.ShowDialog();
        }

        private void Bt_SystemData_FileSelect(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Title = "SystemDB File Select";
            // The FileName pattern pre-fills the name box, and the filter limits the listing to
            // .ndb files.
            openFileDialog.FileName = "*.ndb";
            openFileDialog.Filter = "SystemDB File (*.ndb) | *.ndb; ";

            if (true == openFileDialog.ShowDialog())
            {
                fileName = openFileDialog.SafeFileName;
                fileFullName = openFileDialog.FileName;
            }

            // This runs even when the dialog is cancelled, so the box keeps showing the previously
            // chosen path, or stays empty if none was ever picked.
            Tb_systemDBFile.Text = fileFullName;
        }

        /// <summary>
        /// Callers may be on any thread; BeginInvoke queues the update to the UI thread and returns
        /// at once. Messages that arrive when no upload dialog exists, or when it is not loaded,
        /// are dropped.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                if (null != m_statusView && m_statusView.IsLoaded)
                {
                    m_statusView.SendMessage(strIP, strMessage, IsDone);
                }

            }));
        }

        /// <summary>
        /// Uses the same marshalling and drop rule as SendMessage, aimed at the reboot and
        /// factory-default dialog.
        /// </summary>
        public void SendMessage_FactoryD_Rebooting(string strIP, string strMessage, bool IsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                if (null != m_commonStatusView && m_commonStatusView.IsLoaded)
                {
                    m_commonStatusView.SetStatus(strIP, strMessage, IsDone);
                }
            }));
        }

        /// <summary>
        /// Turns a device's reply dictionary into a final status line on the reboot or
        /// factory-default dialog; nothing is reported if that dialog was never created.
        /// </summary>
        public void SettingInfo(HTTP_GET_CGI getType, LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(delegate ()
            {
                string strReturnCode = "";
                if (null == m_commonStatusView) return;

                if (getType == SET_CAMERA_REBOOTING || getType== SET_CAMERA_REBOOTING_Multi)
                {
                    // return_code is read as hexadecimal, so 0 or 00 means success and 1A counts
                    // as 26, a failure that is reported with return_message; Convert.ToInt32
                    // throws a FormatException on text that is not hex.
                    if (deviceinfo.mDeviceInfo.TryGetValue("return_code", out strReturnCode))
                    {
                        if (Convert.ToInt32(strReturnCode, 16) == 0)
                        {
                            // STATUS is set only on success; a failure changes only the dialog
                            // text.
                            deviceinfo.STATUS = "Complete";
                            m_commonStatusView.SetStatus(deviceinfo.IPADDR, "Complete", true);
                        }
                        else
                        {
                            string strMsg = "";
                            deviceinfo.mDeviceInfo.TryGetValue("return_message", out strMsg);
                            string strMessage = string.Format("FAIL : {0}", strMsg);
                            m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                        }
                    }

                    // strReturnCode is null here only when return_code was missing, since
                    // TryGetValue leaves the out value at its default; that case is reported as
                    // not connected.
                    if (null == strReturnCode)
                    {
                        string strMessage = "FAIL : Not Connected";
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                        return;
                    }
                }
                else if (getType == SET_CAMERA_FACTORYDEFAOUT || getType == SET_CAMERA_FACTORYDEFAOUT_Multi)
                {
                    // Factory-default replies are judged by the same return_code rule as reboot
                    // replies.
                    if (deviceinfo.mDeviceInfo.TryGetValue("return_code", out strReturnCode))
                    {
                        if (Convert.ToInt32(strReturnCode, 16) == 0)
                        {
                            deviceinfo.STATUS = "Complete";
                            m_commonStatusView.SetStatus(deviceinfo.IPADDR, "Complete", true);
                        }
                        else
                        {
                            string strMsg = "";
                            deviceinfo.mDeviceInfo.TryGetValue("return_message", out strMsg);
                            string strMessage = string.Format("FAIL : {0}", strMsg);
                            m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                        }
                    }

                    if (null == strReturnCode)
                    {
                        string strMessage = "FAIL : Not Connected";
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                        return;
                    }
                }
                else if (getType == SET_NVR_SYSTEM_SETUP_REBOOT || 
                    getType == SET_NVR_SYSTEM_SETUP_FACTORY_DEFAULT)
                {
                    // NVR reboot and factory-default results are marked complete without reading
                    // any return code.
                    m_commonStatusView.SetStatus(deviceinfo.IPADDR, "Complete", true);
                }
            }));
        }
    }
}
