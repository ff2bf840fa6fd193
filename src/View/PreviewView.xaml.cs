/*
 * Plays a live RTSP preview in a draggable window with an embedded libVLC player. Callers set the
 * URL and switch preview on or off through SetRtspAddr and IsPreView, which only update fields. A
 * background thread started on load polls those fields every 10 ms and starts or stops playback
 * when they differ from what is playing now. Closing the window ends that loop, which then
 * disposes the player, and tells the main window.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Vlc.DotNet.Core;

namespace DeviceManager.View
{
    /// <summary>
    /// PreviewView.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class PreviewView : Window
    {
        /// <summary>
        /// The polling thread keeps running while this is true. Window_Closed clears it.
        /// </summary>
        private bool bRunProgram = true;
        private MainWindow mainWindow;

        /// <summary>
        /// m_bPreview and m_strRtspUrl hold the requested state. m_bCurIsPreview and
        /// m_strCurRtspUrl hold what the player is doing now.
        /// </summary>
        private bool m_bPreview;
        private string m_strRtspUrl = "";
        private string m_strCurRtspUrl = "";
        private bool m_bCurIsPreview;

        public PreviewView(MainWindow _mainWindow)
        {
            mainWindow = _mainWindow;
            InitializeComponent();

            // The libvlc folder next to the entry executable is chosen by pointer size: 4 bytes
            // means a 32-bit process and selects win-x86, otherwise win-x64.
            DirectoryInfo currentDirectory = new DirectoryInfo(System.IO.Path.Combine(new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName, "libvlc", (IntPtr.Size == 4) ? "win-x86" : "win-x64"));
            Subview_VlcViewControl.SourceProvider.CreatePlayer(currentDirectory);

            Subview_VlcViewControl.SourceProvider.MediaPlayer.Playing += doAction;

            m_bCurIsPreview = m_bPreview = false;
        }

        static void doAction(object sender, EventArgs e)
        {
        }

        public void SetRtspAddr(string strRtspAddress)
        {
            m_strRtspUrl = strRtspAddress;
        }

        public void IsPreView(bool bPreview)
        {
            m_bPreview = bPreview;

            // Clearing the current URL when preview is turned off makes the next enable replay the
            // stream, even if the URL is the same.
            if(!m_bPreview)
            {
                m_strCurRtspUrl = "";
            }

            if (bPreview)
            {
                // The placeholder image is hidden while the video plays and shown when preview is
                // off.
                image_Preview.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                image_Preview.Visibility = System.Windows.Visibility.Visible;
            }
        }


        private void VlcViewThread()
        {
            while (bRunProgram)
            {
                Thread.Sleep(10);

                if (m_bPreview == false && m_bCurIsPreview)
                {
                    Subview_VlcViewControl.SourceProvider.MediaPlayer.Pause();
                    Subview_VlcViewControl.SourceProvider.MediaPlayer.Stop();
                    m_bCurIsPreview = false;
                    m_strCurRtspUrl = "";
                }

                // A new stream starts only when preview is requested, the URL is not empty and
                // differs from the one playing. The old stream is stopped first.
                if (m_strRtspUrl.Equals(m_strCurRtspUrl) == false && m_bPreview && !string.IsNullOrEmpty(m_strRtspUrl))
                {
                    Subview_VlcViewControl.SourceProvider.MediaPlayer.Pause();
                    Subview_VlcViewControl.SourceProvider.MediaPlayer.Stop();

                    Subview_VlcViewControl.SourceProvider.MediaPlayer.Play(new Uri(m_strRtspUrl));

                    m_strCurRtspUrl = m_strRtspUrl;
                    m_bCurIsPreview = true;
                }
            }
            // The player is disposed on this thread once the loop exits.
            Subview_VlcViewControl.SourceProvider.Dispose();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Thread vlcViewThread = new Thread(VlcViewThread);
            vlcViewThread.Start();

        }

        private void MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            if (e.ChangedButton == MouseButton.Left)
                this.DragMove();

            if (e.ClickCount == 2)
            {
                if (this.WindowState == System.Windows.WindowState.Normal)
                {
                    this.WindowState = System.Windows.WindowState.Maximized;

                }
                else
                {
                    this.WindowState = System.Windows.WindowState.Normal;
                }
            }
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            bRunProgram = false;
            mainWindow.ClosePreviewView();
        }


        /// <summary>
        /// Returns the URL actually playing, which is empty when preview is off.
        /// </summary>
        public string GetPreviewURL()
        {
            return m_strCurRtspUrl;
        }
    }
}
