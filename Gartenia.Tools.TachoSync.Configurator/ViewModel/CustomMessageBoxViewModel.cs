/*
 * View model for a custom message box. Init fills the caption, message, title and button texts
 * from the standard MessageBoxButton and MessageBoxImage values. A single OnClickCommand turns the
 * clicked button's text back into a MessageBoxResult. Result starts as OK for the one-button
 * layout and as the negative answer for two-button layouts; a click overwrites it and raises a
 * change notification.
 */
using Gartenia.Tools.TachoSync.Configurator.Properties;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class CustomMessageBoxViewModel : MessageBoxTemplateViewModel
    {
        private string title;
        private string caption;
        private string message;
        private string primaryButtonContent;
        private string secondaryButtonContent;
        private MessageBoxResult result;

        public Visibility CaptionVisibility
        {
            get
            {
                // An empty or null caption hides the caption area.
                if (!string.IsNullOrEmpty(Caption))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public override string TitleText => title;
        public MessageBoxResult Result
        {
            get => result;
            private set
            {
                result = value;
                NotifyPropertyChanged();
            }
        }
        /// <summary>
        /// Write-only; readers use TitleText, which is why that name is announced.
        /// </summary>
        private string Title
        {
            set
            {
                title = value;
                NotifyPropertyChanged("TitleText");
            }
        }
        public string Caption
        {
            get => caption;
            private set
            {
                caption = value;
                NotifyPropertyChanged();
                // CaptionVisibility is derived from Caption, so it is announced along with it.
                NotifyPropertyChanged("CaptionVisibility");
            }
        }
        public string Message
        {
            get => message;
            private set
            {
                message = value;
                NotifyPropertyChanged();
            }
        }
        public string PrimaryButtonContent
        {
            get => primaryButtonContent;
            private set
            {
                primaryButtonContent = value;
                NotifyPropertyChanged();
            }
        }
        public string SecondaryButtonContent
        {
            get => secondaryButtonContent;
            private set
            {
                secondaryButtonContent = value;
                NotifyPropertyChanged();
                // The second button shows only while it has text; the OK layout never sets it, so
                // it stays hidden there.
                NotifyPropertyChanged("SecondaryButtonVisibility");
            }
        }

        public Visibility SecondaryButtonVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(SecondaryButtonContent))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public ICommand OnClickCommand { get; }

        public CustomMessageBoxViewModel()
        {
            OnClickCommand = new DelegateCommand(o =>
            {
                // Identifies the button by comparing its displayed content with the localised
                // resource strings, so the buttons must show exactly those strings. Content
                // matching none of them leaves Result unchanged, and the cast throws if the
                // parameter is not a Button.
                var button = (Button)o;
                if (Resources.MessageBoxButtonOK.Equals(button.Content))
                    Result = MessageBoxResult.OK;
                else if (Resources.MessageBoxButtonNo.Equals(button.Content))
                    Result = MessageBoxResult.No;
                else if (Resources.MessageBoxButtonYes.Equals(button.Content))
                    Result = MessageBoxResult.Yes;
                else if (Resources.MessageBoxButtonCancel.Equals(button.Content))
                    Result = MessageBoxResult.Cancel;
            });
        }

        internal void Init(string message, string caption, MessageBoxButton buttons, MessageBoxImage? image)
        {
            Caption = caption;
            Message = message;
            // Layouts other than OK, OKCancel and YesNo match no case and leave the result and
            // button texts as they were.
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    // Writes the field rather than the property, so the default answer raises no
                    // notification; Result is announced only when a button is clicked.
                    result = MessageBoxResult.OK;
                    PrimaryButtonContent = Resources.MessageBoxButtonOK;
                    break;
                case MessageBoxButton.OKCancel:
                    // Two-button layouts default to the negative answer; YesNo, for example, stays
                    // No until Yes is clicked.
                    result = MessageBoxResult.Cancel;
                    PrimaryButtonContent = Resources.MessageBoxButtonOK;
                    SecondaryButtonContent = Resources.MessageBoxButtonCancel;
                    break;
                case MessageBoxButton.YesNo:
                    result = MessageBoxResult.No;
                    PrimaryButtonContent = Resources.MessageBoxButtonYes;
                    SecondaryButtonContent = Resources.MessageBoxButtonNo;
                    break;
            }

            // Only Error, Information and Warning set a title; Question, a null image and other
            // values leave the current title in place.
            if(image.HasValue)
            {
                switch (image.Value)
                {
                    case MessageBoxImage.Error:
                        Title = Resources.MessageBoxCaptionError;
                        break;
                    case MessageBoxImage.Information:
                        Title = Resources.MessageBoxCaptionInfo;
                        break;
                    case MessageBoxImage.Warning:
                        Title = Resources.MessageBoxCaptionWarning;
                        break;
                }
            }
        }
    }
}
