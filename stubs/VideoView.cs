/*
 * Stand-in for LibVLCSharp.WPF's VideoView, which no registry here serves. It is a plain content
 * control that holds the MediaPlayer the stage hands it; the video renderer is not rebuilt, so no
 * video frames are drawn.
 */
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl, IDisposable
{
    public MediaPlayer? MediaPlayer { get; set; }

    public void Dispose() => MediaPlayer = null;
}
