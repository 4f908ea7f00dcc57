/*
 * Handlers for a shared window template resource dictionary. Close, minimize and drag act on
 * whichever window contains the element that raised the event. That window is found by walking
 * visual parents, because these handlers live outside any window.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Reflection;
using Gartenia.Tools.TachoSync.Configurator.ViewModel;

namespace Gartenia.Tools.TachoSync.Configurator.View
{
    public partial class WindowTemplate : ResourceDictionary
    {
        public WindowTemplate()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The main window's close button asks for confirmation and then shuts down the whole
            // application; on any other window the button only closes that window.
            if (sender is Button button && button.DataContext is MainWindowViewModel model)
            {
                if (model.GetClosingConfirmation())
                {
                    Application.Current.Shutdown();
                }
                return;
            }
            GetContainingWindow(sender).Close();
        }

        private void Button_Minimize(object sender, RoutedEventArgs e)
        {
            GetContainingWindow(sender).WindowState = WindowState.Minimized;
        }

        void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // ClickCount below 2 keeps double-clicks from starting a drag.
            if (e.ChangedButton == MouseButton.Left && e.ClickCount < 2)
            {
                GetContainingWindow(sender).DragMove();
            }
        }

        private Window GetContainingWindow(object sender)
        {
            // Reads the non-public VisualParent property through reflection. The loop stops at a
            // Window or at anything that is not a Visual, including null, in which case the method
            // returns null.
            var visualParentProperty = typeof(Visual).GetProperty("VisualParent", BindingFlags.NonPublic | BindingFlags.Instance);
            while (!(sender is Window) && sender is Visual)
            {
                sender = visualParentProperty.GetValue(sender);
            }
            return sender as Window;
        }
    }
}
