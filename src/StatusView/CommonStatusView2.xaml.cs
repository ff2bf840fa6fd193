/*
 * Draggable window that lists devices with their connection state and an update status, and lets
 * the user close it once every device reports done. SetDeviceList must run first to build the
 * rows. SetStatus and SendMessage then find rows by IP and change their status text. SendMessage
 * goes through the dispatcher, so it can be called from worker threads.
 */
using DeviceManager.Model;
using DeviceManager.View;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DeviceData = DeviceManager.View.DeviceData;

namespace DeviceManager.StatusView
{
  
    public partial class CommonStatusView2 : Window
    {
        private List<DeviceData> arrDeviceList = new List<DeviceData>();
        private List<LIST_DEVICEINFO> m_arrCheckedList;
        public CommonStatusView2()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs on the caller's thread and changes only the first row whose IP matches; an unknown
        /// IP changes nothing but still refreshes the list.
        /// </summary>
        public void SetStatus(string strIP, string strStatus)
        {
            foreach (DeviceData arrDevice in arrDeviceList)
            {
                if (arrDevice.DeviceIP.Equals(strIP))
                {
                    arrDevice.UpdateState = strStatus;
                    break;
                }
            }
            DeviceList.Items.Refresh();
        }

        /// <summary>
        /// Appends to the existing rows without clearing them, so calling it twice lists each
        /// device twice; every new row starts as "preparing".
        /// </summary>
        public void SetDeviceList(List<LIST_DEVICEINFO> arrCheckedList)
        {
            foreach (LIST_DEVICEINFO checkedList in arrCheckedList)
            {
                string strCheckConnection = "Checking...";
                if (checkedList.bCheckConnection)
                {
                    strCheckConnection = "Connected";
                }
                arrDeviceList.Add(new DeviceData { DeviceIP = checkedList.IPADDR, CheckConnection = strCheckConnection, UpdateState = "preparing" });
            }

            m_arrCheckedList = arrCheckedList;
            DeviceList.ItemsSource = arrDeviceList;
        }

        public void SendMessage(string strIP, string strMessage, bool IsDone)
        {
            App.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Stays true only if every row is done after this update; with no rows it stays
                // true and the confirm button is enabled at once.
                bool bAllDone = true;
                foreach (DeviceData arrDevice in arrDeviceList)
                {
                    if(arrDevice.DeviceIP.Equals(strIP))
                    {
                        arrDevice.UpdateState = strMessage;
                        if (IsDone)
                        {
                            arrDevice.bDone = true;
                        }
                    }
                    if(!arrDevice.bDone)
                    {
                        bAllDone = false;
                    }
                }
                if(bAllDone)
                {
                    btn_Corfirm.IsEnabled = true;
                }
                DeviceList.Items.Refresh();
            }));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Btn_SetupConfirm(object sender, RoutedEventArgs e)
        {
            Window.GetWindow(this).Close();
        }
    }
}
