/*
 * Shows and changes the network settings of camera devices: UPnP, DDNS, HTTPS, and the HTTP and
 * RTSP authentication methods. Selecting a camera posts a login request, and SetControl later
 * fills the combo boxes from the JSON fetched for that device. The Single and Multi buttons copy
 * the current combo box choices into fields and open a modal CommonStatusView for one device or
 * for all checked devices. For each device, DeviceSetup then patches the fetched JSON with those
 * stored choices and posts it back. SendMessage forwards progress text to the open dialog.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

namespace DeviceManager.View
{
    /// <summary>
    /// NetworkSettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class NetworkSettingView : UserControl
    {
        public NetworkSettingView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// Only cameras are handled: a null device, a missing vend array, or a third vend byte
        /// other than the camera type leaves the previous selection in place and sends nothing.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;

            if (selectedDeviceinfo.mDeviceData.vend == null || selectedDeviceinfo.mDeviceData.vend[2] != (byte)Define.DEVICE_TYPE.CAMERA)
                return;

            m_selectedDeviceinfo = selectedDeviceinfo;

            // The time since the Unix epoch gives the login timestamp below.
            TimeSpan span = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0));

            JObject jLogin = new JObject();
            jLogin.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
            jLogin.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
            // Seconds are cut to a whole number before multiplying, so the value is in
            // milliseconds with no sub-second part (12.9 s becomes 12, then 12000).
            jLogin.Add("timestamp", ((long)span.TotalSeconds * 1000));


            JObject jResult = new JObject();
            jResult.Add("login", jLogin);


            string strAccessURL = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
            // The login JSON is sent as the POST body with an empty session id, because no session
            // exists yet for this device.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN, strAccessURL, "", mainWindow.GetAccountID(m_selectedDeviceinfo), mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.POST, jResult.ToString(), "");

        }

        /// <summary>
        /// These hold the user's choices between a button click and the later DeviceSetup calls for
        /// each device, so they must be set before DeviceSetup runs.
        /// </summary>
        bool ddnson;
        bool upnpon;
        bool httpson;

        /// <summary>
        /// These are raw combo box indexes, sent to the device as the numeric auth method.
        /// </summary>
        int m_nRtspAuth = 0;
        int m_nHttpAuth = 0;

        void Btn_Single_network(object sender, RoutedEventArgs e)
        {

            // Index 0 of each on/off combo box means off, and any other index means on.
            if (CB_UPNP.SelectedIndex == 0)
                upnpon = false;
            else
                upnpon = true;

            if (CB_DDNS.SelectedIndex == 0)
                ddnson = false;
            else
                ddnson = true;

            if (CB_ISHTTPS.SelectedIndex == 0)
                httpson = false;
            else
                httpson = true;


            m_nRtspAuth = CB_RTSP_AUTHENTICATION.SelectedIndex;
            m_nHttpAuth = CB_HTTP_AUTHENTICATION.SelectedIndex;

            List<LIST_DEVICEINFO> checkedDeviceList = new List<LIST_DEVICEINFO>();

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show(string.Format("hange network settings for {0}?", m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            checkedDeviceList.Add(m_selectedDeviceinfo);

            // The dialog drives the per-device steps, starting from a login step that differs from
            // the one sent in SetSelectedDevice.
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET, mainWindow);

            m_commonStatusView.SetDeviceList(checkedDeviceList);

            m_commonStatusView.ShowDialog();

            // ShowDialog blocks until the dialog closes. Clearing the field afterwards makes
            // SendMessage drop any late status messages.
            m_commonStatusView = null;
        }

        void Btn_Multi_network(object sender, RoutedEventArgs e)
        {

            if (CB_UPNP.SelectedIndex == 0)
                upnpon = false;
            else
                upnpon = true;

            if (CB_DDNS.SelectedIndex == 0)
                ddnson = false;
            else
                ddnson = true;

            if (CB_ISHTTPS.SelectedIndex == 0)
                httpson = false;
            else
                httpson = true;

            m_nRtspAuth = CB_RTSP_AUTHENTICATION.SelectedIndex;
            m_nHttpAuth = CB_HTTP_AUTHENTICATION.SelectedIndex;

            // Unlike the single-device button, this acts on the checked devices from the main
            // window, not on the selected device.
            List<LIST_DEVICEINFO> listCheckedDevice = mainWindow.GetCheckedDevice();

            if (listCheckedDevice.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Change network settings for all selecte devices?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_NETWORK_STEP1_LOGIN_FORSET, mainWindow);

            m_commonStatusView.SetDeviceList(listCheckedDevice);

            m_commonStatusView.ShowDialog();

            m_commonStatusView = null;
        }

        /// <summary>
        /// Turns a step-2 "for set" fetch into the matching step-3 set request. The device's stored
        /// JSON for that section is changed in place and posted whole, so fields the user did not
        /// touch keep the values the device reported. Any other getType leaves jResult null, and
        /// nothing is sent.
        /// </summary>
        public void DeviceSetup(HTTP_GET_CGI getType, LIST_DEVICEINFO deviceinfo)
        {
            JObject jResult = null;
            HTTP_GET_CGI type = HTTP_GET_CGI.SET_NETWORK_UPNP_STEP3_SET;

            if (getType == HTTP_GET_CGI.SET_NETWORK_UPNP_STEP2_GET_FORSET)
            {
                type = HTTP_GET_CGI.SET_NETWORK_UPNP_STEP3_SET;
                jResult = deviceinfo.json_DeviceFromWeb_UPNP;
                jResult["upnpon"] = upnpon;
            }
            else if (getType == HTTP_GET_CGI.SET_NETWORK_DDNS_STEP2_GET_FORSET)
            {
                type = HTTP_GET_CGI.SET_NETWORK_DDNS_STEP3_SET;
                jResult = deviceinfo.json_DeviceFromWeb_DDNS;
                jResult["ddnson"] = ddnson;
            }
            else if (getType == HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP2_GET_FORSET)
            {
                type = HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP3_SET;
                jResult = deviceinfo.json_DeviceFromWeb_HTTPS;

                jResult["httpson"] = httpson;
                jResult["httpauth_method"] = m_nHttpAuth;
                // srtsp_auth is only written when the device already reported it, so the key is
                // never added to a device that did not have it.
                if (jResult["srtsp_auth"] != null)
                {
                    jResult["srtsp_auth"] = m_nRtspAuth;
                }
            }

            if (jResult != null)
            {

                string strAccessURL = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
                // This request reuses the session id saved from the device's login.
                HttpConnector.HttpDeviceInfo(type, strAccessURL, "", mainWindow.GetAccountID(deviceinfo), mainWindow.GetAccountPass(deviceinfo), HTTP_TYPE.POST, jResult.ToString(), deviceinfo.strLoginISESSIONID);
            }
        }

        public void SetControl(HTTP_GET_CGI getType, LIST_DEVICEINFO deviceinfo)
        {
            // Control updates run on the UI dispatcher, so callers may be on any thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (getType == HTTP_GET_CGI.SET_NETWORK_DDNS_STEP2_GET)
                {
                    JObject json_result = deviceinfo.json_DeviceFromWeb_DDNS;

                    if (json_result == null)
                        return;

                    if (json_result["ddnson"].ToObject<bool>() == false)
                        CB_DDNS.SelectedIndex = 0;
                    else
                        CB_DDNS.SelectedIndex = 1;
                    
                    TB_URL.Text = string.Format("HTTP://{0}.{1}", json_result["hostname"].ToString(), json_result["ddnssvr"].ToString());
                }
                else if (getType == HTTP_GET_CGI.SET_NETWORK_UPNP_STEP2_GET)
                {
                    JObject json_result = deviceinfo.json_DeviceFromWeb_UPNP;

                    if (json_result == null)
                        return;

                    if (json_result["upnpon"].ToObject<bool>() == false)
                        CB_UPNP.SelectedIndex = 0;
                    else
                        CB_UPNP.SelectedIndex = 1;
                }
                else if (getType == HTTP_GET_CGI.SET_NETWORK_HTTPS_STEP2_GET)
                {
                    JObject json_result = deviceinfo.json_DeviceFromWeb_HTTPS;

                    if (json_result == null)
                        return;

                    // Devices that do not report srtsp_auth have their RTSP authentication label
                    // and combo box hidden.
                    if (json_result["srtsp_auth"] == null)
                    {
                        TB_RTSP_AUTHENTICATION.Visibility = System.Windows.Visibility.Hidden;
                        CB_RTSP_AUTHENTICATION.Visibility = System.Windows.Visibility.Hidden;
                    }
                    else
                    {
                        TB_RTSP_AUTHENTICATION.Visibility = System.Windows.Visibility.Visible;
                        CB_RTSP_AUTHENTICATION.Visibility = System.Windows.Visibility.Visible;
                        CB_RTSP_AUTHENTICATION.SelectedIndex = json_result["srtsp_auth"].ToObject<int>();
                    }

                    CB_HTTP_AUTHENTICATION.SelectedIndex = json_result["httpauth_method"].ToObject<int>();

                    if (json_result["httpson"].ToObject<bool>() == false)
                        CB_ISHTTPS.SelectedIndex = 0;
                    else
                        CB_ISHTTPS.SelectedIndex = 1;
                }

            }));
        }

        MainWindow mainWindow;
        LIST_DEVICEINFO m_selectedDeviceinfo;
        CommonStatusView m_commonStatusView;
        /// <summary>
        /// Status updates are marshalled to the UI thread and ignored unless the status dialog
        /// exists and is loaded.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool bIsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (m_commonStatusView != null && m_commonStatusView.IsLoaded)
                {
                    m_commonStatusView.SetStatus(strIP, strMessage, bIsDone);
                }
            }));
        }
    }
}
