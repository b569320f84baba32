// Stand-in for the LibVLCSharp.WPF VideoView control, which the registry here does not serve: it holds the player and draws no video.
using LibVLCSharp.Shared;
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public MediaPlayer? MediaPlayer { get; set; }
}
