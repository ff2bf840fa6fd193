/*
 * Edits the network and port settings of devices picked in the main window, then pushes those
 * settings to the devices and reports progress in separate status windows. Selecting a device
 * fills the four-octet boxes, and clicking the subnet or gateway box fills in classful defaults.
 * The IP buttons build one DEVICE_IPCHANGE per device on the UI thread and hand it to a worker
 * thread. That thread picks the connector's ChangeDeviceIP or a login/GET/POST web sequence,
 * depending on whether the old address answers a ping and on the vendor code. The port buttons
 * work the same way through ChangePort. Workers never touch controls directly: every result goes
 * back through Dispatcher.BeginInvoke into statusView or m_commonStatusView, whichever the latest
 * click created.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeviceManager.Interface;
using DeviceManager.Model;
using DeviceManager.StatusView;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vlc.DotNet.Wpf;
using static DeviceManager.Interface.Connector;

namespace DeviceManager.View
{
    /// <summary>
    /// IPSettingView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class IPSettingView : UserControl
    {
        /// <summary>
        /// Owner window, used for account credentials, the checked-device list, logging and
        /// refreshing or removing rows in the device list.
        /// </summary>
        MainWindow mainWindow;
        /// <summary>
        /// Connector used for the non-HTTP IP change path. It is only set through SetConnector, so
        /// that call must come before any IP change that reaches ChangeDeviceIP.
        /// </summary>
        Connector m_connector;
        /// <summary>
        /// Device last passed to SetSelectedDevice with a non-null value. Passing null later does
        /// not clear it, so the single-device buttons keep acting on the earlier device.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo = null;

        /// <summary>
        /// Status window for IP changes. Each IP button click replaces it with a new window, so
        /// IPChangeStatus and CallIPStatus always talk to the most recently opened one.
        /// </summary>
        IPSettingStatusView statusView = null;
        /// <summary>
        /// Status window for port changes, replaced by each port button click and used only by
        /// SendMessage.
        /// </summary>
        CommonStatusView2 m_commonStatusView = null;

        /// <summary>
        /// Builds the view for one owner window. The octet text boxes inside each IP control are
        /// wired to focus handlers that select their whole contents.
        /// </summary>
        public IPSettingView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();

            // Reads the AIBoxName key from the application config file. If the key is missing,
            // string.Format writes an empty string for the null argument.
            tb_suported_device.Text = string.Format("Supported Devices - Camera, {0}", System.Configuration.ConfigurationManager.AppSettings["AIBoxName"]);

            // Octets 2 to 4 of every address box share one handler per box, which selects all text
            // on focus so that typing replaces the octet instead of appending to it.
            IPtextIPAddr.text2.GotKeyboardFocus += IPtextIPAddrText_GotKeyboardFocus;
            IPtextIPAddr.text3.GotKeyboardFocus += IPtextIPAddrText_GotKeyboardFocus;
            IPtextIPAddr.text4.GotKeyboardFocus += IPtextIPAddrText_GotKeyboardFocus;
            IPtextSubnet.text2.GotKeyboardFocus += IPtextSubnetText_GotKeyboardFocus;
            IPtextSubnet.text3.GotKeyboardFocus += IPtextSubnetText_GotKeyboardFocus;
            IPtextSubnet.text4.GotKeyboardFocus += IPtextSubnetText_GotKeyboardFocus;
            IPtextGateway.text2.GotKeyboardFocus += IPtextGatewayText_GotKeyboardFocus;
            IPtextGateway.text3.GotKeyboardFocus += IPtextGatewayText_GotKeyboardFocus;
            IPtextGateway.text4.GotKeyboardFocus += IPtextGatewayText_GotKeyboardFocus;
            IPtextDNS1.text2.GotKeyboardFocus += IPtextDNS1Text_GotKeyboardFocus;
            IPtextDNS1.text3.GotKeyboardFocus += IPtextDNS1Text_GotKeyboardFocus;
            IPtextDNS1.text4.GotKeyboardFocus += IPtextDNS1Text_GotKeyboardFocus;
            IPtextDNS2.text2.GotKeyboardFocus += IPtextDNS2Text_GotKeyboardFocus;
            IPtextDNS2.text3.GotKeyboardFocus += IPtextDNS2Text_GotKeyboardFocus;
            IPtextDNS2.text4.GotKeyboardFocus += IPtextDNS2Text_GotKeyboardFocus;

            // The first octet of the subnet and gateway boxes gets a different handler that
            // overwrites the whole box with defaults derived from the IP address. The first octet
            // of the IP and DNS boxes has no handler.
            IPtextSubnet.text1.GotKeyboardFocus += IPtextSubnetText1_GotKeyboardFocus;
            IPtextGateway.text1.GotKeyboardFocus += IPtextGatewayText1_GotKeyboardFocus;
        }

        /// <summary>
        /// Fills the gateway with the usual ".1" router address for the class of the first IP
        /// octet, then selects the first gateway octet. It runs every time that box gains keyboard
        /// focus, so a gateway typed by hand is overwritten when the user returns to it, unless the
        /// first IP octet is outside the A/B/C ranges.
        /// </summary>
        private void IPtextGatewayText1_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // A failed parse leaves ip_0 at 0. That matches no range below, so the gateway is left
            // as it is; the same holds for 127 and for 224 and above.
            int.TryParse(IPtextIPAddr.text1.Text, out int ip_0);

            if (ip_0 >= 1 && ip_0 <= 126) //a class
            {
                IPtextGateway.text1.Text = IPtextIPAddr.text1.Text;
                IPtextGateway.text2.Text = "0";
                IPtextGateway.text3.Text = "0";
                IPtextGateway.text4.Text = "1";
            }
            else if (ip_0 >= 128 && ip_0 <= 191) //b class
            {
                IPtextGateway.text1.Text = IPtextIPAddr.text1.Text;
                IPtextGateway.text2.Text = IPtextIPAddr.text2.Text;
                IPtextGateway.text3.Text = "0";
                IPtextGateway.text4.Text = "1";
            }
            else if (ip_0 >= 192 && ip_0 <= 223) //c class
            {
                IPtextGateway.text1.Text = IPtextIPAddr.text1.Text;
                IPtextGateway.text2.Text = IPtextIPAddr.text2.Text;
                IPtextGateway.text3.Text = IPtextIPAddr.text3.Text;
                IPtextGateway.text4.Text = "1";
            }

            // Focus is requested again on the box that just gained it, and its whole text is
            // selected so the next keystroke replaces it.
            IPtextGateway.text1.Focus();
            IPtextGateway.text1.SelectionStart = 0;
            IPtextGateway.text1.SelectionLength = IPtextGateway.text1.Text.Length;

        }

        private void IPtextSubnetText1_GotKeyboardFocus ( object sender, KeyboardFocusChangedEventArgs e )
        {
            int.TryParse(IPtextIPAddr.text1.Text, out int ip_0);

            if (ip_0 >= 1 && ip_0 <= 126) //a class
            {
                IPtextSubnet.text1.Text = "255";
                IPtextSubnet.text2.Text = "0";
                IPtextSubnet.text3.Text = "0";
                IPtextSubnet.text4.Text = "0";
            }
            else if (ip_0 >= 128 && ip_0 <= 191) //b class
            {
                IPtextSubnet.text1.Text = "255";
                IPtextSubnet.text2.Text = "255";
                IPtextSubnet.text3.Text = "0";
                IPtextSubnet.text4.Text = "0";
            }
            else if (ip_0 >= 192 && ip_0 <= 223) //c class
            {
                IPtextSubnet.text1.Text = "255";
                IPtextSubnet.text2.Text = "255";
                IPtextSubnet.text3.Text = "255";
                IPtextSubnet.text4.Text = "0";

            }
            IPtextSubnet.text1.Focus();
            IPtextSubnet.text1.SelectionStart = 0;
            IPtextSubnet.text1.SelectionLength = IPtextSubnet.text1.Text.Length;
        }

        /// <summary>
        /// Selects the full text of whichever DNS2 octet box gained focus. The sender's Name
        /// identifies which octet it is; the boxes inside each IP control are named text1 to text4.
        /// The handlers for DNS1, the gateway, the subnet and the IP address below follow the same
        /// pattern for their own control.
        /// </summary>
        private void IPtextDNS2Text_GotKeyboardFocus ( object sender, KeyboardFocusChangedEventArgs e )
        {
            // The cast assumes the handler is only attached to TextBox sources, which the
            // constructor does. A name other than text2 to text4 falls through the switch and does
            // nothing.
            string name = ( (TextBox)sender ).Name;
            switch (name)
            {
                case "text2":
                    IPtextDNS2.text2.SelectionStart = 0;
                    IPtextDNS2.text2.SelectionLength = IPtextDNS2.text2.Text.Length;
                    break;
                case "text3":
                    IPtextDNS2.text3.SelectionStart = 0;
                    IPtextDNS2.text3.SelectionLength = IPtextDNS2.text3.Text.Length;
                    break;
                case "text4":
                    IPtextDNS2.text4.SelectionStart = 0;
                    IPtextDNS2.text4.SelectionLength = IPtextDNS2.text4.Text.Length;
                    break;
            }
        }

        private void IPtextDNS1Text_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string name = ((TextBox)sender).Name;
            switch (name)
            {
                case "text2":
                    IPtextDNS1.text2.SelectionStart = 0;
                    IPtextDNS1.text2.SelectionLength = IPtextDNS1.text2.Text.Length;
                    break;
                case "text3":
                    IPtextDNS1.text3.SelectionStart = 0;
                    IPtextDNS1.text3.SelectionLength = IPtextDNS1.text3.Text.Length;
                    break;
                case "text4":
                    IPtextDNS1.text4.SelectionStart = 0;
                    IPtextDNS1.text4.SelectionLength = IPtextDNS1.text4.Text.Length;
                    break;
            }
        }

        private void IPtextGatewayText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string name = ((TextBox)sender).Name;
            switch (name)
            {
                case "text2":
                    IPtextGateway.text2.SelectionStart = 0;
                    IPtextGateway.text2.SelectionLength = IPtextGateway.text2.Text.Length;
                    break;
                case "text3":
                    IPtextGateway.text3.SelectionStart = 0;
                    IPtextGateway.text3.SelectionLength = IPtextGateway.text3.Text.Length;
                    break;
                case "text4":
                    IPtextGateway.text4.SelectionStart = 0;
                    IPtextGateway.text4.SelectionLength = IPtextGateway.text4.Text.Length;
                    break;
            }
        }

        private void IPtextSubnetText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            string name = ((TextBox)sender).Name;
            switch (name)
            {
                case "text2":
                    IPtextSubnet.text2.SelectionStart = 0;
                    IPtextSubnet.text2.SelectionLength = IPtextSubnet.text2.Text.Length;
                    break;
                case "text3":
                    IPtextSubnet.text3.SelectionStart = 0;
                    IPtextSubnet.text3.SelectionLength = IPtextSubnet.text3.Text.Length;
                    break;
                case "text4":
                    IPtextSubnet.text4.SelectionStart = 0;
                    IPtextSubnet.text4.SelectionLength = IPtextSubnet.text4.Text.Length;
                    break;
            }
        }

        private void IPtextIPAddrText_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e )
        {
            string name = ( (TextBox)sender ).Name ;
            switch (name)
            {
                case "text2":
                    IPtextIPAddr.text2.SelectionStart = 0;
                    IPtextIPAddr.text2.SelectionLength = IPtextIPAddr.text2.Text.Length;
                    break;
                case "text3":
                    IPtextIPAddr.text3.SelectionStart = 0;
                    IPtextIPAddr.text3.SelectionLength = IPtextIPAddr.text3.Text.Length;
                    break;
                case "text4":
                    IPtextIPAddr.text4.SelectionStart = 0;
                    IPtextIPAddr.text4.SelectionLength = IPtextIPAddr.text4.Text.Length;
                    break;
            }

        }

        /// <summary>
        /// Stores the connector that ChangeIP uses for devices reached by ChangeDeviceIP.
        /// </summary>
        public void SetConnector(Connector _connector)
        {
            m_connector = _connector;
        }

        /// <summary>
        /// Changes the IP of the one selected device. It validates the input, checks that the new
        /// address is free, fills a DEVICE_IPCHANGE on the UI thread, and then starts one worker
        /// for the change and one for the delayed list refresh.
        /// </summary>
        private void Click_SingleIPChange(object sender, RoutedEventArgs e)
        {
            DEVICE_IPCHANGE deviceIPChangeinfo;

            // Only the last IP octet is checked for content. An empty earlier octet still produces
            // a string such as "192..1.5".
            if (string.IsNullOrWhiteSpace(IPtextIPAddr.text4.Text))
            {
                MessageBox.Show("Enter the information to be specified.");
                return;
            }

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("Nothing is selected.");
                return;
            }


            // The new address is the four octet boxes joined with dots, exactly as typed, with no
            // numeric validation.
            string newIP = string.Format("{0}.{1}.{2}.{3}", IPtextIPAddr.text1.Text, IPtextIPAddr.text2.Text, IPtextIPAddr.text3.Text, IPtextIPAddr.text4.Text);
            // Index 1 of the network-type combo means DHCP, and the static address is not checked
            // in that case. The new address is refused only when something answers a ping on it
            // and it differs from the device's current address. So re-applying the current IP, for
            // example to change only the mask or DNS, is allowed.
            if (CB_networkType.SelectedIndex != 1)
            {
                if (PingTester.PingTest(newIP) && m_selectedDeviceinfo.IPADDR != newIP)
                {
                    MessageBox.Show("Same IP address already exists!");
                    return;
                }
            }

            bool IsDhcp = false;
            if (CB_networkType.SelectedIndex == 1)
            {
                IsDhcp = true;
            }


            // The status window is created before the worker starts, so the first IPChangeStatus
            // from the worker finds it loaded.
            statusView = new IPSettingStatusView();
            statusView.Topmost = true;
            statusView.Show();


            //성공 여부를 판단하기 위해서 미리 가져옴
            mainWindow.GetDeviceInfo(m_selectedDeviceinfo.IPADDR);
            deviceIPChangeinfo.strOldIP = m_selectedDeviceinfo.IPADDR;    //IP 변경은 맥어드레스가 아닌 현재 IP로 요청한다.
            deviceIPChangeinfo.strNewIP = newIP;
            deviceIPChangeinfo.strSubNetmask = string.Format("{0}.{1}.{2}.{3}", IPtextSubnet.text1.Text, IPtextSubnet.text2.Text, IPtextSubnet.text3.Text, IPtextSubnet.text4.Text);
            deviceIPChangeinfo.strMacAddr = m_selectedDeviceinfo.MACADDR;
            deviceIPChangeinfo.strGatWay = string.Format("{0}.{1}.{2}.{3}", IPtextGateway.text1.Text, IPtextGateway.text2.Text, IPtextGateway.text3.Text, IPtextGateway.text4.Text);
            deviceIPChangeinfo.strDNS1 = string.Format("{0}.{1}.{2}.{3}", IPtextDNS1.text1.Text, IPtextDNS1.text2.Text, IPtextDNS1.text3.Text, IPtextDNS1.text4.Text);
            deviceIPChangeinfo.strDNS2 = string.Format("{0}.{1}.{2}.{3}", IPtextDNS2.text1.Text, IPtextDNS2.text2.Text, IPtextDNS2.text3.Text, IPtextDNS2.text4.Text);
            deviceIPChangeinfo.nHttpPort = m_selectedDeviceinfo.HTTPPort;
            deviceIPChangeinfo.nNetworkType = CB_networkType.SelectedIndex;
            // Credentials come from the owner window per device. They are copied into the change
            // request so the worker does not call back into the UI for them.
            deviceIPChangeinfo.strID = mainWindow.GetAccountID(m_selectedDeviceinfo);
            deviceIPChangeinfo.strPassword = mainWindow.GetAccountPass(m_selectedDeviceinfo);
            deviceIPChangeinfo.nXid = m_selectedDeviceinfo.nXid;
            // The new IP is also recorded on the shared device object, which the rest of the
            // program can read after the change.
            m_selectedDeviceinfo.strNewIP = newIP;

            //최초 상태보기 UI 띄우기
            statusView.AddIpChangeList(m_selectedDeviceinfo.Model, m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.MACADDR, newIP, IsDhcp);

            // The lambda captures this local instead of the field, so a later SetSelectedDevice
            // cannot change which device the worker acts on. deviceIPChangeinfo is a struct filled
            // field by field, and the lambda captures it as a local.
            LIST_DEVICEINFO selectedDeviceinfo = m_selectedDeviceinfo;
            Thread thrUpdate = new Thread(() => {
                ChangeIP(deviceIPChangeinfo, selectedDeviceinfo);
            });
            // The change and the list refresh run on separate threads with no ordering between
            // them. The refresh simply waits ten seconds inside UpdateThread.
            thrUpdate.Start();

            //최초 디바이스 목록 업데이트
            Thread thrUpdateStatus = new Thread(() => {
                UpdateThread();
            });
            thrUpdateStatus.Start();
        }

        /// <summary>
        /// Gives every checked device a new address in the same /24 as the IP boxes. Starting at
        /// the typed last octet, each device takes the next address that did not answer the ping
        /// sweep. One worker thread is started per device, plus one refresh thread.
        /// </summary>
        private void Click_MultiIPChange(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(IPtextIPAddr.text4.Text))
            {
                MessageBox.Show("Enter the information to be specified.");
                return;
            }

            // The checked list is taken once at click time; devices checked later are not
            // included.
            List<LIST_DEVICEINFO> deviceList = mainWindow.GetCheckedDevice();
            if (deviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            // The status window opens before the ping sweep, so it is visible while the sweep
            // blocks the UI thread.
            statusView = new IPSettingStatusView();
            statusView.Topmost = true;
            statusView.Show();

            // int.Parse needs the fourth octet box to hold digits. The earlier IsNullOrWhiteSpace
            // check only guarantees it is not blank.
            int startIP = int.Parse(IPtextIPAddr.text4.Text);

            //prepare ping test list
            List<DeviceAlive> ips = new List<DeviceAlive>();
            // Candidates run from the typed octet up to 254; 255 is excluded. For example, a start
            // of 100 gives .100 through .254, which is 155 addresses. A start of 255 or more gives
            // an empty list, so no device is changed.
            for (int i = startIP; i < 255; i++)
            {
                DeviceAlive ipaccess = new DeviceAlive();
                ipaccess.strIP = string.Format("{0}.{1}.{2}.{3}", IPtextIPAddr.text1.Text, IPtextIPAddr.text2.Text, IPtextIPAddr.text3.Text, i);
                ipaccess.bAlive = false;
                ipaccess.nIP4 = i;

                ips.Add(ipaccess);
            }

            //alive list from ping test
            PingTester pt = new PingTester();
            // PingTestList is expected to set bAlive on each entry of the list it is given. The
            // free/used decision below reads only that flag.
            pt.PingTestList(ips);
            int alive_index_return = 0;
            string strNewIP = "";

            // alive_index_return is shared across iterations. Addresses are handed out in
            // ascending order and none is given to two devices.
            foreach (var deviceInfo in deviceList)
            {
                DEVICE_IPCHANGE deviceIPChangeinfo = new DEVICE_IPCHANGE();

                // Skips addresses that answered the ping. For example, if .100 and .101 answered
                // and .102 did not, the first device gets .102 and the index moves to .103 for the
                // next device.
                while(true)
                {
                    if (ips.Count <= alive_index_return)
                        break;

                    if (ips[alive_index_return].bAlive)
                    {
                        //사용중인 ip면
                        alive_index_return++;
                    }
                    else
                    {
                        break;
                    }
                }
                // When the candidates run out, the foreach stops. Devices later in the list get no
                // status row and no change.
                if (ips.Count <= alive_index_return)
                {
                    break;
                }


                // The chosen address is consumed right away, so the next device starts its search
                // at the following candidate.
                strNewIP = ips[alive_index_return].strIP;
                alive_index_return++;

                bool IsDhcp = false;
                if (CB_networkType.SelectedIndex == 1)
                {
                    IsDhcp = true;
                }
                // The status row is added before the worker starts. That way the worker's
                // IPChangeStatus call, keyed by MAC address, has a row to update.
                statusView.AddIpChangeList(deviceInfo.Model, deviceInfo.IPADDR, deviceInfo.MACADDR, strNewIP, IsDhcp);


                deviceIPChangeinfo.strOldIP = deviceInfo.IPADDR;    //IP 변경은 맥어드레스가 아닌 현재 IP로 요청한다.
                deviceIPChangeinfo.strNewIP = strNewIP;
                deviceIPChangeinfo.strSubNetmask = string.Format("{0}.{1}.{2}.{3}", IPtextSubnet.text1.Text, IPtextSubnet.text2.Text, IPtextSubnet.text3.Text, IPtextSubnet.text4.Text);
                deviceIPChangeinfo.strMacAddr = deviceInfo.MACADDR;
                deviceIPChangeinfo.strGatWay = string.Format("{0}.{1}.{2}.{3}", IPtextGateway.text1.Text, IPtextGateway.text2.Text, IPtextGateway.text3.Text, IPtextGateway.text4.Text);
                deviceIPChangeinfo.strDNS1 = string.Format("{0}.{1}.{2}.{3}", IPtextDNS1.text1.Text, IPtextDNS1.text2.Text, IPtextDNS1.text3.Text, IPtextDNS1.text4.Text);
                deviceIPChangeinfo.strDNS2 = string.Format("{0}.{1}.{2}.{3}", IPtextDNS2.text1.Text, IPtextDNS2.text2.Text, IPtextDNS2.text3.Text, IPtextDNS2.text4.Text);
                deviceIPChangeinfo.nHttpPort = deviceInfo.HTTPPort;
                deviceIPChangeinfo.nNetworkType = CB_networkType.SelectedIndex;
                deviceIPChangeinfo.strID = mainWindow.GetAccountID(deviceInfo);
                deviceIPChangeinfo.strPassword = mainWindow.GetAccountPass(deviceInfo);
                deviceIPChangeinfo.nXid = deviceInfo.nXid;
                // Subnet, gateway and DNS are the same for every device; only the address, MAC,
                // port, credentials and nXid differ.
                deviceInfo.strNewIP = strNewIP;

                // deviceIPChangeinfo is declared inside the loop body, and foreach gives each
                // iteration its own deviceInfo, so each worker sees its own request and device.
                Thread thrUpdate = new Thread(() => {
                     ChangeIP(deviceIPChangeinfo, deviceInfo);
                });
                thrUpdate.Start();
            }

            // One refresh is scheduled for the whole batch, not one per device.
            Thread thrUpdateStatus = new Thread(() => {
                UpdateThread();
            });
            thrUpdateStatus.Start();
        }

        /// <summary>
        /// Runs on a worker thread. It waits ten seconds so the devices have time to come back on
        /// their new addresses, then refreshes the device list on the UI thread.
        /// </summary>
        public void UpdateThread()
        {
            // Sleeping here blocks only this worker thread. The UI stays responsive.
            Thread.Sleep(10000);

            // UpdateDeviceLIst touches UI-owned state, so it is queued to the dispatcher instead
            // of being called from the worker.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                //최초 디바이스 목록 업데이트
                mainWindow.UpdateDeviceLIst();
            }));

        }

        /// <summary>
        /// Runs on a worker thread for one device. If the old address does not answer a ping, the
        /// connector's ChangeDeviceIP is used with no status message. Otherwise the vendor code
        /// picks the web API routine or ChangeDeviceIP. Whichever path runs, the device's row is
        /// then removed from the main list so the later refresh can rediscover it at its new
        /// address.
        /// </summary>
        private void ChangeIP(DEVICE_IPCHANGE changeInfo, LIST_DEVICEINFO deviceInfo )
        {

            // The ping targets the device's current address. A device that does not answer is sent
            // the change only through ChangeDeviceIP, which the code passes the MAC address in the
            // request.
            if (!PingTester.PingTest(deviceInfo.IPADDR))
            {
                m_connector.ChangeDeviceIP(changeInfo);
            }
            else
            {
                // The vendor branches are separate ifs, not else-ifs. A vendor code that matches
                // none of the four values sends nothing, although the row is still removed below.
                if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.WTC210) //camera wtc210
                {
                    ChangCamIPWebAPI(changeInfo, deviceInfo);
                }

                if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.UDP) //camera udp
                {
                    m_connector.ChangeDeviceIP(changeInfo);
                    IPChangeStatus(deviceInfo.MACADDR, "ip change successful");
                }

                if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.ASUS_AIBOX) //AiBox Rest
                {
                    ChangAiBoxIPWebAPI(changeInfo, deviceInfo);
                    
                }

                if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.GOODRISE_AIBOX) //AiBox Udp
                {
                    m_connector.ChangeDeviceIP(changeInfo);
                    IPChangeStatus(deviceInfo.MACADDR, "ip change successful");
                }
            }

            // Removal is keyed by the MAC address and is queued on the UI thread. It happens
            // whether the change reported success or not.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                mainWindow.DeleteDeviceItem(changeInfo.strMacAddr);
            }));
        }

        /// <summary>
        /// Changes a camera's network settings through its web API in three requests to the current
        /// address: a login that yields a session id, a GET of the current network JSON, and a POST
        /// of that JSON with the ipv4 fields replaced. Editing the fetched JSON instead of building
        /// a new one keeps every field the code does not set at the device's current value.
        /// </summary>
        private void ChangCamIPWebAPI(DEVICE_IPCHANGE changeInfo, LIST_DEVICEINFO deviceInfo)
        {
            //최초 로그인하여 ISESSIONID를 얻는다.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            JObject auth = new JObject();
            auth.Add("userid", mainWindow.GetAccountID(deviceInfo));
            auth.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
            // The cast applies to TotalSeconds before the multiply, so the value is whole Unix
            // seconds times 1000. For example, 12.7 seconds becomes 12 and then 12000.
            auth.Add("timestamp", (Int64)t.TotalSeconds * 1000);
            JObject json_post = new JObject();
            json_post.Add("login", auth);


            string strRetData = "";
            // The URI uses the device's HTTP scheme, current IP and HTTP port. The CGI path comes
            // from HttpConnector for the login step.
            string strURI = string.Format("{0}://{1}:{2}/cgi-bin/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN));
            if (HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.POST
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                bySendBuffer = Encoding.UTF8.GetBytes(json_post.ToString())
            }, ref strRetData) == false)
            {
                // On transport failure the text returned in strRetData becomes the status shown
                // for this MAC address.
                IPChangeStatus(deviceInfo.MACADDR, strRetData);
                return;
            }

            // A login reply that is not JSON is treated as a device that does not speak this API.
            // The request falls back to ChangeDeviceIP without a status message.
            try
            {
                json_post = JObject.Parse(strRetData);
            }
            catch
            {
                m_connector.ChangeDeviceIP(changeInfo);
                return;
            }


            JToken jsonToken_Message = json_post["message"];
            JToken jsonToken_Status = json_post["status"];

            // A missing field, a message other than "Success", or a status other than 200 is
            // logged against the IP and ends the attempt. No status is sent for these cases, so
            // the status row stays as it was.
            if (jsonToken_Message == null || jsonToken_Status == null)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "IPSETUP", deviceInfo.IPADDR, "Login process failed for camera setup");
                return;
            }
            else if (!jsonToken_Message.ToString().Equals("Success") || jsonToken_Status.ToObject<int>() != 200)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "IPSETUP", deviceInfo.IPADDR, "Login process failed for camera setup");
                return;
            }

            // The session id is stored on the device object only when the full
            // data.login.ISESSIONID path exists. Otherwise the previous value stays and is what
            // the cookie below carries.
            if (json_post["data"] != null && json_post["data"]["login"] != null && json_post["data"]["login"]["ISESSIONID"] != null)
            {
                deviceInfo.strLoginISESSIONID = json_post["data"]["login"]["ISESSIONID"].ToString();
            }

            //POST에 coocke를 얻기 위해서 일단 get 으로 호출하여 Network 정보를 모두 가져온다
            //최초 호출은 현재 적용된 Network 정보이므로 그대로 사용
            strURI = string.Format("{0}://{1}:{2}/cgi-bin/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET));
            // The session cookie is formatted as ISESSIONID=<id> from the value stored on the
            // device object.
            if (HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.GET
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                strCookie = string.Format("ISESSIONID={0}", deviceInfo.strLoginISESSIONID)
            }, ref strRetData) == false)
            {
                IPChangeStatus(deviceInfo.MACADDR, strRetData);
                return;
            }

            // MainWindow.TryParse is checked for null, which is what this code treats as a reply
            // that could not be parsed.
            json_post = MainWindow.TryParse(strRetData);
            if (json_post == null)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information acqusition failure");
                return;
            }

            jsonToken_Message = json_post["message"];
            jsonToken_Status = json_post["status"];

            // The same Success/200 test as the login, but this time a failure is both logged and
            // shown in the status window.
            if (jsonToken_Message == null || jsonToken_Status == null
                || !jsonToken_Message.ToString().Equals("Success") || jsonToken_Status.ToObject<int>() != 200)
            {
                mainWindow.LogView(LOGLEVEL.ERROR, "IPSETUP", deviceInfo.IPADDR, "FAIL : Network Information acqusition failure");
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information acqusition failure");
                return;
            }

            // jsonTokenData is the outer "data" object. That whole object is what gets posted back
            // later.
            JToken jsonTokenData = json_post["data"];
            if( jsonTokenData == null)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information Jason failure");
                return;
            }

            // The settings are read from data.data.ipv4 of the reply, which is one level below the
            // object that is posted back.
            JToken jsonTokennetwork = jsonTokenData["data"]["ipv4"];
            if( jsonTokennetwork == null)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information Jason failure");
                return;
            }

            // nNetworkType 1 is the DHCP choice from the combo; any other value sends dhcpon as
            // false.
            bool dhcpon = false;
            if (changeInfo.nNetworkType == 1)
                dhcpon = true;
            // Only keys that already exist are replaced, so the posted JSON keeps the device's own
            // set of keys. Because the JToken indexer returns children of the same tree, these
            // edits change jsonTokenData in place.
            if (jsonTokennetwork["dhcpon"] != null) jsonTokennetwork["dhcpon"] = dhcpon;                   //bool,    dhcp on
            if (jsonTokennetwork["dns1"] != null) jsonTokennetwork["dns1"] = changeInfo.strDNS1;            //string,  dns 1
            if (jsonTokennetwork["dns2"] != null) jsonTokennetwork["dns2"] = changeInfo.strDNS2;            //string,  dns 2
            if (jsonTokennetwork["ipaddr"] != null) jsonTokennetwork["ipaddr"] = changeInfo.strNewIP;       //string,  ip address
            if (jsonTokennetwork["gateway"] != null) jsonTokennetwork["gateway"] = changeInfo.strGatWay;    //string,  gateway address
            if (jsonTokennetwork["subnet"] != null) jsonTokennetwork["subnet"] = changeInfo.strSubNetmask;  //string,  subnet address

            // The POST uses the same CGI and cookie as the GET. Only the method and the body,
            // which is the edited data object, differ.
            strURI = string.Format("{0}://{1}:{2}/cgi-bin/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET));
            if (HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_NETWORK_INFO_STEP2_GET,
                strUri = strURI,
                strID = mainWindow.GetAccountID(deviceInfo),
                strPasswd = mainWindow.GetAccountPass(deviceInfo),
                httpType = HTTP_TYPE.POST,
                httpConType = HTTP_CONTYPE.JSON,
                strCookie = string.Format("ISESSIONID={0}", deviceInfo.strLoginISESSIONID),
                bySendBuffer = Encoding.UTF8.GetBytes(jsonTokenData.ToString())
            }, ref strRetData) == false)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information Jason failure");
                return;
            }

            // Success here means the POST request returned true. The device is not contacted at
            // its new address to confirm the change.
            IPChangeStatus(deviceInfo.MACADDR, "ip change successful");
        }



        /// <summary>
        /// Changes an AI box's network settings with two digest-authenticated requests to the same
        /// path: a GET of the current JSON, then a POST of that JSON with the eth0 fields replaced.
        /// </summary>
        private void ChangAiBoxIPWebAPI(DEVICE_IPCHANGE changeInfo, LIST_DEVICEINFO deviceInfo)
        {
            string strRetData = "";
            string strURI = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_ADBOX_IPADDR));
            if (HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_IPADDR
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.GET
                ,
                HeaderTable = null
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                httpAuth = HTTP_AUTH.DIGEST
            }, ref strRetData) == false)
            {
                IPChangeStatus(deviceInfo.MACADDR, strRetData);
                return;
            }

            // A null from TryParse and a missing eth0 object produce the same status text. Neither
            // case sends anything to the device.
            JObject json = MainWindow.TryParse(strRetData);
            if (json == null)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information Jason failure");
                return;
            }
            // The settings live under the top-level eth0 key. Only that object is edited, and the
            // whole document is posted back.
            JToken jsonToken_eth0 = json["eth0"];
            if (jsonToken_eth0 == null)
            {
                IPChangeStatus(deviceInfo.MACADDR, "FAIL : Network Information Jason failure");
                return;
            }

            bool dhcpon = false;
            if (changeInfo.nNetworkType == 1)
                dhcpon = true;
            // Only keys present in the fetched eth0 object are replaced. For example, if the reply
            // has no dns2 key, none is added.
            if (jsonToken_eth0["dhcpon"] != null) jsonToken_eth0["dhcpon"] = dhcpon;
            if (jsonToken_eth0["dns1"] != null) jsonToken_eth0["dns1"] = changeInfo.strDNS1;
            if (jsonToken_eth0["dns2"] != null) jsonToken_eth0["dns2"] = changeInfo.strDNS2;
            if (jsonToken_eth0["ipaddr"] != null) jsonToken_eth0["ipaddr"] = changeInfo.strNewIP;
            if (jsonToken_eth0["gateway"] != null) jsonToken_eth0["gateway"] = changeInfo.strGatWay;
            if (jsonToken_eth0["subnet"] != null) jsonToken_eth0["subnet"] = changeInfo.strSubNetmask;

            strURI = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_ADBOX_IPADDR));
            // The POST gets an explicit nTimeOutTime of 2000. The GET above has none set.
            bool bRet = HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_IPADDR
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.POST
                ,
                HeaderTable = null
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                httpAuth = HTTP_AUTH.DIGEST
                ,
                bySendBuffer = Encoding.UTF8.GetBytes(json.ToString())
                ,
                nTimeOutTime = 2000
            }, ref strRetData);

            // Only the POST's return value decides the message. The reply body is not checked for
            // a status.
            if (bRet)
            {
                IPChangeStatus(deviceInfo.MACADDR, "ip change successful");
            }
            else
            {
                IPChangeStatus(deviceInfo.MACADDR, "IP change failed");
            }

            
        }

        /// <summary>
        /// Called from worker threads. The update is queued on the UI thread and dropped if the
        /// status window is gone or has not finished loading.
        /// </summary>
        public void IPChangeStatus(string strMacAddrs, string strStatus)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // IsLoaded is false once the user closes the window, so late results after a close
                // are discarded instead of reaching a closed window.
                if (statusView != null && statusView.IsLoaded)
                {
                    statusView.IPChangeStatus(strMacAddrs, strStatus);
                }
            }));
        }

        /// <summary>
        /// Same marshaling as IPChangeStatus, for callers that report a device's current IP and
        /// network type by MAC address.
        /// </summary>
        public void CallIPStatus(string strMacAddrs, string strIP, int nNetworkType)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (statusView != null && statusView.IsLoaded)
                {
                    statusView.CallIPStatus(strMacAddrs, strIP, nNetworkType);
                }
            }));
        }


        /// <summary>
        /// Loads a device into the form. It resets the port controls, copies the address fields
        /// into the octet boxes, sets the network-type combo, and starts a vendor-specific fetch of
        /// the port settings.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            // Port controls are re-enabled and cleared first, so a device of another vendor does
            // not inherit the disabled state or the port values left by a previous selection.
            TB_HTTP_PORT.IsEnabled = true;
            TB_RTSP_PORT.IsEnabled = true;
            SinglePortBtn.IsEnabled = true;
            MultiPortBtn.IsEnabled = true;
            TB_HTTP_PORT.Text = "";
            TB_RTSP_PORT.Text = "";


            // Null leaves everything else unchanged, including m_selectedDeviceinfo.
            if (selectedDeviceinfo == null)
                return;

            m_selectedDeviceinfo = selectedDeviceinfo;

            // Octets are copied only when the string splits into exactly four parts. Otherwise the
            // boxes keep their previous text.
            string[] ip = selectedDeviceinfo.IPADDR.Split('.');
            if (ip.Length == 4)
            {
                IPtextIPAddr.text1.Text = ip[0];
                IPtextIPAddr.text2.Text = ip[1];
                IPtextIPAddr.text3.Text = ip[2];
                IPtextIPAddr.text4.Text = ip[3];
            }

            // A null mask ends loading early, so the gateway, DNS, network type and port steps
            // below are skipped for that device.
            if (selectedDeviceinfo.SubnetMask == null)
                return;

            string[] sub = selectedDeviceinfo.SubnetMask.Split('.');
            if (sub.Length == 4)
            {
                IPtextSubnet.text1.Text = sub[0];
                IPtextSubnet.text2.Text = sub[1];
                IPtextSubnet.text3.Text = sub[2];
                IPtextSubnet.text4.Text = sub[3];
            }

            // GateWay, DNS1 and DNS2 are split without a null check, so they must be non-null
            // whenever SubnetMask is.
            string[] gateway = selectedDeviceinfo.GateWay.Split('.');
            if (gateway.Length == 4)
            {
                IPtextGateway.text1.Text = gateway[0];
                IPtextGateway.text2.Text = gateway[1];
                IPtextGateway.text3.Text = gateway[2];
                IPtextGateway.text4.Text = gateway[3];
            }

            string[] DNS1 = selectedDeviceinfo.DNS1.Split('.');
            if (DNS1.Length == 4)
            {
                IPtextDNS1.text1.Text = DNS1[0];
                IPtextDNS1.text2.Text = DNS1[1];
                IPtextDNS1.text3.Text = DNS1[2];
                IPtextDNS1.text4.Text = DNS1[3];
            }
            string[] DNS2 = selectedDeviceinfo.DNS2.Split('.');
            if (DNS2.Length == 4)
            {
                IPtextDNS2.text1.Text = DNS2[0];
                IPtextDNS2.text2.Text = DNS2[1];
                IPtextDNS2.text3.Text = DNS2[2];
                IPtextDNS2.text4.Text = DNS2[3];
            }

            // Setting SelectedIndex raises CB_networkType_SelectionChanged when the index changes,
            // which enables or disables the address boxes to match.
            if (m_selectedDeviceinfo.mDeviceData.net_type == (int)Define.NetworkType.DHCP)
            {
                CB_networkType.SelectedIndex = 1;
            }
            else
            {
                CB_networkType.SelectedIndex = 0;
            }

            // Unix time since 1970-01-01 UTC, turned below into whole seconds times 1000 for the
            // login timestamp.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);

            // For this vendor only a login request is sent here, through HttpDeviceInfo with an
            // empty path and cookie. The method does not use its result.
            if (m_selectedDeviceinfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.WTC210)
            {
                JObject auth = new JObject();
                auth.Add("userid", mainWindow.GetAccountID(m_selectedDeviceinfo));
                auth.Add("passwd", mainWindow.GetAccountPass(m_selectedDeviceinfo));
                auth.Add("timestamp", (Int64)t.TotalSeconds * 1000);
                JObject json_post = new JObject();
                json_post.Add("login", auth);

                // Base URI only, with no CGI path; HttpDeviceInfo is given the step type
                // separately.
                string strURI = string.Format("{0}://{1}:{2}", Define.GetHttpType(m_selectedDeviceinfo.nHttpType), m_selectedDeviceinfo.IPADDR, m_selectedDeviceinfo.HTTPPort);
                HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN, strURI, "", mainWindow.GetAccountID(m_selectedDeviceinfo), mainWindow.GetAccountPass(m_selectedDeviceinfo), HTTP_TYPE.POST, json_post.ToString(), "");
            }
            else if (m_selectedDeviceinfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.ASUS_AIBOX
                || m_selectedDeviceinfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.GOODRISE_AIBOX)
            {
                // The ports are fetched only for devices whose PING text contains "ok" in any
                // letter case. A null PING skips the fetch.
                if (m_selectedDeviceinfo.PING != null && m_selectedDeviceinfo.PING.ToLower().Contains("ok"))
                {
                    // The fetch runs off the UI thread. GetAiBoxNetwork queues its writes to the
                    // port boxes back to the dispatcher.
                    Thread thrUpdate = new Thread(() => {
                        GetAiBoxNetwork(m_selectedDeviceinfo);
                    });
                    thrUpdate.Start();

                }
            }
            else if(m_selectedDeviceinfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.UDP)
            {
                // For this vendor the ports are shown read-only and both port buttons are
                // disabled; ChangePort has no branch for it.
                TB_HTTP_PORT.Text = Convert.ToString(m_selectedDeviceinfo.HTTPPort);
                TB_RTSP_PORT.Text = Convert.ToString(m_selectedDeviceinfo.RtspPort);
                TB_HTTP_PORT.IsEnabled = false;
                TB_RTSP_PORT.IsEnabled = false;
                SinglePortBtn.IsEnabled = false;
                MultiPortBtn.IsEnabled = false;
            }
        }

        /// <summary>
        /// Runs on a worker thread. It reads the box's port JSON and, on success, updates the
        /// device object and the port boxes on the UI thread. On failure nothing changes and the
        /// boxes stay cleared.
        /// </summary>
        private void GetAiBoxNetwork( LIST_DEVICEINFO deviceInfo )
        {
            string strRetData = "";
            // Uses the same path as ChangeAiBoxPort, so the form shows the same https and rtsp
            // values that the port change edits.
            string strUri = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_ADBOX_PORT));
            if (HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                strUri = strUri
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.GET
                ,
                HeaderTable = null
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                httpAuth = HTTP_AUTH.DIGEST
            }, ref strRetData))
            {
                // strRetData is read inside the dispatched action. Parsing and the writes to the
                // device object both happen on the UI thread.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    JObject json = MainWindow.TryParse(strRetData);
                    if (json == null)
                        return;
                    // The box's "https" value is stored as HTTPPort. Every later URI for this
                    // device is then built with that port.
                    if (json["https"] != null) deviceInfo.HTTPPort = json["https"].ToObject<int>();
                    if (json["rtsp"] != null) deviceInfo.RtspPort = json["rtsp"].ToObject<int>();

                    TB_HTTP_PORT.Text = Convert.ToString(deviceInfo.HTTPPort);
                    TB_RTSP_PORT.Text = Convert.ToString(deviceInfo.RtspPort);

                }));
            }
        }

        /// <summary>
        /// Index 0 is static addressing and enables all address boxes. Any other index, including
        /// DHCP (1) and no selection (-1), disables them.
        /// </summary>
        private void CB_networkType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CB_networkType.SelectedIndex == 0)
            {
                IPtextIPAddr.IsEnabled = true;
                IPtextSubnet.IsEnabled = true;
                IPtextGateway.IsEnabled = true;
                IPtextDNS1.IsEnabled = true;
                IPtextDNS2.IsEnabled = true;
            }
            else
            {
                IPtextIPAddr.IsEnabled = false;
                IPtextSubnet.IsEnabled = false;
                IPtextGateway.IsEnabled = false;
                IPtextDNS1.IsEnabled = false;
                IPtextDNS2.IsEnabled = false;
            }
        }

        /// <summary>
        /// Changes the HTTP and RTSP ports of the selected device. The values are validated before
        /// the selection check, and the change runs on a worker thread reporting to a new
        /// CommonStatusView2.
        /// </summary>
        private void Btn_Click_SinglePort(object sender, RoutedEventArgs e)
        {
            int rtspport = 0;
            int httpport = 0;
            // If the RTSP text does not parse, the HTTP line is never reached, so both stay 0. A
            // value of 0 then fails the range check below and shows the message.
            try
            {
                rtspport = Convert.ToInt32(TB_RTSP_PORT.Text);
                httpport = Convert.ToInt32(TB_HTTP_PORT.Text);
            }
            catch
            {

            }

            // RTSP accepts 554 or 1024 to 65535. For example, 8554 passes, while 1000 and 70000
            // are rejected.
            if (rtspport != 554)
            {
                if (rtspport < 1024 || rtspport > 65535)
                {
                    MessageBox.Show("Rtsp Port number must be 554 or large than 1024. [554, 1024 ~65535]");
                    return;
                }
            }

            // HTTP accepts 80 or 1024 to 65535. For example, 8080 passes and 443 is rejected.
            if(httpport != 80)
            {
                if (httpport < 1024 || httpport > 65535)
                {
                    MessageBox.Show("Http Port number must be 80 or large than 1024. [80, 1024 ~65535]");
                    return;
                }
            }

            List<LIST_DEVICEINFO> deviceList = new List<LIST_DEVICEINFO>();

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            // Answering No returns before anything is changed on the device object.
            if (MessageBox.Show(string.Format("Change settings for {0}?", m_selectedDeviceinfo.IPADDR), "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            // The target ports are stored on the device object itself, which ChangePort and its
            // helpers read.
            m_selectedDeviceinfo.nToRtspPort = rtspport;
            m_selectedDeviceinfo.nToHttpPort = httpport;
            deviceList.Add(m_selectedDeviceinfo);

            // The status window is shown and given the list before the worker starts, so
            // SendMessage has a loaded window to update.
            m_commonStatusView = new CommonStatusView2();
            m_commonStatusView.Topmost = true;
            m_commonStatusView.Show();
            m_commonStatusView.SetDeviceList(deviceList);

            // The lambda reads the m_selectedDeviceinfo field when the thread runs, not a copy
            // taken at click time.
            Thread thrUpdateStatus = new Thread(() => {
                ChangePort(m_selectedDeviceinfo);

            });
            thrUpdateStatus.Start();

        }

        /// <summary>
        /// Applies the validated ports to every checked device, either all the same or increasing
        /// by one per device. One worker thread is started per device.
        /// </summary>
        private void Btn_Click_MultiPort(object sender, RoutedEventArgs e)
        {
            int rtspport = 0;
            int httpport = 0;
            try
            {
                rtspport = Convert.ToInt32(TB_RTSP_PORT.Text);
                httpport = Convert.ToInt32(TB_HTTP_PORT.Text);
            }
            catch
            {

            }

            if (rtspport != 554)
            {
                if (rtspport < 1024 || rtspport > 65535)
                {
                    MessageBox.Show("Rtsp Port number must be 554 or large than 1024. [554, 1024 ~65535]");
                    return;
                }
            }

            if (httpport != 80)
            {
                if (httpport < 1024 || httpport > 65535)
                {
                    MessageBox.Show("Http Port number must be 80 or large than 1024. [80, 1024 ~65535]");
                    return;
                }
            }

            // Validation happens before the checked list is read, so an invalid port gives its
            // message even when nothing is checked.
            List<LIST_DEVICEINFO> deviceList = mainWindow.GetCheckedDevice();
            if (deviceList.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            if (MessageBox.Show("Do you really want to do Setup?", "Message", MessageBoxButton.YesNo) == MessageBoxResult.No)
            {
                return;
            }

            m_commonStatusView = new CommonStatusView2();
            m_commonStatusView.Topmost = true;
            m_commonStatusView.Show();
            m_commonStatusView.SetDeviceList(deviceList);

            foreach (var deviceInfo in deviceList)
            {
                // With increasing ports, each device takes the current values and then both are
                // incremented. For example, HTTP 8080 and RTSP 8554 over three devices give
                // 8080/8554, 8081/8555 and 8082/8556. Only the starting values were range-checked.
                if (CB_IncreasePort.IsChecked == true)
                {
                    deviceInfo.nToHttpPort = httpport++;
                    deviceInfo.nToRtspPort = rtspport++;
                }
                else
                {
                    deviceInfo.nToHttpPort = httpport;
                    deviceInfo.nToRtspPort = rtspport;
                }

                // Each device's target ports are assigned on the UI thread before its thread
                // starts, and foreach gives each lambda its own deviceInfo.
                Thread thrUpdateStatus = new Thread(() => {
                    ChangePort(deviceInfo);

                });
                thrUpdateStatus.Start();

            }
        }

        /// <summary>
        /// Routes one port change by vendor code. The initial ping's result is not used to choose
        /// the route. A vendor with no branch here gets no request and no status message.
        /// </summary>
        private void ChangePort(LIST_DEVICEINFO deviceInfo)
        {
            PingTester.PingTest(deviceInfo.IPADDR);

            if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.WTC210)
            {
                ChangeCamPort(deviceInfo);
            }
            if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.ASUS_AIBOX) //AiBox Setting
            {
                ChangeAiBoxPort(deviceInfo);
            }
            if (deviceInfo.mDeviceData.vend[(int)IDX.Vendor] == (int)Vendor.GOODRISE_AIBOX) //AiBox Setting
            {
                ChangeAiBoxPort(deviceInfo);
            }
        }

        /// <summary>
        /// For this vendor only a login request is sent, with the LOGIN_FORSET step and an empty
        /// path and cookie. The target ports stored on the device object are not sent by this
        /// method.
        /// </summary>
        private void ChangeCamPort(LIST_DEVICEINFO deviceInfo)
        {
            //최초 로그인하여 ISESSIONID를 얻는다.
            TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
            JObject auth = new JObject();
            auth.Add("userid", mainWindow.GetAccountID(deviceInfo));
            auth.Add("passwd", mainWindow.GetAccountPass(deviceInfo));
            auth.Add("timestamp", (Int64)t.TotalSeconds * 1000);
            JObject json_post = new JObject();
            json_post.Add("login", auth);

            string strURI = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort);
            // Nothing here reports to the status window. Any progress message for this vendor has
            // to come through SendMessage from elsewhere.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_NETWORK_INFO_STEP1_LOGIN_FORSET, strURI, "", mainWindow.GetAccountID(deviceInfo), mainWindow.GetAccountPass(deviceInfo), HTTP_TYPE.POST, json_post.ToString(), "");
        }

        /// <summary>
        /// Reads the box's port JSON, replaces the https and rtsp values with the target ports, and
        /// posts it back. Every exit reports through SendMessage with bIsDone set to true, so each
        /// device's row is closed whatever the outcome.
        /// </summary>
        private void ChangeAiBoxPort(LIST_DEVICEINFO deviceInfo)
        {
            string strRetData = "";
            // Both requests go to the device's current HTTPPort, not the target one.
            string strURI = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_ADBOX_PORT));
            if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_PORT
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.GET
                ,
                HeaderTable = null
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                httpAuth = HTTP_AUTH.DIGEST
            },ref strRetData))
            {
                // On transport failure the returned text becomes the device's final message.
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }

            JObject json = MainWindow.TryParse(strRetData);
            if (json == null)
            {
                SendMessage(deviceInfo.IPADDR, "FAIL : Network Information Jason failure", true);
                return;
            }
            // Keys missing from the reply are not added. For example, a reply without "rtsp"
            // leaves the RTSP port unchanged even though a target was set.
            if (json["https"] != null) json["https"] = deviceInfo.nToHttpPort;
            if (json["rtsp"] != null) json["rtsp"] = deviceInfo.nToRtspPort;

            strURI = string.Format("{0}://{1}:{2}/{3}", Define.GetHttpType(deviceInfo.nHttpType), deviceInfo.IPADDR, deviceInfo.HTTPPort, HttpConnector.GetHttpProtocol(Interface.HTTP_GET_CGI.SET_ADBOX_PORT));
            // This POST is given nTimeOutTime 2000. The GET before it has no explicit timeout.
            if (!HttpConnector.HttpInterfaceRun(new HttpSenderModel
            {
                type = HTTP_GET_CGI.SET_ADBOX_PORT
                ,
                strUri = strURI
                ,
                strID = mainWindow.GetAccountID(deviceInfo)
                ,
                strPasswd = mainWindow.GetAccountPass(deviceInfo)
                ,
                httpType = HTTP_TYPE.POST
                ,
                HeaderTable = null
                ,
                httpConType = HTTP_CONTYPE.JSON
                ,
                httpAuth = HTTP_AUTH.DIGEST
                ,
                bySendBuffer = Encoding.UTF8.GetBytes(json.ToString())
                ,
                nTimeOutTime = 2000
            }, ref strRetData))
            {
                // Success or failure depends only on the POST's return value.
                SendMessage(deviceInfo.IPADDR, strRetData, true);
                return;
            }
            else
            {
                SendMessage(deviceInfo.IPADDR, "Port change successful", true);
            }
        }

        /// <summary>
        /// Sends the target ports in the device's stored network JSON, using the session id saved
        /// from a login. json_DeviceFromWebNetwork and strLoginISESSIONID must already be set on
        /// the device object.
        /// </summary>
        public void DeviceSetup(LIST_DEVICEINFO deviceinfo)
        {
            //send port change to device
            JObject json_post = deviceinfo.json_DeviceFromWebNetwork;
            // json_post refers to the same JObject as json_DeviceFromWebNetwork. These writes
            // change the stored object, and the ToString below sends the edited version.
            json_post["rtspport"] = deviceinfo.nToRtspPort;
            json_post["httpport"] = deviceinfo.nToHttpPort;

            string strURI = string.Format("{0}://{1}:{2}", Define.GetHttpType(deviceinfo.nHttpType), deviceinfo.IPADDR, deviceinfo.HTTPPort);
            // The URI is only scheme, IP and current HTTP port. HttpDeviceInfo is given the
            // STEP3_SET type and the session id separately.
            HttpConnector.HttpDeviceInfo(HTTP_GET_CGI.SET_NETWORK_INFO_STEP3_SET, strURI, "", mainWindow.GetAccountID(deviceinfo), mainWindow.GetAccountPass(deviceinfo), HTTP_TYPE.POST, deviceinfo.json_DeviceFromWebNetwork.ToString(), deviceinfo.strLoginISESSIONID);
        }

        /// <summary>
        /// Shows the rtspport and httpport values from the device's stored network JSON in the port
        /// boxes, on the UI thread, so it can be called from any thread.
        /// </summary>
        public void SetControl(LIST_DEVICEINFO deviceinfo)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A null JSON object leaves the boxes untouched.
                JObject json_post = deviceinfo.json_DeviceFromWebNetwork;
                if (json_post == null)
                {
                    return;
                }
                // A missing key makes the indexer return null, and the ToString call throws, which
                // is caught. For example, if rtspport exists but httpport does not, the RTSP box
                // is updated and the HTTP box keeps its old text.
                try
                {
                    TB_RTSP_PORT.Text = json_post["rtspport"].ToString();
                    TB_HTTP_PORT.Text = json_post["httpport"].ToString();
                }
                catch (Exception)
                {

                }
            }));
        }
        /// <summary>
        /// Called from worker threads. It queues the message on the UI thread and drops it if the
        /// port status window is closed or not yet loaded.
        /// </summary>
        public void SendMessage(string strIP, string strMessage, bool bIsDone)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // m_commonStatusView is replaced by each port button click, so a late message from
                // an earlier run goes to the newest window.
                if (m_commonStatusView != null && m_commonStatusView.IsLoaded)
                {
                    m_commonStatusView.SendMessage(strIP, strMessage, bIsDone);
                }
            }));
        }

    }
}
