/*
 * Sets the window chrome for message boxes: the title is shown, the icon and minimize button are
 * hidden, and buttons are laid out left to right.
 */
using System.Windows;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public abstract class MessageBoxTemplateViewModel : WindowTemplateViewModel
    {
        public FlowDirection ButtonFlowDirection => FlowDirection.LeftToRight;

        public override Visibility TitleVisibility => Visibility.Visible;

        public override Visibility IconVisibility => Visibility.Collapsed;

        public override Visibility MinimizeVisibility => Visibility.Collapsed;
    }
}
