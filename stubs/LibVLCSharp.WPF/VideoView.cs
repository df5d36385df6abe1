// Stand-in for the VideoView control of the LibVLCSharp.WPF package, which the registry here does not
// serve: a black native window, hosted in WPF, that the media player draws its video into.
using System.Windows.Forms.Integration;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : WindowsFormsHost
    {
        private readonly System.Windows.Forms.Panel _surface = new System.Windows.Forms.Panel { BackColor = System.Drawing.Color.Black };
        private MediaPlayer? _mediaPlayer;

        public VideoView()
        {
            Child = _surface;
        }

        // The player set here renders into the surface's window handle.
        public MediaPlayer? MediaPlayer
        {
            get => _mediaPlayer;
            set
            {
                _mediaPlayer = value;
                if (_mediaPlayer != null) _mediaPlayer.Hwnd = _surface.Handle;
            }
        }
    }
}
