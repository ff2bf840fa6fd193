/*
 * A WPF window for entering or editing one device's connection record: its IP, HTTP port, scheme,
 * login, and a device type kept in byte index 2 of the record's vend array. SetInit and SelectItem
 * both copy a record into the controls. The Add, Delete and Edit handlers build a fresh record
 * from the controls through GetDeviceInfo and pass it to the owning MainWindow. The m_bAiBridge
 * flag is set when a record is loaded and lets an edit write the AI bridge subtype back. Closing
 * the window notifies MainWindow.
 */
using static DeviceManager.Model.Define;
using System;
using System.Configuration;
using System.Windows;
using System.Windows.Markup;

namespace DeviceManager.View
{
    /// <summary>
    /// DeviceEditor.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class DeviceEditor : Window
    {
        MainWindow mainWindow;
        /// <summary>
        /// True when the last loaded record had the AIBRIDGE type. AIBOX and AIBRIDGE share one
        /// radio button, so only this flag lets GetDeviceInfo(true) restore AIBRIDGE.
        /// </summary>
        bool m_bAiBridge;
        public DeviceEditor(MainWindow _mainWindow)
        {
            this.mainWindow = _mainWindow;
            InitializeComponent();
            // Until a record is loaded, a new entry starts as an HTTP camera.
            this.rb_itemHTTP.IsChecked = true;
            this.rb_DeviceType_CAMERA.IsChecked = true;
            // The AI box button's label comes from the AIBoxName app setting.
            rb_DeviceType_AIBOX.Content = ConfigurationManager.AppSettings["AIBoxName"];
        }


        /// <summary>
        /// A null record returns early and leaves every control as it was.
        /// </summary>
        public void SetInit(LIST_DEVICEINFO selectedDeviceinfo)
        {

            if (selectedDeviceinfo == null)
            {
                return;
            }



            Tv_ItemIP.Text = selectedDeviceinfo.IPADDR; 

            if (selectedDeviceinfo.nHttpType == (int)DEVICE_HTTP_TYPE.HTTP)
            {
                this.rb_itemHTTP.IsChecked = true;
            }
            else
            {
                // Any scheme other than HTTP leaves this button unchecked, and GetDeviceInfo reads
                // that as HTTPS.
                this.rb_itemHTTP.IsChecked = false;
            }
            // If the type byte matches none of these types, the type button checked before stays
            // checked.
            if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.CAMERA)
            {
                this.rb_DeviceType_CAMERA.IsChecked = true;
            }
            else   if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.NVR)
            {
                this.rb_DeviceType_DVR.IsChecked = true;
            }
            else if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBOX || selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBRIDGE)
            {
                this.rb_DeviceType_AIBOX.IsChecked = true;
            }
            // This is set outside the branches, so loading a camera record clears a flag left by
            // an earlier AI bridge record.
            m_bAiBridge = selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBRIDGE;
            Tv_ItemHttpPort.Text = string.Format("{0}", selectedDeviceinfo.HTTPPort);
            Tv_ItemID.Text = selectedDeviceinfo.ID;
            Tv_ItemPasswd.Password = selectedDeviceinfo.strPasswd;
        }

        private void bt_ListAdd(object sender, RoutedEventArgs e)
        {
            var deviceinfo = GetDeviceInfo();
            if(deviceinfo ==null)
            {
                return;
            }
            this.mainWindow.AddDeviceList(deviceinfo);
        }
        private void bt_ListDel(object sender, RoutedEventArgs e)
        {
            // Delete also builds a full record from the controls, so a bad port blocks the delete.
            var deviceinfo = GetDeviceInfo();
            if (deviceinfo == null)
            {
                return;
            }
            this.mainWindow.DelDeviceList(deviceinfo);
        }
        private void bt_ListEdit(object sender, RoutedEventArgs e)
        {
            // Edit passes true so that a loaded AIBRIDGE record keeps its type. Add and Delete
            // write AIBOX for the same button.
            var deviceinfo = GetDeviceInfo(true);
            if (deviceinfo == null)
            {
                return;
            }
            this.mainWindow.EditDeviceList(deviceinfo);
        }
        public void SelectItem(LIST_DEVICEINFO  selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
            {
                return;
            }

            Tv_ItemIP.Text = selectedDeviceinfo.IPADDR;

            if (selectedDeviceinfo.nHttpType == (int)DEVICE_HTTP_TYPE.HTTP)
            {
                this.rb_itemHTTP.IsChecked = true;
            }
            else
            {
                this.rb_itemHTTP.IsChecked = false;
            }
            if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.CAMERA)
            {
                this.rb_DeviceType_CAMERA.IsChecked = true;
            }
            else if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.NVR)
            {
                this.rb_DeviceType_DVR.IsChecked = true;
            }
            else if (selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBOX || selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBRIDGE)
            {
                this.rb_DeviceType_AIBOX.IsChecked = true;
            }
            m_bAiBridge = selectedDeviceinfo.mDeviceData.vend[2] == (byte)DEVICE_TYPE.AIBRIDGE;
            Tv_ItemHttpPort.Text = string.Format("{0}", selectedDeviceinfo.HTTPPort);
            Tv_ItemID.Text = selectedDeviceinfo.ID;
            Tv_ItemPasswd.Password = selectedDeviceinfo.strPasswd;
        }


        /// <summary>
        /// Returns null after showing a message when the port is empty or won't parse; callers then
        /// do nothing.
        /// </summary>
        LIST_DEVICEINFO GetDeviceInfo(bool bEdit = false)
        {

            // Only the port text is tested here; the IP text is copied as it is, even when empty.
            if (string.IsNullOrEmpty(Tv_ItemHttpPort.Text))
            {
                MessageBox.Show("No IP entered.");
                return null;
            }
            var item = new LIST_DEVICEINFO();

            item.IPADDR = Tv_ItemIP.Text ;

            try
            {
                // For example, "80a" throws FormatException and "99999999999" throws
                // OverflowException; both are caught below.
                item.HTTPPort = int.Parse(Tv_ItemHttpPort.Text);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
                item.HTTPPort = 0;
                MessageBox.Show("Please enter a Port value normally.");
                return null;
            }
            item.ID = Tv_ItemID.Text ;
            item.strPasswd = Tv_ItemPasswd.Password ;
            if(rb_itemHTTP.IsChecked == true)
            {
                item.nHttpType = (int)DEVICE_HTTP_TYPE.HTTP;
            }
            else
            {
                item.nHttpType = (int)DEVICE_HTTP_TYPE.HTTPS;

            }


            // If no type button is checked, vend[2] keeps whatever value the new record starts
            // with.
            if (rb_DeviceType_CAMERA.IsChecked == true)
            {
                item.mDeviceData.vend[2] = (byte)DEVICE_TYPE.CAMERA;

            }else if (rb_DeviceType_DVR.IsChecked == true)
            {
                item.mDeviceData.vend[2] = (byte)DEVICE_TYPE.NVR;
            }
            else if (rb_DeviceType_AIBOX.IsChecked == true)
            {
                // For example, with the AI box button checked and an AIBRIDGE record loaded, Edit
                // writes AIBRIDGE while Add writes AIBOX.
                item.mDeviceData.vend[2] = bEdit && m_bAiBridge ? (byte)DEVICE_TYPE.AIBRIDGE : (byte)DEVICE_TYPE.AIBOX;
            }


            return item;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Tells MainWindow that this editor closed, tagged with its view type.
            this.mainWindow.SendClose(VIEWTYPE.DEVICE_EDITOR);
        }
    }
}
