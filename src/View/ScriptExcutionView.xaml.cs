/*
 * Holds the selected device for the script execution panel, keeping the last non-null device
 * passed to SetSelectedDevice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;

using DeviceManager.Model;
using DeviceManager.Interface;


namespace DeviceManager.View
{
    /// <summary>
    /// ScriptExcutionView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class ScriptExcutionView : UserControl
    {
        public ScriptExcutionView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();
        }

        /// <summary>
        /// A null argument is ignored, so the previous selection remains.
        /// </summary>
        public void SetSelectedDevice(LIST_DEVICEINFO selectedDeviceinfo)
        {
            if (selectedDeviceinfo == null)
                return;

            m_selectedDeviceinfo = selectedDeviceinfo;
        }

        MainWindow mainWindow;
        LIST_DEVICEINFO m_selectedDeviceinfo;
    }
}
