/*
 * Top-level device view model that creates the config and firmware view models and wires their
 * PropertyChanged and operation events together. Through that wiring, busy state, serial number
 * and enablement flow between parent and children. Device-change window messages either trigger a
 * config reload or clear the serial. File upload reads files from the device, hands them to
 * ContainerUploader, writes failed files to an error folder if one is set, and deletes uploaded
 * files from the device. The constructor also checks synchronously for a newer tool version.
 */
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Configurator.Code;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.SmartStick;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using static Gartenia.Tools.TachoSync.SmartStick.SmartStick;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    using SmartStick = Gartenia.Tools.TachoSync.SmartStick.SmartStick;

    public class SmartStickViewModel : NotifyableBase
    {
        /// <summary>
        /// The firmware view model uses this prefix to decide whether to enter the bootloader
        /// before an upload.
        /// </summary>
        internal const string FirmwareSerialPrefix = "SK";
        private readonly Settings settings;
        private readonly ILogger logger;
        private readonly SmartStickAccountSettingsViewModel accountSettings;
        private readonly SmartStickFirmwareViewModel firmware;
        private readonly SmartStickConfigViewModel config;
        private AsyncCommand uploadFilesCommand;
        /// <summary>
        /// Replaceable through ResetCancellationToken; the child view models keep the token they
        /// received at construction.
        /// </summary>
        private CancellationToken cancellationToken;
        private bool isBusy;

#pragma warning disable CA1034 // Nested types should not be visible
        public enum DownloadSources
        {
            DownloadContentUnspecified,
            VuOnly,
            DriverOnly,
            DriverAndVu,
        }

        public enum DownloadPeriod
        {
            DownloadPeriodUnspecified,
            Only90Days,
            Complete,
        }
#pragma warning restore CA1034 // Nested types should not be visible

        /// <summary>
        /// The first entry comes from resources, the rest are fixed counts; the array is shared by
        /// all instances.
        /// </summary>
        public static string[] WaitTimes { get; } = new string[]
        {
            Resources.DialogInitSmartStickDefaultWaitTime,
            "2",
            "3",
            "4",
            "5"
        };

        public SmartStickAccountSettingsViewModel AccountSettings
        {
            get { return this.accountSettings; }
        }

        public SmartStickFirmwareViewModel Firmware
        {
            get { return this.firmware; }
        }

        public SmartStickConfigViewModel Config
        {
            get { return this.config; }
        }

        public EventHandler<ReloadEventArgs> ReloadRequired { get; set; }

        /// <summary>
        /// This property and NewVersionText are set only in CheckForNewVersion, which runs in the
        /// constructor, so they raise no change notification.
        /// </summary>
        public Visibility NewVersionVisibility { get; private set; } = Visibility.Collapsed;

        public string NewVersionText { get; private set; } = string.Empty;

        public ICommand UploadFilesCommand
        {
            get
            {
                // Created on first read; it requires the config view model's enabled state and
                // valid credentials.
                return this.uploadFilesCommand ??
                    (this.uploadFilesCommand = new AsyncCommand(async () => await UploadFilesAsync(), () => this.config.IsConfigurationEnabled && this.AccountSettings.Credentials.IsValid, this.logger));
            }
        }

        public bool IsBusy
        {
            get
            {
                return this.isBusy;
            }
            private set
            {
                this.isBusy = value;
                this.NotifyPropertyChanged(nameof(IsBusy));
            }
        }

        public bool IsConfigurationEnabled
        {
            get
            {
                return this.config.IsConfigurationEnabled;
            }
        }

        public Uri NewVersionLink
        {
            get
            {
                return new Uri("https://downloads.vendor-site.example/Programme/TransferTool.zip");
            }
        }

        public ICommand ClickCommand
        {
            get
            {
                // A new command is built on every read; executing it starts a process for the
                // link's absolute URI.
                return new DelegateCommand((o) => Process.Start(new ProcessStartInfo(this.NewVersionLink.AbsoluteUri)), (o) => true);
            }
        }

        internal SmartStickViewModel(Settings settings, SmartStickAccountSettingsViewModel accountSettings, CancellationToken cancellationToken, ILoggerFactory loggerFactory)
        {
            this.settings = settings;
            this.accountSettings = accountSettings;
            this.cancellationToken = cancellationToken;
            this.logger = loggerFactory.CreateLogger<SmartStickViewModel>();
            this.config = new SmartStickConfigViewModel(cancellationToken, this.logger);
            this.firmware = new SmartStickFirmwareViewModel(cancellationToken, this.logger);

            // Config changes to SerialNumber and IsConfigurationEnabled refresh the upload command
            // and this class's mirrored property.
            this.config.PropertyChanged += HandlePropertiesChanged;

            // Forwards the config view model's serial changes and search requests to the firmware
            // view model.
            this.config.PropertyChanged += async (o, e) => await this.firmware.HandlePropertyChanged(o, e);

            this.config.SmartStickOperationStarting += (o, e) => this.IsBusy = true;

            this.config.SmartStickOperationStopped += (o, e) => this.IsBusy = false;

            // Lets the config view model react to firmware property changes.
            this.firmware.PropertyChanged += this.config.HandlePropertyChanged;

            this.firmware.SmartStickOperationStarting += (o, e) => this.IsBusy = true;

            this.firmware.SmartStickOperationStopped += (o, e) => this.IsBusy = false;

            // A reload requested after a firmware update is handled by the config view model's
            // reload handler.
            this.firmware.RequiresConfigReload += (o, e) => this.config.RequiresConfigReload(o, e);

            // This instance's IsBusy changes reach the firmware view model, which mirrors them.
            this.PropertyChanged += async (o, e) => await this.firmware.HandlePropertyChanged(o, e);

            this.PropertyChanged += this.config.HandlePropertyChanged;

            this.PropertyChanged += this.HandlePropertiesChanged;

            // The upload command's CanExecute depends on credential validity, so it is re-queried
            // whenever that changes.
            this.accountSettings.Credentials.IsValidChanged += (o, e) =>
            {
                ((AsyncCommand)this.UploadFilesCommand).RaiseCanExecuteChanged();
            };

            // Device arrival raises ReloadRequired, which ends in the config view model's reload
            // handler.
            ReloadRequired += (o, e) => this.config.RequiresConfigReload(o, e);

            // Blocks the constructor until the version request completes or fails.
            CheckForNewVersion();
        }

        private void CheckForNewVersion()
        {
            try
            {

                using var httpClient = new HttpClient() { BaseAddress = new Uri("https://api.firmware-host.example/download/ts/") };
                var newVersion = httpClient.GetStringAsync("TransferTool_Update.txt").GetAwaiter().GetResult().Trim(new char[] { '\n', });

                if (string.IsNullOrEmpty(newVersion))
                    return;

                string version = newVersion.Split('-')[0];
                string currentVersion = Assembly.GetEntryAssembly().GetCustomAttribute<AssemblyFileVersionAttribute>().Version;

                if (!version.Equals(currentVersion))
                {
                    this.NewVersionVisibility = Visibility.Visible;
                    this.NewVersionText = $"{Resources.LabelVersion} {version}";
                }
            }
            catch
            {
            }
        }

        private void HandlePropertiesChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is SmartStickViewModel)
            {
                switch (e.PropertyName)
                {
                    case nameof(IsBusy):
                        uploadFilesCommand.RaiseCanExecuteChanged();
                        break;
                }
            }
            else if (sender is SmartStickConfigViewModel)
            {
                switch (e.PropertyName)
                {
                    case nameof(SmartStickConfigViewModel.SerialNumber):
                        uploadFilesCommand.RaiseCanExecuteChanged();
                        break;
                    case nameof(SmartStickConfigViewModel.IsConfigurationEnabled):
                        this.NotifyPropertyChanged(nameof(IsConfigurationEnabled));
                        (this.UploadFilesCommand as AsyncCommand).RaiseCanExecuteChanged();
                        break;
                }
            }
        }

        /// <summary>
        /// The base gets exactly one trailing separator so that the prefix test cannot match a
        /// sibling folder: "C:\err2\x" does not start with "C:\err\". A name such as "..\x"
        /// resolves outside the folder and throws. The comparison ignores case.
        /// </summary>
        private static string GetErrorFilePath(string folder, string name)
        {
            string basePath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string filePath = Path.GetFullPath(Path.Combine(basePath, name));

            if (!filePath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("Invalid file name: " + name);
            }

            return filePath;
        }

        internal void ResetCancellationToken(CancellationTokenSource cancellationTokenSource)
        {
            this.cancellationToken = cancellationTokenSource.Token;
        }
