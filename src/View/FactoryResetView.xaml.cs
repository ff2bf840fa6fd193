/*
 * Resets one selected device or all checked devices to factory defaults after a yes/no
 * confirmation. Both paths show a modal CommonStatusView, built with the
 * SET_CAMERA_FACTORYDEFAOUT_Multi command, for the device list. SendMessage and SettingInfo then
 * write per-IP status lines into that view. SettingInfo reads the device's return_code as
 * hexadecimal and reports Complete for zero, FAIL with return_message otherwise, and Not Connected
 * when no code was found.
 */
using DeviceManager.Interface;
using DeviceManager.Model;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Annotations;
using System.Windows.Controls;


namespace DeviceManager.View
{
    /// <summary>
    /// FactoryResetView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FactoryResetView : UserControl
    {
        MainWindow mainWindow;

        /// <summary>
        /// Any non-null device is accepted here, with no device type check.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo = null;

        /// <summary>
        /// Kept after its dialog closes. SendMessage also checks IsLoaded before writing to it,
        /// while SettingInfo checks only for null.
        /// </summary>
        CommonStatusView m_commonStatusView = null;
        public FactoryResetView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;

            InitializeComponent();
        }

        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;

            m_selectedDeviceinfo = selectedDeviceinfo;
        }

        private void Btn_Single_FactoryDefault(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> checkedDeviceList = new List<LIST_DEVICEINFO>();

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show(string.Format("Reset {0} to factory default state?", m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            checkedDeviceList.Add(m_selectedDeviceinfo);

            // The single-device path uses the same multi-device command, with a one-element list.
            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi, mainWindow);

            m_commonStatusView.SetDeviceList(checkedDeviceList);

            // Modal, so this handler returns only after the status view closes.
            m_commonStatusView.ShowDialog();
        }

        private void Btn_Multi_FactoryDefault(object sender, RoutedEventArgs e)
        {
            List<LIST_DEVICEINFO> checkedDeviceList = mainWindow.GetCheckedDevice();

            if (checkedDeviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Reset all selected devices to factory default state?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
                return;

            m_commonStatusView = new CommonStatusView(HTTP_GET_CGI.SET_CAMERA_FACTORYDEFAOUT_Multi, mainWindow);

            m_commonStatusView.SetDeviceList(checkedDeviceList);

            m_commonStatusView.ShowDialog();
        }

        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            if (m_commonStatusView != null && m_commonStatusView.IsLoaded)
            {
                m_commonStatusView.SetStatus(strIP, strMessage, IsDone);
            }
        }


        /// <summary>
        /// Runs on the UI dispatcher and does nothing until a status view has been created by one
        /// of the buttons.
        /// </summary>
        public void SettingInfo(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() => {

                if (m_commonStatusView == null)
                    return;

                string strResult = "";

                if (deviceinfo.mDeviceInfo.TryGetValue("return_code", out strResult) == true)
                {
                    // The code is parsed as base 16, so "0" means success and "1A" is 26, a
                    // failure. A code that is not hexadecimal throws a FormatException.
                    var retcode = Convert.ToInt32(strResult, 16);

                    if (retcode == 0x0)
                    {
                        // Only success updates the device's STATUS. A failure is reported to the
                        // view alone.
                        deviceinfo.STATUS = "Complete";
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, "Complete", true);
                    }
                    else
                    {
                        string strMessage = "";
                        deviceinfo.mDeviceInfo.TryGetValue("return_message", out strMessage);
                        string strError = string.Format("FAIL : {0}", strMessage);
                        m_commonStatusView.SetStatus(deviceinfo.IPADDR, strError, true);
                    }
                }

                //검색이 안되었습니다.
                if (strResult == null)
                {
                    // Reached when the return_code lookup leaves strResult null, which is reported
                    // as the device not having answered.
                    string strError = "FAIL : Not Connected";
                    m_commonStatusView.SetStatus(deviceinfo.IPADDR, strError, true);
                }
            }));

        }
    }
}
