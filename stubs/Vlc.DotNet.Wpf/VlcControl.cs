// Stand-in for the Vlc.DotNet.Wpf assembly (the libVLC video renderer), which NuGet does not serve here.
// A renderer is not rebuilt: this plain control only has the members PreviewView calls, and shows the
// RTSP address it was asked to play instead of the video, so that the preview window can run.
using System;
using System.IO;
using System.Windows.Controls;
using Vlc.DotNet.Core;

namespace Vlc.DotNet.Wpf
{
    public class VlcControl : UserControl
    {
        public VlcSourceProvider SourceProvider { get; }

        public VlcControl()
        {
            TextBlock text = new TextBlock();
            Content = text;
            SourceProvider = new VlcSourceProvider(strText => Dispatcher.BeginInvoke(new Action(() => text.Text = strText)));
        }
    }

    public class VlcSourceProvider : IDisposable
    {
        private readonly Action<string> m_showText;

        public VlcSourceProvider(Action<string> showText)
        {
            m_showText = showText;
        }

        public VlcMediaPlayer MediaPlayer { get; private set; }

        /// <summary>
        /// The directory is ignored here, while the real provider loads libVLC from it.
        /// </summary>
        public void CreatePlayer(DirectoryInfo libDirectory)
        {
            MediaPlayer = new VlcMediaPlayer(m_showText);
        }

        public void Dispose()
        {
            MediaPlayer?.Stop();
            MediaPlayer = null;
        }
    }
}

namespace Vlc.DotNet.Core
{
    public class VlcMediaPlayer
    {
        private readonly Action<string> m_showText;

        public VlcMediaPlayer(Action<string> showText)
        {
            m_showText = showText;
        }

        public event EventHandler Playing;

        public void Play(Uri uri)
        {
            m_showText("Playing " + uri);
            Playing?.Invoke(this, EventArgs.Empty);
        }

        public void Pause()
        {
        }

        public void Stop()
        {
            m_showText("");
        }
    }
}
