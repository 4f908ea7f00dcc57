/*
 * Manages the device's firmware. It checks a remote text file for a newer firmware name, downloads
 * that file, and uploads a chosen .bin file to the device. Serial number and busy state come in
 * from sibling view models through HandlePropertyChanged. Changes to this class's own
 * FirmwarePath, IsFirmwareUpdateEnabled and IsBusy also go through that method, because the
 * constructor subscribes it to PropertyChanged; it re-raises CanExecuteChanged on the commands. An
 * update confirms with the user, raises SmartStickOperationStarting, may switch the device to its
 * bootloader, uploads, rebuilds the BLE table and sets the LED colour. It then raises the stopped
 * and config-reload events.
 */
using Gartenia.Tools.TachoSync.Configurator.Code;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using Microsoft.Extensions.Logging;
using Microsoft.WindowsAPICodePack.Dialogs;
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    using SmartStick = Gartenia.Tools.TachoSync.SmartStick.SmartStick;

    public class SmartStickFirmwareViewModel : NotifyableBase, ISmartStickCommunication
    {
        private const string FileFilterDescription = "BIN-file";
        private const string FileFilter = "*.bin";
        /// <summary>
        /// Relative names such as the head file and the firmware file name are resolved against
        /// this base; the trailing slash makes them append to the last segment instead of replacing
        /// it.
        /// </summary>
        private const string FirmwareUri = "https://api.firmware-host.example/download/ts/";

        private readonly ILogger logger;
        /// <summary>
        /// Captured once in the constructor and passed to every device call;
        /// SmartStickViewModel.ResetCancellationToken replaces only that class's own token, not
        /// this one.
        /// </summary>
        private CancellationToken cancellationToken;
        /// <summary>
        /// Private part of IsFirmwareUpdateEnabled, cleared for the length of an update; the public
        /// getter also requires a serial number and a non-busy state.
        /// </summary>
        private bool isFirmwareUpdateEnabled = true;

        private string serialNumber;
        private string firmwarePath;
        /// <summary>
        /// Raw content of the remote head file; when non-empty, an update is on offer. The same
        /// string serves as the relative download URI and as the local file name, and its second
        /// '_'-separated token is the version.
        /// </summary>
        private string newFirmware;
        private DelegateCommand selectFirmwarePathCommand;
        private AsyncCommand updateFirmwareCommand;
        private AsyncCommand downloadFirmwareCommand;
        private bool isBusy;

        public SmartStickFirmwareViewModel(CancellationToken cancellationToken, ILogger logger)
        {
            this.cancellationToken = cancellationToken;
            this.logger = logger;

            // Routes this instance's own notifications into HandlePropertyChanged; the async
            // lambda runs as a fire-and-forget handler, so the raiser does not wait for it.
            this.PropertyChanged += async (o, e) => await HandlePropertyChanged(o, e);
        }

        public bool IsFirmwareUpdateEnabled
        {
            get
            {
                // For example, while SearchFirmware runs, IsBusy is true, so both select and
                // update are disabled even with a known serial.
                return !string.IsNullOrEmpty(this.serialNumber) && this.isFirmwareUpdateEnabled && !IsBusy;
            }

            // Notifying here re-enters HandlePropertyChanged, which raises CanExecuteChanged on
            // the select and update commands.
            private set
            {
                this.isFirmwareUpdateEnabled = value;
                this.NotifyPropertyChanged(nameof(IsFirmwareUpdateEnabled));
            }
        }

        public string FirmwarePath
        {
            get
            {
                return this.firmwarePath;
            }

            set
            {
                if (string.IsNullOrWhiteSpace(value))
                {
                    this.firmwarePath = null;
                }
                else
                {
                    try
                    {
                        // Opening and immediately disposing the stream proves the file is
                        // readable; any failure shows a message and clears the path, which
                        // disables UpdateFirmwareCommand.
                        using (File.OpenRead(value)) { }

                        this.firmwarePath = value;
                    }
                    catch
                    {
                        CustomMessageBoxView.Show(Resources.MessageBoxTextInaccessibleFile, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                        this.firmwarePath = null;
                    }
                }

                // Raised even when the value was rejected, so the update command re-evaluates
                // against the now null path.
                this.NotifyPropertyChanged(nameof(FirmwarePath));
            }
        }

        public Visibility FirmwareDownloadVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(this.newFirmware))
                    return Visibility.Visible;

                return Visibility.Collapsed;
            }
        }

        public string NewFirmware
        {
            get
            {
                // For example, a head value "A_1.3_B" yields the label followed by "FW-1.3".
                if (!string.IsNullOrEmpty(this.newFirmware))
                    return $"{Resources.LabelNewFirmwareAvailable}FW-{this.newFirmware.Split('_')[1]}";

                return string.Empty;
            }
        }

        public string CurrentFirmware
        {
            // Second space-separated token of the serial, e.g. "X 1.2" gives "1.2"; null while no
            // serial is known.
            get { return this.serialNumber?.Split(' ')[1]; }
        }

        public ICommand SelectFirmwarePathCommand
        {
            get
            {
                if (this.selectFirmwarePathCommand == null)
                {
                    // Created on first read; its CanExecute follows IsFirmwareUpdateEnabled only.
                    this.selectFirmwarePathCommand = new DelegateCommand(
                        (o) => SelectFirmware(),
                        (o) => this.IsFirmwareUpdateEnabled);
                }

                return this.selectFirmwarePathCommand;
            }
        }

        public ICommand UpdateFirmwareCommand
        {
            get
            {
                if (this.updateFirmwareCommand == null)
                {
                    // Needs a path that passed the readability check in FirmwarePath as well as
                    // the enabled state.
                    this.updateFirmwareCommand = new AsyncCommand(
                        async () => await UpdateFirmwareAsync(),
                        () => this.FirmwarePath != null && this.IsFirmwareUpdateEnabled);
                }

                return this.updateFirmwareCommand;
            }
        }

        public ICommand DownloadFirmwareCommand
        {
            get
            {
                if (this.downloadFirmwareCommand == null)
                {
                    // Enabled whenever a newer firmware name is known, independent of IsBusy.
                    this.downloadFirmwareCommand = new AsyncCommand(
                        async () => await DownloadFirmware(),
                        () => !string.IsNullOrEmpty(newFirmware));
                }

                return this.downloadFirmwareCommand;
            }
        }

        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            set
            {
                // The resulting notification reaches HandlePropertyChanged, which re-announces
                // IsFirmwareUpdateEnabled because that getter depends on IsBusy.
                this.isBusy = value;
                this.NotifyPropertyChanged(nameof(IsBusy));
            }
        }

        /// <summary>
        /// SmartStickViewModel attaches handlers to this event and the two below right after it
        /// creates this instance; UpdateFirmwareAsync invokes them directly.
        /// </summary>
        public EventHandler<ReloadEventArgs> RequiresConfigReload { get; set; }

        public EventHandler SmartStickOperationStarting { get; set; }

        public EventHandler SmartStickOperationStopped { get; set; }

        /// <summary>
        /// Dispatches on the sender's type: the parent view model supplies busy state, the config
        /// view model supplies the serial number and search requests, and this instance supplies
        /// its own property changes.
        /// </summary>
        internal async Task HandlePropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is SmartStickViewModel viewModel)
            {
                if (e.PropertyName == nameof(viewModel.IsBusy))
                {
                    // Mirroring the parent's busy state triggers this class's own IsBusy
                    // notification, which in turn refreshes IsFirmwareUpdateEnabled.
                    this.IsBusy = viewModel.IsBusy;
                }
            }
            else if (sender is SmartStickConfigViewModel configVm)
            {
                switch (e.PropertyName)
                {
                    case nameof(configVm.SerialNumber):
                        // Stored as received; the enablement of both select and update depends on
                        // it being non-empty.
                        this.serialNumber = configVm.SerialNumber;
                        this.NotifyPropertyChanged(nameof(CurrentFirmware));
                        this.NotifyPropertyChanged(nameof(IsFirmwareUpdateEnabled));
                        this.updateFirmwareCommand.RaiseCanExecuteChanged();
                        this.selectFirmwarePathCommand.RaiseCanExecuteChanged();
                        break;
                    case nameof(configVm.IsFirmwareUpdateSearchRequired):
                        // No search is made without a serial, because SearchFirmware derives the
                        // current version from it.
                        if (string.IsNullOrEmpty(configVm.SerialNumber)) break;
                        await this.SearchFirmware(configVm.SerialNumber);
                        break;
                }
            }
            else if (sender is SmartStickFirmwareViewModel)
            {
                switch (e.PropertyName)
                {
                    case nameof(this.FirmwarePath):
                        this.updateFirmwareCommand.RaiseCanExecuteChanged();
                        break;
                    case nameof(IsFirmwareUpdateEnabled):
                        this.selectFirmwarePathCommand.RaiseCanExecuteChanged();
                        this.updateFirmwareCommand.RaiseCanExecuteChanged();
                        break;
                    case nameof(IsBusy):
                        this.NotifyPropertyChanged(nameof(IsFirmwareUpdateEnabled));
                        break;
                }
            }
        }

        /// <summary>
        /// Downloads the head text and compares its '_' version token with the serial's '-' token.
        /// For example, head "X_1.3" against serial "SK-1.2" differs, so the offer is shown. Any
        /// difference counts, not only a higher version. Network or format errors are swallowed,
        /// and IsBusy is cleared in every case.
        /// </summary>
        internal async Task SearchFirmware(string serial)
        {
            this.IsBusy = true;

            try
            {
                using var httpClient = new HttpClient() { BaseAddress = new Uri(FirmwareUri) };
                string newFirmware = await httpClient.GetStringAsync("SmartStick_Firmware_HEAD.txt");

                string firmwareVersion = newFirmware.Split('_')[1];
                string currentFirmware = serial.Split('-')[1];

                if (firmwareVersion != currentFirmware)
                {
                    // Set only on a mismatch; an equal version leaves any earlier value in place.
                    this.newFirmware = newFirmware;
                    this.NotifyPropertyChanged(nameof(FirmwareDownloadVisibility));
                    this.NotifyPropertyChanged(nameof(NewFirmware));
                    ((AsyncCommand)this.DownloadFirmwareCommand).RaiseCanExecuteChanged();
                }
            }
            catch { }
            finally
            {
                this.IsBusy = false;
            }
        }

        private async Task DownloadFirmware()
        {
            // Busy disables select and update for the duration of the download.
            this.IsBusy = true;

            try
            {
                using var httpClient = new HttpClient() { BaseAddress = new Uri(FirmwareUri) };
                var firmware = await httpClient.GetByteArrayAsync(newFirmware);
                // The file is saved next to the settings data file: "configuration.dat" in
                // DataPath is replaced by the firmware name, e.g. "C:\d\configuration.dat" with
                // "fw_1.3.bin" gives "C:\d\fw_1.3.bin".
                var path = Settings.DataPath.Replace("configuration.dat", GetFirmwareFileName(this.newFirmware));
                File.WriteAllBytes(path, firmware);
                // Going through the property re-runs the readability check and enables the update
                // command.
                this.FirmwarePath = path;
            }
            catch
            {
                CustomMessageBoxView.Show(Resources.MessageBoxTextFirmwareDownloadFailed, Resources.MessageBoxCaptionFirmwareDownloadFailed, MessageBoxButton.OK, MessageBoxImage.Hand);
                // Returning here still runs the finally block, so IsBusy is cleared before the
                // method ends without the prompt.
                return;
            }
            finally
            {
                this.IsBusy = false;
            }

            if (CustomMessageBoxView.Show(Resources.MessageBoxTextStartFirmwareUpdate, Resources.MessageBoxCaptionStartFirmwareUpdate, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The backing field is set without notification, so UpdateFirmwareCommand's
                // CanExecute sees the enabled state when Execute is called.
                this.isFirmwareUpdateEnabled = true;
                this.UpdateFirmwareCommand.Execute(this);
                // Once Execute returns, the offer is withdrawn: the label collapses and the
                // download command is disabled.
                this.newFirmware = null;
                this.NotifyPropertyChanged(nameof(FirmwareDownloadVisibility));
                this.NotifyPropertyChanged(nameof(NewFirmware));
                ((AsyncCommand)this.DownloadFirmwareCommand).RaiseCanExecuteChanged();
            }
            else
            {
                CustomMessageBoxView.Show(Resources.MessageBoxTextFirmwareUpdateDenied, Resources.MessageBoxCaptionFirmwareUpdateDenied, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
        }

        /// <summary>
        /// Accepts only a bare file name. Values like ".", "..", or "sub/x.bin" (whose GetFileName
        /// is "x.bin") throw InvalidDataException, which DownloadFirmware's catch turns into the
        /// download-failed message.
        /// </summary>
        private static string GetFirmwareFileName(string name)
        {
            if (string.IsNullOrEmpty(name) || name == "." || name == ".." || Path.GetFileName(name) != name)
            {
                throw new InvalidDataException("Invalid firmware file name.");
            }

            return name;
        }

        /// <summary>
        /// Uses the common file dialog where the platform supports it, otherwise the Windows Forms
        /// dialog; both are filtered to *.bin. Cancelling leaves FirmwarePath unchanged, and a
        /// chosen file still goes through the setter's readability check.
        /// </summary>
        private void SelectFirmware()
        {
            string firmwarePathTmp;

            if (CommonFileDialog.IsPlatformSupported)
            {
                var dialog = new CommonOpenFileDialog
                {
                    IsFolderPicker = false,
                    EnsureFileExists = true,
                    Multiselect = false
                };

                dialog.Filters.Add(new CommonFileDialogFilter(FileFilterDescription, FileFilter));

                if (dialog.ShowDialog() != CommonFileDialogResult.Ok)
                    return;

                firmwarePathTmp = dialog.FileName;
            } else { 
                using (var fileDialog = new System.Windows.Forms.OpenFileDialog
                {
                    CheckFileExists = true,
                    Filter = $"{FileFilterDescription}|{FileFilter}",
                    Multiselect = false
                })
                {
                    if (fileDialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                        return;

                    firmwarePathTmp = fileDialog.FileName;
                }
            }

            this.FirmwarePath = firmwarePathTmp;
        }

        private async Task UpdateFirmwareAsync()
        {
            // Cancelling here returns before any event, cursor or state change.
            if (CustomMessageBoxView.Show(Resources.MessageBoxTextFirmwareWarning, string.Empty, MessageBoxButton.OKCancel, MessageBoxImage.Asterisk) == MessageBoxResult.Cancel)
            {
                return;
            }

            // The parent view model sets its IsBusy from this event.
            this.SmartStickOperationStarting.Invoke(this, EventArgs.Empty);

            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            // Disables select and update so the user cannot start a second upload while this one
            // runs.
            this.IsFirmwareUpdateEnabled = false;

            // check if boot is required
            if (this.serialNumber != null && this.serialNumber.StartsWith(SmartStickViewModel.FirmwareSerialPrefix))
            {
                // Only serials beginning with FirmwareSerialPrefix get the bootloader step; others
                // go straight to the upload. The two-second delay separates the bootloader switch
                // from the upload.
                try
                {
                    await SmartStick.EnterBootloaderAsync(this.cancellationToken, this.logger);
                    await Task.Delay(TimeSpan.FromSeconds(2d));
                }
                catch (Exception)
                {
                    // This path repeats the cleanup of the finally block below, because it returns
                    // before that try is entered. The LED is red while the message shows and blue
                    // afterwards; no config reload is requested here.
                    Mouse.OverrideCursor = oldCursor;
                    try { await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Red); } catch { }
                    CustomMessageBoxView.Show(Resources.MessageBoxTextBootloaderError, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                    try { await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Blue); } catch { }
                    this.IsFirmwareUpdateEnabled = true;
                    this.SmartStickOperationStopped.Invoke(this, EventArgs.Empty);
                    Mouse.OverrideCursor = oldCursor;

                    return;
                }
            }

            try
            {
                // The file is read only now, so a file that became unreadable since selection
                // fails into the catch below. A false result is turned into an exception so it
                // takes the same failure path.
                if (!await SmartStick.UpdateFirmwareAsync(this.cancellationToken, this.logger, File.ReadAllBytes(this.firmwarePath)))
                {
                    throw new Exception("Uploading firmware failed (despite retries).");
                }

                await Task.Delay(TimeSpan.FromSeconds(2d));

                try
                {
                    // A failed BLE table rebuild is only logged; the update is still reported as
                    // successful.
                    await SmartStick.RebuildBleTableAsync(this.cancellationToken, this.logger);
                    await Task.Delay(TimeSpan.FromSeconds(10d));
                }
                catch (Exception)
                {
                    this.logger.LogError("Rebuild of BLE table failed.");
                }

                Mouse.OverrideCursor = oldCursor;
                // Green is shown for the success message; the finally block switches to blue
                // afterwards.
                await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Green);
                CustomMessageBoxView.Show(Resources.MessageBoxTextUpdateSuccessfull, Resources.MessageBoxCaptionSuccess, MessageBoxButton.OK, MessageBoxImage.Asterisk);
            }
            catch (Exception exception)
            {
                // LED errors are ignored so that the failure message and the cleanup still run.
                try { await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Red); } catch { }

                Mouse.OverrideCursor = oldCursor;
                this.logger.LogError(exception, "Unknown error during Firmwareupdate.");
                CustomMessageBoxView.Show(Resources.MessageBoxTextFirmwareUpdateFailed, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                // Runs on success and failure alike: it re-enables the commands, lets the parent
                // clear its busy state, asks the config view model to reload and restores the
                // cursor.
                try { await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Blue); } catch { }
                this.IsFirmwareUpdateEnabled = true;
                this.SmartStickOperationStopped.Invoke(this, EventArgs.Empty);
                this.RequiresConfigReload.Invoke(this, new ReloadEventArgs(false, false));
                Mouse.OverrideCursor = oldCursor;
            }
        }
    }
}
