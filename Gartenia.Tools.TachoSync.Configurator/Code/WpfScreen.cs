/*
 * Finds the monitor showing a WPF window through WinForms Screen and converts its working area
 * from device pixels into WPF units. GetScreenFrom captures the screen and the window's
 * device-to-WPF transform together, and WorkingArea applies that transform on each read.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Gartenia.Tools.TachoSync.Configurator.Code
{
    /// <summary>
    /// The screen a window is on, measured in WPF units rather than device pixels.
    /// </summary>
    public class WpfScreen
    {
        private readonly System.Windows.Forms.Screen screen;
        private readonly Matrix fromDevice;

        private WpfScreen(System.Windows.Forms.Screen screen, Matrix fromDevice)
        {
            this.screen = screen;
            this.fromDevice = fromDevice;
        }

        public static WpfScreen GetScreenFrom(Window window)
        {
            var screen = System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(window).Handle);
            // A window without a presentation source yet gets the identity matrix, so its area
            // comes back in raw pixels.
            var fromDevice = PresentationSource.FromVisual(window)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
            return new WpfScreen(screen, fromDevice);
        }

        public Rect WorkingArea
        {
            get
            {
                var area = screen.WorkingArea;
                // Both corners are transformed, so offsets scale too: at 150% scaling a monitor at
                // left 1920 starts at 1280 WPF units.
                return new Rect(fromDevice.Transform(new Point(area.Left, area.Top)), fromDevice.Transform(new Point(area.Right, area.Bottom)));
            }
        }
    }
}