#pragma warning disable CA1031 // Do not catch general exception types
        /// <summary>
        /// Window message hook. Device arrival requests a full reload unless an operation is
        /// running, and device removal clears the serial, which propagates to the other view
        /// models. The message is left unhandled so other hooks still see it.
        /// </summary>
        internal IntPtr SmartStickConnectionHandler(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lparam, ref bool handled)
        {
            if (msg == DeviceWin32.WmDevicechange)
            {
                switch ((int)wParam)
                {
                    case DeviceWin32.DbtDeviceArrival:
                        if (!this.IsBusy)
                        {
                            this.ReloadRequired(this, new ReloadEventArgs(true, false));
                        }

                        break;

                    case DeviceWin32.DbtDeviceRemoveComplete:
                        this.Config.SerialNumber = null;
                        break;
                }
            }

            handled = false;
            return IntPtr.Zero;
        }
#pragma warning restore CA1031 // Do not catch general exception types

        /// <summary>
        /// Reads all files from the device and uploads them; the uploader returns the files that
        /// failed. If no files are found, the method returns early, but finally still restores the
        /// cursor and clears IsBusy. Any exception is logged and shown as an upload error.
        /// </summary>
        private async Task UploadFilesAsync()
        {
            Cursor oldCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = Cursors.Wait;

            try
            {
                this.IsBusy = true;
                var files = await SmartStick.GetFilesAsync(this.cancellationToken, this.logger);

                if (!files.Any())
                {
                    Mouse.OverrideCursor = oldCursor;
                    CustomMessageBoxView.Show(Resources.MessageBoxTextNoFiles, Resources.MessageBoxCaptionSuccess, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                    this.logger.LogDebug("no files");
                    return;
                }
                else
                {
                    this.logger.LogDebug(string.Join("\n", files.Select(o => o.Name)));
                }

                var uploader = new ContainerUploader(this.settings, this.cancellationToken, App.LoggerFactory);
                IEnumerable<SmartStickFile> errors = await uploader.UploadSmartStickAsync(this.AccountSettings.Model, this.settings.ProxySettings, files);

                // With an error folder configured, failed files are first saved there, and then
                // every file is deleted from the device.
                if (!string.IsNullOrEmpty(this.AccountSettings?.ErrorPath?.Path))
                {
                    foreach (var error in errors)
                    {
                        // File.Create overwrites an existing file of the same name in the error
                        // folder.
                        using (FileStream fileStream = File.Create(GetErrorFilePath(this.AccountSettings.ErrorPath.Path, error.Name), error.Data.Length))
                        {
                            this.logger.LogDebug("writing {0} to {1}", error.Name, this.AccountSettings.ErrorPath.Path);
                            fileStream.Write(error.Data, 0, error.Data.Length);
                        }
                    }

                    // Deletion starts only after all error files are written, so an exception
                    // while writing leaves every file on the device.
                    foreach (var file in files)
                    {
                        this.logger.LogDebug("deleting {0} from smartstick", file.Name);
                        await SmartStick.DeleteFileAsync(file.Name, this.cancellationToken, this.logger);
                    }
                }
                else
                {
                    // Without an error folder, failed files stay on the device; the match relies
                    // on SmartStickFile's equality.
                    foreach (var file in files.Where(f => !errors.Contains(f)))
                    {
                        this.logger.LogDebug("deleting {0} from smartstick", file.Name);
                        await SmartStick.DeleteFileAsync(file.Name, this.cancellationToken, this.logger);
                    }
                }

                this.logger.LogDebug("upload done");

                if (errors.Any())
                {
                    Mouse.OverrideCursor = oldCursor;
                    await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Red);
                    CustomMessageBoxView.Show(Resources.MessageBoxTextUploadError + Environment.NewLine + string.Join("\n", errors.Select(o => o.Name)), string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
                }
                else
                {
                    Mouse.OverrideCursor = oldCursor;
                    await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Green);
                    CustomMessageBoxView.Show(Resources.MessageBoxTextUploadSuccessfull, Resources.MessageBoxCaptionSuccess, MessageBoxButton.OK, MessageBoxImage.Asterisk);
                }

                // The red or green LED colour is held while the message shows, then the LED
                // returns to blue.
                await SmartStick.SetLedColorAsync(this.cancellationToken, this.logger, System.Drawing.Color.Blue);
            }
#pragma warning disable CA1031 // Do not catch general exception types
            catch (Exception exception)
#pragma warning restore CA1031 // Do not catch general exception types
            {
                this.logger.LogError(exception, "error uploading files from smartstick");
                Mouse.OverrideCursor = oldCursor;
                CustomMessageBoxView.Show(Resources.MessageBoxTextUploadError, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
            }
            finally
            {
                Mouse.OverrideCursor = oldCursor;
                this.IsBusy = false;
            }
        }
    }
}
