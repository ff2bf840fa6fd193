/*
 * Reboots cameras through a modal CommonStatusView, either the one selected device or every device
 * checked in the main window. The status dialog is kept in a field so that SendMessage and
 * SettingInfo can report per-device progress. SettingInfo reads the device's parsed reply to show
 * either success or the failure message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using DeviceManager.Model;
using DeviceManager.Interface;
using Newtonsoft.Json.Linq;

namespace DeviceManager.View
{
    /// <summary>
    /// RebootingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class RebootingView : UserControl
    {
        public RebootingView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// A null device is ignored and keeps the previous selection. There is no device-type check
        /// here.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;

            m_selectedDeviceinfo = selectedDeviceinfo;
        }

        void Btn_Multi_Rebooting(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> listCheckedDevice = mainWindow.GetCheckedDevice();

            if (listCheckedDevice.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Reboot all selected devices?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            // Single and multiple reboots use the same request type. The only difference is the
            // size of the device list.
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi, mainWindow);

            m_commonStatusView.SetDeviceList(listCheckedDevice);

            m_commonStatusView.ShowDialog();
        }

        void Btn_Single_Rebooting(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> checkedDeviceList = new List<LIST_DEVICEINFO>();

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show(string.Format("Reboot {0}?", m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            checkedDeviceList.Add(m_selectedDeviceinfo);

            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_REBOOTING_Multi, mainWindow);

            m_commonStatusView.SetDeviceList(checkedDeviceList);

            m_commonStatusView.ShowDialog();

        }

        MainWindow mainWindow;
        LIST_DEVICEINFO m_selectedDeviceinfo;
        CommonStatusView m_commonStatusView = null;


        /// <summary>
        /// Unlike SettingInfo, this does not go through the dispatcher and runs on the caller's
        /// thread.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {

            if (m_commonStatusView != null && m_commonStatusView.IsLoaded)
            {
                m_commonStatusView.SetStatus(strIP, strMessage, IsDone);
            }
        }

        /// <summary>
        /// Runs on the UI dispatcher and does nothing if no status dialog has been opened.
        /// </summary>
        public void SettingInfo(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (m_commonStatusView == null)
                    return;

                string RetValue = "";
                // return_code is parsed as hexadecimal, and only zero counts as success ("0" gives
                // Complete, while "1F" gives 31, a failure).
                if (deviceinfo.mDeviceInfo.TryGetValue("return_code", out RetValue))
                {
                    if (Convert.ToInt32(RetValue, 16) == 0)
                    {
                        deviceinfo.STATUS = "Complete";
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, "Complete", true);
                    }
                    else
                    {
                        string strReturnMessage = "";
                        deviceinfo.mDeviceInfo.TryGetValue("return_message", out strReturnMessage);

                        string strMessage = string.Format("FAIL : {0}", strReturnMessage);
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                    }
                }

                // TryGetValue sets RetValue to null when return_code is absent, so a reply without
                // it is reported as not connected.
                if (RetValue == null)
                {
                    string strMessage = "FAIL : Not Connected";
                    m_commonStatusView.SetStatus(deviceinfo.IPADDR, strMessage, true);
                    return;
                }
            }));
        }

    }
}
