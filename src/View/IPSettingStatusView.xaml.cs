/*
 * Draggable window that tracks devices whose IP address is being changed. AddIpChangeList adds a
 * row marked "Changing...". CallIPStatus later matches a reported address to a row by MAC address
 * and marks the row as succeeded or failed through IPChangeStatus. The rows sit in a plain List
 * bound as ItemsSource, so each change is followed by Items.Refresh to redraw the grid.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace DeviceManager.View
{
    /// <summary>
    /// IPSettingStatusView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class IPSettingStatusView : Window
    {
        /// <summary>
        /// A plain List raises no change notifications, which is why every mutation below calls
        /// Items.Refresh.
        /// </summary>
        List<IPStatusDeviceData> m_arrDeviceList = new List<IPStatusDeviceData>();

        public IPSettingStatusView()
        {
            InitializeComponent();
            DeviceList.ItemsSource = m_arrDeviceList;
        }

        public void AddIpChangeList(string strModel, string strPrevIP, string strMacAddr, string strTargetIP, bool _bIsDhcp)
        {
            // The literal "DHCP" replaces the target so that CallIPStatus can recognise DHCP rows
            // by this text.
            if (_bIsDhcp == true)
            {
                strTargetIP = "DHCP";
            }

            m_arrDeviceList.Add(new IPStatusDeviceData()
            {
                Model = strModel,
                DevicePrevIP = strPrevIP,
                DeviceMacAddr = strMacAddr,
                DeviceTargetIP = strTargetIP,
                UpdateState = "Changing...",
                bIsDHCP = _bIsDhcp
            });

            DeviceList.Items.Refresh();
        }

        /// <summary>
        /// Updates only the first row whose MAC matches exactly, using case-sensitive string
        /// equality. Later rows with the same MAC are left unchanged, and an unknown MAC changes
        /// nothing.
        /// </summary>
        public void IPChangeStatus(string strMacAddrs, string strStatus)
        {
            foreach (IPStatusDeviceData deviceData in m_arrDeviceList)
            {
                if (deviceData.DeviceMacAddr.Equals(strMacAddrs))
                {
                    deviceData.UpdateState = strStatus;
                    break;
                }
            }
            DeviceList.Items.Refresh();
        }

        public void CallIPStatus(string strMacAddrs, string strIP, int nNetworkType)
        {
            foreach (IPStatusDeviceData deviceData in m_arrDeviceList)
            {
                if (deviceData.DeviceMacAddr.Equals(strMacAddrs))
                {
                    if (deviceData.DeviceTargetIP.Equals(strIP) || (nNetworkType == (int)Model.Define.NetworkType.DHCP && deviceData.DeviceTargetIP.Equals("DHCP")))
                    {
                        IPChangeStatus(strMacAddrs, "ip change successful");
                        break;
                    }
                    else
                    {
                        IPChangeStatus(strMacAddrs, "IP change failed");
                        break;
                    }
                }
            }
            DeviceList.Items.Refresh();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();
        }

        private void Btn_SetupConfirm(object sender, RoutedEventArgs e)
        {
            // For this Window, GetWindow returns the window itself.
            Window window = Window.GetWindow(this);
            window.Close();
        }
    }

    public class IPStatusDeviceData
    {
        public string Model { get; set; }
        public string DevicePrevIP { get; set; }
        public string DeviceMacAddr { get; set; }
        public string DeviceTargetIP { get; set; }
        public string UpdateState { get; set; }

        /// <summary>
        /// A public field rather than a property, so it cannot serve as a WPF binding path. It
        /// records whether the row was added as a DHCP change.
        /// </summary>
        public bool bIsDHCP = false;
    }
}
