/*
 * Drives the first set-up dialog for a stick. Radio-button properties pick one of three display
 * modes, a wait-time property holds minutes for Hybrid mode, and the inherited password fields and
 * validation gate the save button. The mode setters keep selectedMode, waitTime and the bound
 * check states in step by raising change notifications for every related property. Saving replaces
 * the base flow: after a yes to the confirmation it turns the mode and wait time into a
 * millisecond timeout, writes the mode and then the password, and closes only when both calls
 * succeed.
 */
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Microsoft.Extensions.Logging;
using System;
using System.Windows;
using System.Windows.Input;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    using SmartStick = Gartenia.Tools.TachoSync.SmartStick.SmartStick;

    /// <summary>
    /// First set-up dialog: sets the operating mode with a wait time and then the BLE password.
    /// </summary>
    internal class InitializeSmartStickDialogViewModel : ChangePasswordDialogViewModel
    {
        /// <summary>
        /// Hybrid is the starting mode and pairs with the starting waitTime of 1, so a fresh dialog
        /// shows the first wait-time entry and would save a 60000 ms timeout.
        /// </summary>
        private SmartStick.DisplayModes selectedMode = SmartStick.DisplayModes.HybridMode;
        /// <summary>
        /// Stored in minutes as a 1-based index into WaitTimes; null means no wait time for App and
        /// TachoStation mode.
        /// </summary>
        private uint? waitTime = 1;

        /// <summary>
        /// Read from SmartStickViewModel on every access, so this dialog offers the same entries as
        /// that view model.
        /// </summary>
        public string[] WaitTimes => SmartStickViewModel.WaitTimes;

        public override string TitleText => Resources.DialogInitSmartStickTitle;

        public bool IsAppModeChecked
        {
            get => selectedMode == SmartStick.DisplayModes.AppMode;
            set
            {
                if (value)
                    selectedMode = SmartStick.DisplayModes.AppMode;

                // This runs whether value is true or false, so unchecking this box also clears the
                // wait time; the Hybrid setter puts the first entry back.
                WaitTime = null;
                NotifyPropertyChanged();
                NotifyPropertyChanged("IsHybridModeChecked");
                NotifyPropertyChanged("IsTachoStationModeChecked");
                NotifyPropertyChanged("ModeDescription");
            }
        }

        public bool IsTachoStationModeChecked
        {
            get => selectedMode == SmartStick.DisplayModes.TachoStationMode;
            set
            {
                if (value)
                    selectedMode = SmartStick.DisplayModes.TachoStationMode;

                // Cleared on every call, as in the App mode setter.
                WaitTime = null;
                NotifyPropertyChanged();
                NotifyPropertyChanged("IsHybridModeChecked");
                NotifyPropertyChanged("IsAppModeChecked");
                NotifyPropertyChanged("ModeDescription");
            }
        }

        public bool IsHybridModeChecked
        {
            get => selectedMode == SmartStick.DisplayModes.HybridMode;
            set
            {
                if (value)
                    selectedMode = SmartStick.DisplayModes.HybridMode;

                NotifyPropertyChanged();
                NotifyPropertyChanged("IsAppModeChecked");
                NotifyPropertyChanged("IsTachoStationModeChecked");
                NotifyPropertyChanged("ModeDescription");
                // Notifications come first and the wait time last, so the default wait time
                // arrives after the mode switch.
                WaitTime = SmartStickViewModel.WaitTimes[0];
            }
        }

        public string WaitTime
        {
            // Assumes WaitTimes[n-1] describes n minutes, so a value of 3 shows the third entry.
            get => waitTime != null ? WaitTimes[(int)waitTime.Value - 1] : null;
            set
            {
                // Null clears the stored minutes. Otherwise only the text before the first space
                // is parsed, so an entry starting with "5 " stores 5, and a first word that is not
                // a whole number makes uint.Parse throw.
                if (value == null)
                    waitTime = null;
                else
                    waitTime = uint.Parse(value.Split(' ')[0]);

                NotifyPropertyChanged();
            }
        }

        public string ModeDescription
        {
            get
            {
                // Any mode other than App or TachoStation falls through to the Hybrid text.
                switch (selectedMode)
                {
                    case SmartStick.DisplayModes.AppMode:
                        return Resources.DialogInitSmartStickAppModeDescription;
                    case SmartStick.DisplayModes.TachoStationMode:
                        return Resources.DialogInitSmartStickTachoStationModeDescription;
                }

                return Resources.DialogInitSmartStickHybridModeDescription;
            }
        }

        /// <summary>
        /// Follows the base save flow, but it writes the mode and timeout where the base resets the
        /// password first.
        /// </summary>
        protected override async System.Threading.Tasks.Task SaveChangesAsync()
        {
            var oldCursor = Mouse.OverrideCursor;
            try
            {
                IsSaving = true;
                CanSaveChanges = false;
                // Read through the property because the backing field is private to the base
                // class.
                var password = NewPassword;
                if (CustomMessageBoxView.Show(Resources.MessageBoxTextInitSmartStickConfirmation,
                                              Resources.MessageBoxCaptionAreYouSure,
                                              MessageBoxButton.YesNo,
                                              MessageBoxImage.Question) == MessageBoxResult.Yes)
                {
                    Mouse.OverrideCursor = Cursors.Wait;

                    // Timeout in milliseconds: uint.MaxValue for App mode, 0 for TachoStation,
                    // wait minutes times 60000 for Hybrid, so 5 minutes gives 300000.
                    uint timeout = 0;
                    // There is no default case, so any other mode keeps a timeout of 0.
                    switch (selectedMode)
                    {
                        case SmartStick.DisplayModes.AppMode:
                            timeout = uint.MaxValue;
                            break;
                        case SmartStick.DisplayModes.TachoStationMode:
                            timeout = 0;
                            break;
                        case SmartStick.DisplayModes.HybridMode:
                            // waitTime.Value throws when waitTime is null, and the catch block
                            // reports it as a failed password change.
                            timeout = waitTime.Value * 60000;
                            break;
                    }

                    // The mode is written before the password; a failure after it leaves the mode
                    // set but the password unchanged.
                    await SmartStick.SetModeAsync(CancellationToken, Logger, SmartStick.HardwareModes.DebugMode, timeout);
                    await SmartStick.SetBlePasswordAsync(CancellationToken, Logger, password);

                    Mouse.OverrideCursor = oldCursor;
                    CustomMessageBoxView.Show(Resources.MessageBoxTextChangePasswordSuccess,
                                              Resources.MessageBoxCaptionSuccess,
                                              MessageBoxButton.OK,
                                              MessageBoxImage.Information);
                    // Answering No skips all device calls and leaves the dialog open; finally then
                    // lets saving be enabled again.
                    View.Close();
                }
            }
            catch (Exception ex)
            {
                // The same message is logged whether SetModeAsync or SetBlePasswordAsync failed.
                Logger.LogError(ex, "unexpected error setting BLE-password:");
                CustomMessageBoxView.Show(Resources.MessageBoxTextChangePasswordFailed,
                                          Resources.MessageBoxCaptionError,
                                          MessageBoxButton.OK,
                                          MessageBoxImage.Error);
            }
            finally
            {
                Mouse.OverrideCursor = oldCursor;
                IsSaving = false;
                // Now that IsSaving is false, re-reading ErrorText can turn the save button back
                // on if the entries still pass.
                NotifyPropertyChanged("ErrorText");
            }
        }
    }
}
