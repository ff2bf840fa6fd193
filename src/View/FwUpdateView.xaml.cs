/*
 * Lets the user pick a firmware file, holds one selected device, and on either update button opens
 * a modal MultiThreadStatusView with the file path, the file name and a device list. The
 * single-update button sends only the device last given to SetSelectedDevice. The multi-update
 * button sends the devices returned by the main window's GetCheckedDevice. Both buttons stop with
 * a message box unless a file has been chosen first. SetStatus moves status updates onto the UI
 * thread and forwards them to the status window most recently opened.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Windows;
using System.Windows.Controls;

namespace DeviceManager.View
{
    /// <summary>
    /// FwUpdateView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FwUpdateView : UserControl
    {
        MainWindow mainWindow;
        string fileName;
        string fileFullName;
        /// <summary>
        /// Stays null until SetSelectedDevice receives a non-null device. A later null argument is
        /// ignored, so the previous selection is kept.
        /// </summary>
        LIST_DEVICEINFO m_selectedDeviceinfo = null;
        /// <summary>
        /// Replaced by a new window on each update click, so SetStatus reaches only the latest one.
        /// </summary>
        public MultiThreadStatusView multiThreadStatusView;

        public FwUpdateView(MainWindow _mainWindow) 
        {
            mainWindow = _mainWindow;

            InitializeComponent();

            // If the AIBoxName key is absent, AppSettings yields null, which string.Format writes
            // as empty text.
            tb_suported_device.Text = string.Format("Supported Devices - Camera, {0}, NVR", ConfigurationManager.AppSettings["AIBoxName"]);
        }

        public string GetFileName()
        {
            return fileName;
        }

        public string GetFileFullName()
        {
            return fileFullName;
        }

        private void Bt_FileSelect(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();

            openFileDialog.Title = "Firmware File Select";
            openFileDialog.FileName = "";
            openFileDialog.Filter = "Firmware File (*.bin, *.nbn) | *.bin; *.nbn;";
            // On cancel both fields keep their earlier values.
            if (openFileDialog.ShowDialog() == true)
            {
                // SafeFileName is the name without its directory, while FileName is the full path.
                // Both are later passed to SetFwEtcInfo.
                fileName = openFileDialog.SafeFileName;
                fileFullName = openFileDialog.FileName;
            }

            // After a cancel, this shows the previous path again, or nothing if no file was ever
            // chosen.
            Tb_firmwareFile.Text = fileFullName;
        }

        private void Btn_Single_FirmwareUpdate(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("No firmware file selected.");
                return;
            }

            if (m_selectedDeviceinfo == null)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            // The single device is wrapped in a list so that it takes the same SetFwList path as a
            // multi-device update.
            List<LIST_DEVICEINFO> deviceInfoList = new List<LIST_DEVICEINFO>();

            deviceInfoList.Add(m_selectedDeviceinfo);

            multiThreadStatusView = new MultiThreadStatusView();

            multiThreadStatusView.SetFwList(deviceInfoList);
            multiThreadStatusView.SetFwEtcInfo(fileFullName, fileName);
            // ShowDialog blocks this handler until the status window is closed.
            multiThreadStatusView.ShowDialog();
        }

        private void Btn_Multi_FirmwareUpdate(object sender, RoutedEventArgs e)
        {
            if (String.IsNullOrEmpty(fileFullName))
            {
                MessageBox.Show("No firmware file selected.");
                return;
            }

            List<LIST_DEVICEINFO> checklist = mainWindow.GetCheckedDevice();

            if (checklist.Count <= 0)
            {
                MessageBox.Show("No item selected.");
                return;
            }

            multiThreadStatusView = new MultiThreadStatusView();

            multiThreadStatusView.SetFwList(checklist);
            multiThreadStatusView.SetFwEtcInfo(fileFullName, fileName);
            multiThreadStatusView.ShowDialog();
        }

        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
            {
                return;
            }

            m_selectedDeviceinfo = selectedDeviceinfo;
        }

        public void SetStatus(string strIP, string strStatus)
        {
            // BeginInvoke queues the work on the UI thread and returns at once, so worker threads
            // are not held up. The IsLoaded check drops updates that arrive before the window has
            // loaded or after it has closed.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (multiThreadStatusView != null && multiThreadStatusView.IsLoaded == true)
                {
                    multiThreadStatusView.SetStatus(strIP, strStatus);
                }
            }));
        }
    }
}
