using LibVLCSharp.Shared;
using System.Windows;

namespace MediaMetricSharp
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        public App()
        {
            // Native LibVLC must be loaded before MainWindow creates any VideoView.
            Core.Initialize();
        }
    }
}
