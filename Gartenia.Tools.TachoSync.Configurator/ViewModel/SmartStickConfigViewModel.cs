/*
 * Backs a WPF configuration panel for a SmartStick: it reads the stick's download options,
 * initialization state and display mode into bindable properties, and writes the user's edits
 * back. Combo boxes bind to localized strings, and paired ToResourceString/TryFromResourceString
 * helpers map those strings to the underlying enum or bool values. The view model subscribes to
 * its own PropertyChanged, so a change to one property also notifies the properties derived from
 * it. Every hardware operation is bracketed by SmartStickOperationStarting and
 * SmartStickOperationStopped, and loads are serialized by a one-slot semaphore so overlapping
 * reload requests are dropped rather than queued.
 */
using Gartenia.Tools.TachoSync.Configurator.Code;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    using SmartStick = Gartenia.Tools.TachoSync.SmartStick.SmartStick;

    public class SmartStickConfigViewModel : NotifyableBase, ISmartStickCommunication
    {
        /// <summary>
        /// Mirrored from SmartStickFirmwareViewModel.IsFirmwareUpdateEnabled in
        /// HandlePropertyChanged, and read only by IsConfigurationEnabled.
        /// </summary>
        private bool isFirmwareUpdateEnabled = false;
        private string serialNumber;
        private bool isBusy = false;
        /// <summary>
        /// Starts as Only90Days, which is also the value ResetAsync writes back.
        /// </summary>
        private SmartStickViewModel.DownloadPeriod downloadPeriod = SmartStickViewModel.DownloadPeriod.Only90Days;
        private SmartStickViewModel.DownloadSources downloadContent;
        /// <summary>
        /// Null means no speed-profile choice; ToResourceString shows it as an empty string, and
        /// SaveConfigAsync writes it as Off.
        /// </summary>
        private bool? downloadSpeedProfile;
        private bool isFirmwareUpdateSearchRequired;
        /// <summary>
        /// Starts true, so the password button shows and the mode combo is enabled until
        /// CheckInitializationState runs.
        /// </summary>
        private bool isInitialized = true;
        private bool canSetPassword = true;
        private bool canSetMode = true;
        private AsyncCommand resetCommand;
        private AsyncCommand saveConfigCommand;
        private DelegateCommand changeBlePasswordCommand;
        private DelegateCommand initializeSmartStickCommand;
        private readonly CancellationToken cancellationToken;
        private readonly ILogger logger;
        /// <summary>
        /// Initial count 1, so only one LoadConfigAsync can be inside the critical section at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim configurationLoadSemaphore = new SemaphoreSlim(1);
        /// <summary>
        /// Order sets the display order in the mode combo; SmartStickMode maps these same three
        /// strings to and from DisplayModes.
        /// </summary>
        private readonly string[] smartStickModeComboBoxItems = { Resources.DialogInitSmartStickAppModeRadioButton, Resources.DialogInitSmartStickTachoStationRadioButton, Resources.DialogInitSmartStickHybridModeRadioButton };
        /// <summary>
        /// Null means no mode is selected; SaveConfigAsync then skips writing a mode.
        /// </summary>
        private SmartStick.DisplayModes? selectedMode;
        /// <summary>
        /// Minutes, not milliseconds; SaveConfigAsync converts it only when selectedMode is
        /// HybridMode.
        /// </summary>
        private uint? waitTimeMinutes;
        #region ViewModel-Properties
        /// <summary>
        /// The cancellation token and logger are passed to every SmartStick call and dialog this
        /// view model opens.
        /// </summary>
        public SmartStickConfigViewModel(CancellationToken cancellationToken, ILogger logger)
        {
            this.cancellationToken = cancellationToken;
            this.logger = logger;
            // Raising RequiresConfigReload starts LoadConfigAsync; the lambda is async void, so
            // the raiser does not wait for the load to finish.
            RequiresConfigReload += async (o, e) => await LoadConfigAsync(e);
            // Routes this object's own notifications through HandlePropertyChanged, which raises
            // the dependent properties.
            PropertyChanged += HandlePropertyChanged;
        }
        public EventHandler<ReloadEventArgs> RequiresConfigReload { get; set; }
        public EventHandler SmartStickOperationStarting { get; set; }
        public EventHandler SmartStickOperationStopped { get; set; }

        public bool IsConfigurationEnabled
        {
            get
            {
                // True only if a serial with the firmware prefix was read, the firmware view model
                // reported updates enabled, and no operation is running; a null serial counts as
                // false.
                return (SerialNumber?.StartsWith(SmartStickViewModel.FirmwareSerialPrefix) ?? false) && isFirmwareUpdateEnabled && !IsBusy;
            }
        }

        public string SerialNumber
        {
            get
            {
                return serialNumber;
            }
            set
            {
                serialNumber = value;
                NotifyPropertyChanged(nameof(SerialNumber));
            }
        }

        /// <summary>
        /// Builds a new array on every read, listing Complete before Only90Days, as localized
        /// strings.
        /// </summary>
        public string[] DownloadIntervalComboBoxItems => new[] { SmartStickViewModel.DownloadPeriod.Complete, SmartStickViewModel.DownloadPeriod.Only90Days }.Select(o => ToResourceString(o)).ToArray();

        public SmartStickViewModel.DownloadPeriod DownloadInterval
        {
            get
            {
                return downloadPeriod;
            }
            set
            {
                downloadPeriod = value;
                // Notifies SelectedDownloadInterval, the string the combo binds to, rather than
                // DownloadInterval itself.
                NotifyPropertyChanged(nameof(SelectedDownloadInterval));
            }
        }
        public string SelectedDownloadInterval
        {
            get
            {
                return ToResourceString(DownloadInterval);
            }
            set
            {
                // A string that matches neither resource leaves DownloadInterval unchanged and
                // raises no notification.
                if (TryFromResourceString(value, out SmartStickViewModel.DownloadPeriod period))
                {
                    DownloadInterval = period;
                    NotifyPropertyChanged(nameof(SelectedDownloadInterval));
                }
            }
        }

        public string[] DownloadContentComboBoxItems => new[] { SmartStickViewModel.DownloadSources.DriverAndVu, SmartStickViewModel.DownloadSources.VuOnly, SmartStickViewModel.DownloadSources.DriverOnly }.Select(o => ToResourceString(o)).ToArray();

        public SmartStickViewModel.DownloadSources DownloadContent
        {
            get
            {
                return downloadContent;
            }
            set
            {
                downloadContent = value;
                // Changing the content also changes IsVuDownloadEnabled, because DriverOnly turns
                // off the vehicle-unit options.
                NotifyPropertyChanged(nameof(SelectedDownloadContent));
                NotifyPropertyChanged(nameof(IsVuDownloadEnabled));
            }
        }

        public string SelectedDownloadContent
        {
            get
            {
                return ToResourceString(DownloadContent);
            }
            set
            {
                // Strings that match no content resource are ignored.
                if (TryFromResourceString(value, out SmartStickViewModel.DownloadSources content))
                {
                    DownloadContent = content;
                    NotifyPropertyChanged(nameof(SelectedDownloadContent));
                }
            }
        }

        /// <summary>
        /// Only the enabled and disabled strings are offered, so the null (empty string) state
        /// cannot be picked from the list.
        /// </summary>
        public string[] SpeedProfileActivationComboBoxItems => new[] { true, false }.Select(o => ToResourceString(o)).ToArray();

        /// <summary>
        /// Private: the view sees this value only through the SelectedSpeedProfiles string.
        /// </summary>
        private bool? DownloadSpeedProfile
        {
            get
            {
                return downloadSpeedProfile;
            }
            set
            {
                downloadSpeedProfile = value;
                NotifyPropertyChanged(nameof(SelectedSpeedProfiles));
            }
        }
        public string SelectedSpeedProfiles
        {
            get
            {
                return ToResourceString(DownloadSpeedProfile);
            }
            set
            {
                // An empty or null string parses as success with a null value, so the selection
                // can be cleared back to unset.
                if (TryFromResourceString(value, out bool? isEnabled))
                {
                    DownloadSpeedProfile = isEnabled;
                    NotifyPropertyChanged(nameof(SelectedSpeedProfiles));
                }
            }
        }

        public bool CanSetPassword
        {
            get
            {
                return canSetPassword;
            }
            set
            {
                canSetPassword = value;
                NotifyPropertyChanged(nameof(CanSetPassword));
            }
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }

            set
            {
                isBusy = value;
                NotifyPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// Private, but its notification still reaches HandlePropertyChanged, which updates both
        /// combo-enable flags.
        /// </summary>
        private bool CanSetMode
        {
            get
            {
                return canSetMode;
            }
            set
            {
                canSetMode = value;
                NotifyPropertyChanged(nameof(CanSetMode));
            }
        }

        /// <summary>
        /// Reads the field directly; false whenever the stick is not initialized or LoadConfigAsync
        /// found no readable wait time.
        /// </summary>
        public bool IsSmartStickModeComboEnabled => IsInitialized && canSetMode;

        public bool IsFirmwareUpdateSearchRequired
        {
            get { return isFirmwareUpdateSearchRequired; }
            set
            {
                isFirmwareUpdateSearchRequired = value;
                NotifyPropertyChanged(nameof(IsFirmwareUpdateSearchRequired));
            }
        }
        /// <summary>
        /// An uninitialized stick offers no mode choices at all.
        /// </summary>
        public string[] SmartStickModeComboBoxItems => IsInitialized ? (smartStickModeComboBoxItems) : Array.Empty<string>();
        /// <summary>
        /// Wait time can be chosen only in hybrid mode; Equals on the enum returns false when
        /// selectedMode is null.
        /// </summary>
        public bool IsWaitTimeComboEnabled => IsInitialized && canSetMode && SmartStick.DisplayModes.HybridMode.Equals(selectedMode);

        public string[] WaitTimeComboBoxItems => IsWaitTimeComboEnabled ? (SmartStickViewModel.WaitTimes) : Array.Empty<string>();

        public string SmartStickMode
        {
            get
            {
                // A null selectedMode falls to default and returns null, which shows as no
                // selection in the combo.
                switch (selectedMode)
                {
                    case SmartStick.DisplayModes.AppMode:
                        return Resources.DialogInitSmartStickAppModeRadioButton;
                    case SmartStick.DisplayModes.TachoStationMode:
                        return Resources.DialogInitSmartStickTachoStationRadioButton;
                    case SmartStick.DisplayModes.HybridMode:
                        return Resources.DialogInitSmartStickHybridModeRadioButton;
                    default:
                        return null;
                }
            }
            set
            {
                if (Resources.DialogInitSmartStickAppModeRadioButton.Equals(value))
                {
                    selectedMode = SmartStick.DisplayModes.AppMode;
                    // App and tacho-station modes clear the wait time, because only hybrid mode
                    // converts it.
                    WaitTime = null;
                }
                else if (Resources.DialogInitSmartStickTachoStationRadioButton.Equals(value))
                {
                    selectedMode = SmartStick.DisplayModes.TachoStationMode;
                    WaitTime = null;
                }
                else if (Resources.DialogInitSmartStickHybridModeRadioButton.Equals(value))
                {
                    selectedMode = SmartStick.DisplayModes.HybridMode;
                    // Entering hybrid mode resets the wait to 1 minute, so the getter shows
                    // WaitTimes[0].
                    WaitTime = "1";
                }
                else
                {
                    // Unknown or null text clears the mode but leaves waitTimeMinutes as it was.
                    selectedMode = null;
                }
                NotifyPropertyChanged(nameof(SmartStickMode));
            }
        }

        public string WaitTime
        {
            // Minutes are 1-based into WaitTimes: 3 minutes reads WaitTimes[2].
            get => waitTimeMinutes is uint minutes ? SmartStickViewModel.WaitTimes[(int)minutes - 1] : null;
            set
            {
                // Only the text before the first space is parsed, so a combo entry beginning with
                // "5 " stores 5; null clears the value.
                waitTimeMinutes = value != null ? uint.Parse(value.Split(' ')[0]) : (uint?)null;
                NotifyPropertyChanged(nameof(WaitTime));
            }
        }

        /// <summary>
        /// Reads the field, so it matches the value last assigned through DownloadContent.
        /// </summary>
        public bool IsVuDownloadEnabled => !SmartStickViewModel.DownloadSources.DriverOnly.Equals(downloadContent);
        #endregion

        #region Commands
        /// <summary>
        /// Created on first read and reused after that, so bindings always get the same command
        /// instance.
        /// </summary>
        public ICommand ResetCommand { get => resetCommand ?? (resetCommand = new AsyncCommand(ResetAsync)); }
        public ICommand SaveConfigCommand { get => saveConfigCommand ?? (saveConfigCommand = new AsyncCommand(async () => await SaveConfigAsync()));
        }

        public ICommand ChangeBlePasswordCommand
        {
            // Same lazy creation; the dialog is modal, so the stopped event and the reload run
            // only after it closes.
            get => changeBlePasswordCommand ??
                    (changeBlePasswordCommand = new DelegateCommand((o) =>
                    {
                        SmartStickOperationStarting(this, EventArgs.Empty);
                        new ChangePasswordDialogView(cancellationToken, logger).ShowDialog();
                        SmartStickOperationStopped(this, EventArgs.Empty);
                        // Reloads with ShowDialogOnError false, so a missing stick after the
                        // dialog does not open an error box.
                        RequiresConfigReload(this, new ReloadEventArgs(false));
                    }));
        }

        public ICommand InitializeSmartStickCommand
        {
            get => initializeSmartStickCommand ??
                    (initializeSmartStickCommand = new DelegateCommand((o) =>
                    {
                        SmartStickOperationStarting(this, EventArgs.Empty);
                        // The initialize dialog changes the stick's password state, so the reload
                        // that follows reruns CheckInitializationState.
                        new InitializeSmartStickDialogView(cancellationToken, logger).ShowDialog();
                        SmartStickOperationStopped(this, EventArgs.Empty);
                        RequiresConfigReload(this, new ReloadEventArgs(false));
                    }));
        }

        /// <summary>
        /// Password change is offered for initialized sticks and initialization for uninitialized
        /// ones; when CanSetPassword is false, both buttons are hidden.
        /// </summary>
        public Visibility PasswordButtonVisibility => isInitialized && CanSetPassword ? Visibility.Visible : Visibility.Collapsed;
        public Visibility InitializeButtonVisibility => !isInitialized && CanSetPassword ? Visibility.Visible : Visibility.Collapsed;

        public bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
            set
            {
                isInitialized = value;
                NotifyPropertyChanged(nameof(IsInitialized));
            }
        }
        #endregion
        #region helpers
        /// <summary>
        /// Values other than the two listed map to an empty string, which matches no combo item.
        /// </summary>
        static string ToResourceString(SmartStickViewModel.DownloadPeriod period)
        {
            if (period == SmartStickViewModel.DownloadPeriod.Only90Days)
            {
                return Resources.ComboBoxDownload90DaysOnly;
            }
            else if (period == SmartStickViewModel.DownloadPeriod.Complete)
            {
                return Resources.ComboBoxCompleteDownload;
            }
            return string.Empty;
        }

        /// <summary>
        /// On failure the out value is DownloadPeriodUnspecified and the caller ignores it.
        /// </summary>
        static bool TryFromResourceString(string value, out SmartStickViewModel.DownloadPeriod period)
        {
            if (Resources.ComboBoxCompleteDownload.Equals(value))
            {
                period = SmartStickViewModel.DownloadPeriod.Complete;
                return true;
            }
            if (Resources.ComboBoxDownload90DaysOnly.Equals(value))
            {
                period = SmartStickViewModel.DownloadPeriod.Only90Days;
                return true;
            }
            period = SmartStickViewModel.DownloadPeriod.DownloadPeriodUnspecified;
            return false;
        }
        /// <summary>
        /// Covers the same three sources as DownloadContentComboBoxItems; any other value yields an
        /// empty string.
        /// </summary>
        static string ToResourceString(SmartStickViewModel.DownloadSources content)
        {
            switch (content)
            {
                case SmartStickViewModel.DownloadSources.DriverAndVu:
                    return Resources.ComboBoxDrivercardAndVu;
                case SmartStickViewModel.DownloadSources.DriverOnly:
                    return Resources.ComboBoxDrivercardOnly;
                case SmartStickViewModel.DownloadSources.VuOnly:
                    return Resources.ComboBoxVuOnly;
                default:
                    return string.Empty;
            }
        }
        /// <summary>
        /// Exact string equality against the localized resources; an unknown string returns false
        /// with DownloadContentUnspecified.
        /// </summary>
        static bool TryFromResourceString(string value, out SmartStickViewModel.DownloadSources content)
        {
            if (Resources.ComboBoxDrivercardAndVu.Equals(value))
            {
                content = SmartStickViewModel.DownloadSources.DriverAndVu;
                return true;
            }
            if (Resources.ComboBoxDrivercardOnly.Equals(value))
            {
                content = SmartStickViewModel.DownloadSources.DriverOnly;
                return true;
            }
            if (Resources.ComboBoxVuOnly.Equals(value))
            {
                content = SmartStickViewModel.DownloadSources.VuOnly;
                return true;
            }
            content = SmartStickViewModel.DownloadSources.DownloadContentUnspecified;
            return false;

        }
        static string ToResourceString(bool? isEnabled)
        {
            if (isEnabled.HasValue)
            {
                return isEnabled.Value ? Resources.ComboBoxIsEnabled : Resources.ComboBoxIsDisabled;
            }
            return string.Empty;
        }
        /// <summary>
        /// Inverse of ToResourceString(bool?): null or empty maps back to null, and each of the two
        /// resource strings to its bool.
        /// </summary>
        static bool TryFromResourceString(string value, out bool? isEnabled)
        {
            if (string.IsNullOrEmpty(value))
            {
                isEnabled = null;
                return true;
            }
            if (Resources.ComboBoxIsEnabled.Equals(value))
            {
                isEnabled = true;
                return true;
            }
            if (Resources.ComboBoxIsDisabled.Equals(value))
            {
                isEnabled = false;
                return true;
            }
            // Unrecognized text returns false, so SelectedSpeedProfiles leaves the current value
            // unchanged.
            isEnabled = false;
            return false;
        }
        #endregion
        /// <summary>
        /// Handles this view model's own notifications and those of SmartStickViewModel and
        /// SmartStickFirmwareViewModel, when it is subscribed to them; it raises the computed
        /// properties that depend on the property that changed.
        /// </summary>
        internal void HandlePropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (sender is SmartStickConfigViewModel)
            {
                switch (e.PropertyName)
                {
                    case nameof(this.SerialNumber):
                        {
                            NotifyPropertyChanged(nameof(IsConfigurationEnabled));
                        }
                        break;
                    case nameof(this.CanSetPassword):
                        {
                            NotifyPropertyChanged(nameof(PasswordButtonVisibility));
                            NotifyPropertyChanged(nameof(InitializeButtonVisibility));
                        }
                        break;
                    case nameof(this.CanSetMode):
                        {
                            NotifyPropertyChanged(nameof(IsSmartStickModeComboEnabled));
                            NotifyPropertyChanged(nameof(IsWaitTimeComboEnabled));
                        }
                        break;
                    // A new mode changes both whether the wait-time combo is enabled and whether
                    // it lists any items.
                    case nameof(this.SmartStickMode):
                        {
                            NotifyPropertyChanged(nameof(IsWaitTimeComboEnabled));
                            NotifyPropertyChanged(nameof(WaitTimeComboBoxItems));
                        }
                        break;
                    // Initialization state feeds both combos and both button visibilities, so all
                    // six are raised.
                    case nameof(this.IsInitialized):
                        {
                            NotifyPropertyChanged(nameof(IsWaitTimeComboEnabled));
                            NotifyPropertyChanged(nameof(WaitTimeComboBoxItems));
                            NotifyPropertyChanged(nameof(IsSmartStickModeComboEnabled));
                            NotifyPropertyChanged(nameof(SmartStickModeComboBoxItems));
                            NotifyPropertyChanged(nameof(PasswordButtonVisibility));
                            NotifyPropertyChanged(nameof(InitializeButtonVisibility));
                        }
                        break;
                    case nameof(this.IsBusy):
                        {
                            NotifyPropertyChanged(nameof(IsConfigurationEnabled));
                        }
                        break;
                }
            }
            else if (sender is SmartStickViewModel svm)
            {
                if (e.PropertyName == nameof(this.IsBusy))
                {
                    // Setting IsBusy here raises its own notification, which the IsBusy case above
                    // turns into an IsConfigurationEnabled update.
                    this.IsBusy = svm.IsBusy;
                }
            }
            else if (sender is SmartStickFirmwareViewModel ssfvm)
            {
                if (e.PropertyName == nameof(SmartStickFirmwareViewModel.IsFirmwareUpdateEnabled))
                {
                    this.isFirmwareUpdateEnabled = ssfvm.IsFirmwareUpdateEnabled;
                    NotifyPropertyChanged(nameof(IsConfigurationEnabled));
                }
            }
        }
        /// <summary>
        /// Runs only after the user confirms. It restores the default download settings, saves them
        /// with errors rethrown, then resets the BLE password, puts the stick in config mode with
        /// value 0 and clears its files. It then rereads the state and reports the result.
        /// </summary>
        async Task ResetAsync()
        {
            if (CustomMessageBoxView.Show(Resources.MessageBoxTextResetConfirmation, Resources.MessageBoxResetCaption, MessageBoxButton.YesNo, MessageBoxImage.Exclamation) == MessageBoxResult.Yes)
            {
                Cursor oldCursor = Mouse.OverrideCursor;
                Mouse.OverrideCursor = Cursors.Wait;
                // Assigned before saving because SaveConfigAsync builds its dictionary from these
                // properties.
                DownloadContent = SmartStickViewModel.DownloadSources.DriverAndVu;
                DownloadInterval = SmartStickViewModel.DownloadPeriod.Only90Days;
                DownloadSpeedProfile = false;
                try
                {
                    // With isPartOfReset true, a save failure is rethrown into the catch below,
                    // which logs it and shows the reset failure message.
                    await SaveConfigAsync(true);
                    SmartStickOperationStarting(this, EventArgs.Empty);
                    try
                    {
                        // A stick that lacks this command is still reset; only the
                        // unsupported-command error is ignored.
                        await SmartStick.ResetBlePasswordAsync(cancellationToken, logger);
                    }
                    catch (SmartStick.CommandNotSupportedException) { }
                    // Wait time 0, the value LoadConfigAsync reads as tacho-station mode.
                    await SmartStick.SetModeAsync(cancellationToken, logger, SmartStick.HardwareModes.ConfigMode, 0);
                    await SmartStick.ClearFilesAsync(cancellationToken, logger);
                    await CheckInitializationState();
                    await LoadConfigAsync(new ReloadEventArgs(false));
                    // The cursor is restored before the success box so the wait cursor is not
                    // shown while the box is open.
                    Mouse.OverrideCursor = oldCursor;
                    _ = CustomMessageBoxView.Show(Resources.MessageBoxTextResetStickSuccess, string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
                    await SmartStick.SetLedColorAsync(cancellationToken, logger, Color.Blue);
                }
                catch (Exception e)
                {
                    logger.LogError(e, "TachoKEY-error during reset.");
                    _ = CustomMessageBoxView.Show(Resources.MessageBoxTextResetStickFailure, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    Mouse.OverrideCursor = oldCursor;
                    SmartStickOperationStopped(this, EventArgs.Empty);
                }
            }
        }
        /// <summary>
        /// Reads the serial, download options, initialization state and mode from the stick into
        /// the properties. It returns early when no stick, or no firmware-capable stick, is found.
        /// The finally block always raises the stopped event, releases the semaphore and applies
        /// e.SearchForFirmwareUpdate.
        /// </summary>
        async Task LoadConfigAsync(ReloadEventArgs e)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            // Waits at most 1 ms, so a reload requested while another is running is skipped, not
            // queued.
            if (configurationLoadSemaphore.Wait(1))
            {
                try
                {
                    SmartStickOperationStarting(this, EventArgs.Empty);
                    SerialNumber = await GetSerialNumber(e.ShowDialogOnError);
                    // A null serial means no stick or a read error, which GetSerialNumber has
                    // already reported; a serial without the prefix means firmware that this panel
                    // cannot configure.
                    if (SerialNumber == null || !SerialNumber.StartsWith(SmartStickViewModel.FirmwareSerialPrefix))
                    {
                        // The no-firmware box is shown only if a stick answered and the caller
                        // asked for error dialogs.
                        if (SerialNumber != null && e.ShowDialogOnError)
                        {
                            Mouse.OverrideCursor = oldCursor;
                            _ = CustomMessageBoxView.Show(Resources.MessageBoxTextNoFirmware, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                        }
                        return;
                    }
                    bool isVehicleDownloadEnabled = true;
                    Dictionary<SmartStick.ConfigOption, SmartStick.ActivationState> config = await SmartStick.GetConfigAsync(cancellationToken, logger);
                    // Reverse of SaveConfigAsync: Vu90Days on means Complete, Ddd90Days on means
                    // Only90Days, and neither on means vehicle-unit download is off. The
                    // dictionary indexer throws if a key is missing, and the general catch below
                    // handles that.
                    if (config[SmartStick.ConfigOption.Vu90Days] == SmartStick.ActivationState.On)
                    {
                        DownloadInterval = SmartStickViewModel.DownloadPeriod.Complete;
                    }
                    else if (config[SmartStick.ConfigOption.Ddd90Days] == SmartStick.ActivationState.On)
                    {
                        DownloadInterval = SmartStickViewModel.DownloadPeriod.Only90Days;
                    }
                    else
                    {
                        isVehicleDownloadEnabled = false;
                    }
                    DownloadSpeedProfile = (config[SmartStick.ConfigOption.SpeedProfile] == SmartStick.ActivationState.On);
                    // With vehicle download off the content is DriverOnly; otherwise the Driver
                    // flag picks DriverAndVu or VuOnly. The interval keeps its previous value in
                    // the DriverOnly case.
                    DownloadContent = isVehicleDownloadEnabled ? (config[SmartStick.ConfigOption.Driver] == SmartStick.ActivationState.On ? SmartStickViewModel.DownloadSources.DriverAndVu : SmartStickViewModel.DownloadSources.VuOnly) : SmartStickViewModel.DownloadSources.DriverOnly;

                    // Runs before the mode read because IsInitialized decides whether a mode is
                    // read at all.
                    await CheckInitializationState();
                    if (IsInitialized)
                    {
                        // Mode is encoded in a wait time in milliseconds: 0 is tacho station,
                        // uint.MaxValue is app mode, anything else is hybrid. Null means the key
                        // gives no mode, so the mode combo is disabled and no mode is selected.
                        uint? waitTimeMilliSeconds = await SmartStick.GetWaitTimeAsync(cancellationToken, logger);
                        if (waitTimeMilliSeconds == null)
                        {
                            // Cleared before SmartStickMode so that HandlePropertyChanged already
                            // sees mode editing disabled.
                            CanSetMode = false;
                            SmartStickMode = null;
                        }
                        else
                        {
                            CanSetMode = true;
                            switch (waitTimeMilliSeconds)
                            {
                                case 0:
                                    SmartStickMode = Resources.DialogInitSmartStickTachoStationRadioButton;
                                    break;
                                case uint.MaxValue:
                                    SmartStickMode = Resources.DialogInitSmartStickAppModeRadioButton;
                                    break;
                                default:
                                    SmartStickMode = Resources.DialogInitSmartStickHybridModeRadioButton;
                                    // Milliseconds to whole minutes, truncated, then 1-based into
                                    // WaitTimes: 180000 ms gives 3 minutes and WaitTimes[2], and
                                    // 90000 ms gives 1 minute and WaitTimes[0].
                                    WaitTime = SmartStickViewModel.WaitTimes[(int)(waitTimeMilliSeconds.Value / 60000) - 1];
                                    break;
                            }
                        }
                    }
                    else
                    {
                        SmartStickMode = null;
                    }
                }
                catch (SmartStick.NoSmartKeyDetectedException)
                {
                    // Clearing the serial disables configuration through IsConfigurationEnabled;
                    // IsInitialized false shows the initialize button if passwords are supported.
                    SerialNumber = null;
                    IsInitialized = false;
                }
                catch (Exception ex)
                {
                    SerialNumber = null;
                    IsInitialized = false;
                    logger.LogError(ex, "TachoKEY-error while loading config.");
                }
                finally
                {
                    SmartStickOperationStopped(this, EventArgs.Empty);
                    _ = configurationLoadSemaphore.Release();
                    // Set after the semaphore is released, so anything reacting to this flag can
                    // start another load.
                    IsFirmwareUpdateSearchRequired = e.SearchForFirmwareUpdate;
                    Mouse.OverrideCursor = oldCursor;
                }
            }
        }
        /// <summary>
        /// Converts the view model's settings into a config dictionary, writes it, then writes the
        /// mode if one is selected. Standalone saves show their own success or failure box; during
        /// a reset, errors are rethrown to ResetAsync instead.
        /// </summary>
        async Task SaveConfigAsync(bool isPartOfReset = false)
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;
            SmartStickOperationStarting(this, EventArgs.Empty);
            Dictionary<SmartStick.ConfigOption, SmartStick.ActivationState> config;
            // Driver-only turns off every vehicle-unit option, speed profile included, and keeps
            // Driver on.
            if (DownloadContent == SmartStickViewModel.DownloadSources.DriverOnly)
            {
                config = new Dictionary<SmartStick.ConfigOption, SmartStick.ActivationState>
                {
                    { SmartStick.ConfigOption.Vu90Days, SmartStick.ActivationState.Off },
                    { SmartStick.ConfigOption.Ddd90Days, SmartStick.ActivationState.Off },
                    { SmartStick.ConfigOption.Driver, SmartStick.ActivationState.On },
                    { SmartStick.ConfigOption.Ddd28Days, SmartStick.ActivationState.Off },
                    { SmartStick.ConfigOption.SpeedProfile, SmartStick.ActivationState.Off },
                    { SmartStick.ConfigOption.VuDownload, SmartStick.ActivationState.Off }
                };
            }
            else
            {
                // For any content with vehicle-unit download, Ddd28Days and VuDownload are always
                // on, and the options below are added to them.
                config = new Dictionary<SmartStick.ConfigOption, SmartStick.ActivationState>
                {
                    { SmartStick.ConfigOption.Ddd28Days, SmartStick.ActivationState.On },
                    { SmartStick.ConfigOption.VuDownload, SmartStick.ActivationState.On }
                };
                // Exactly one of Vu90Days and Ddd90Days is on, matching how LoadConfigAsync
                // decodes the interval.
                if (DownloadInterval == SmartStickViewModel.DownloadPeriod.Complete)
                {
                    config.Add(SmartStick.ConfigOption.Vu90Days, SmartStick.ActivationState.On);
                    config.Add(SmartStick.ConfigOption.Ddd90Days, SmartStick.ActivationState.Off);
                }
                else
                {
                    config.Add(SmartStick.ConfigOption.Ddd90Days, SmartStick.ActivationState.On);
                    config.Add(SmartStick.ConfigOption.Vu90Days, SmartStick.ActivationState.Off);
                }
                config.Add(SmartStick.ConfigOption.Driver, DownloadContent == SmartStickViewModel.DownloadSources.DriverAndVu ? SmartStick.ActivationState.On : SmartStick.ActivationState.Off);
                // Null and false both write Off.
                config.Add(SmartStick.ConfigOption.SpeedProfile, DownloadSpeedProfile == true ? SmartStick.ActivationState.On : SmartStick.ActivationState.Off);
            }
            try
            {
                await SmartStick.SaveConfigAsync(cancellationToken, logger, config);
                uint? value = null;
                // Encodes the mode as a wait time: AppMode uint.MaxValue, TachoStationMode 0,
                // hybrid the wait in milliseconds, so 3 minutes becomes 180000.
                switch (selectedMode)
                {
                    case SmartStick.DisplayModes.AppMode:
                        value = uint.MaxValue;
                        break;
                    case SmartStick.DisplayModes.TachoStationMode:
                        value = 0;
                        break;
                    case SmartStick.DisplayModes.HybridMode:
                        value = (uint)TimeSpan.FromMinutes(waitTimeMinutes.Value).TotalMilliseconds;
                        break;
                    default:
                        break;
                }

                // With no mode selected, for example on an uninitialized stick, only the download
                // config is written.
                if (value != null)
                {
                    await SmartStick.SetModeAsync(cancellationToken, logger, SmartStick.HardwareModes.ConfigMode, (uint)value);
                }
                if (!isPartOfReset)
                {
                    Mouse.OverrideCursor = oldCursor;
                    _ = CustomMessageBoxView.Show(Resources.MessageBoxTextSaveConfigSuccess, string.Empty, MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = oldCursor;
                if (isPartOfReset)
                {
                    // Rethrows without logging; ResetAsync logs it and shows the reset failure
                    // message.
                    throw;
                }
                else
                {
                    logger.LogError(ex, "TachoKEY error while writing config.");
                    _ = CustomMessageBoxView.Show(Resources.MessageBoxTextSaveConfigFailure, string.Empty, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            finally
            {
                SmartStickOperationStopped(this, EventArgs.Empty);
            }
        }
        /// <summary>
        /// Probes the stick by trying to set its BLE password to "0000". Success marks it
        /// uninitialized, and an invalid-old-password rejection marks it initialized. An
        /// unsupported command or any other error marks it uninitialized and hides password
        /// handling. The IsInitialized and CanSetPassword notifications then update the buttons and
        /// combos.
        /// </summary>
        async Task CheckInitializationState()
        {
            // Reset to true first, so a false left over from an earlier stick does not stay once a
            // stick supports passwords.
            CanSetPassword = true;
            try
            {
                await SmartStick.SetBlePasswordAsync(cancellationToken, logger, "0000");
                IsInitialized = false;
            }
            catch (SmartStick.InvalidOldPasswordException)
            {
                IsInitialized = true;
            }
            catch (SmartStick.CommandNotSupportedException)
            {
                IsInitialized = false;
                CanSetPassword = false;
            }
            catch (Exception e)
            {
                IsInitialized = false;
                CanSetPassword = false;
                logger.LogError(e, "TachoKEY-error while checking initialization.");
            }
        }
        /// <summary>
        /// Returns null on any failure. The not-found box appears only when showDialog is true;
        /// other errors are logged without a dialog.
        /// </summary>
        async Task<string> GetSerialNumber(bool showDialog = true)
        {
            try
            {
                return await SmartStick.GetSerialAsync(cancellationToken, logger);
            }
            catch (SmartStick.NoSmartKeyDetectedException)
            {
                if (showDialog)
                {
                    _ = CustomMessageBoxView.Show(Resources.MessageBoxTextSmartStickNotFound, string.Empty, MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception e)
            {
                logger.LogError(e, "TachoKEY-error getting serial.");
            }
            return null;
        }
    }
}
