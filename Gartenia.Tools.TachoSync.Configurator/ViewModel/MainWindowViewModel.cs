/*
 * View model for the main window: it loads stored settings, or defaults when none exist, and
 * exposes commands for starting or stopping a sync, running a full sync, adding accounts and
 * switching tabs. A sync runs on a background task that downloads first and then uploads. Both
 * steps use the token of one static cancellation source, which the SmartStick settings and the
 * resilience pipeline also hold. That source is replaced after a cancel or a failed run, and every
 * holder is re-pointed to the new one. Derived display properties are refreshed by listening to
 * this object's own PropertyChanged event. Closing the window asks for confirmation and then saves
 * the settings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Gartenia.Tools.TachoSync;
using Gartenia.Tools.TachoSync.Communication;
using Gartenia.Tools.TachoSync.Models;
using Gartenia.Tools.TachoSync.Configurator.Properties;
using Gartenia.Tools.TachoSync.Configurator.View;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    public class MainWindowViewModel : WindowTemplateViewModel
    {
        public enum Tabs { TachoSync, SmartStick };

        private readonly ILogger logger;
        private readonly DelegateCommand addAccountCommand;
        private readonly DelegateCommand syncAllCommand;
        private readonly DelegateCommand syncCommand;
        private readonly DelegateCommand showTachoSync;
        private readonly DelegateCommand showSmartStick;
        /// <summary>
        /// Static, and replaced after every cancel or failed run because a cancelled source cannot
        /// be reset. The SmartStick settings are re-pointed to each new instance through
        /// ResetCancellationToken, the resilience pipeline through its static source.
        /// </summary>
        private static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        private bool isSyncRunning;
        /// <summary>
        /// The window opens on the SmartStick tab.
        /// </summary>
        private Tabs visibleTab = Tabs.SmartStick;

        public SettingsViewModel Settings { get; }

        public bool IsSyncRunning
        {
            get { return isSyncRunning; }
            private set
            {
                isSyncRunning = value;
                NotifyPropertyChanged();
            }
        }

        public Tabs VisibleTab
        {
            get { return visibleTab; }
            private set
            {
                visibleTab = value;
                NotifyPropertyChanged();
            }
        }

        /// <summary>
        /// Bindings use this to lock input while a sync runs; it is refreshed from the
        /// IsSyncRunning notification.
        /// </summary>
        public bool IsUiEnabled => !IsSyncRunning;

        public ICommand ShowTachoSync => showTachoSync;

        public ICommand ShowSmartStick => showSmartStick;

        public Visibility TachoSyncVisibility
        {
            get { return VisibleTab == Tabs.TachoSync ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility SmartStickVisibility
        {
            get { return VisibleTab == Tabs.SmartStick ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Style TachoSyncButtonStyle
        {
            // FindResource searches the application resources by key and throws if neither style
            // key is defined.
            get { return Application.Current.FindResource(VisibleTab == Tabs.TachoSync ? "Style.Button.TabControl.Active" : "Style.Button.TabControl.Inactive")  as Style; }
        }

        public Style SmartStickButtonStyle
        {
            get { return Application.Current.FindResource(VisibleTab == Tabs.SmartStick ? "Style.Button.TabControl.Active" : "Style.Button.TabControl.Inactive") as Style; }
        }

        public Visibility TabButtonVisibility
        {
            // Fixed at Collapsed, so the tab buttons stay hidden whatever VisibleTab holds.
            get { return Visibility.Collapsed ; }
        }

        /// <summary>
        /// Idle shows the start text and a running sync shows the stop text, because the same
        /// SyncCommand both starts and cancels.
        /// </summary>
        public string SyncButtonText => IsUiEnabled ? Resources.ButtonStartSync : Resources.ButtonStopSync;

        public ICommand AddAccountCommand => addAccountCommand;

        public ICommand SyncCommand => syncCommand;

        public ICommand SyncAllCommand => syncAllCommand;

        /// <summary>
        /// The main window hides its title text but shows the icon and minimize button, the reverse
        /// of the message box template.
        /// </summary>
        public override string TitleText => null;

        public override Visibility TitleVisibility => Visibility.Collapsed;

        public override Visibility IconVisibility => Visibility.Visible;

        public override Visibility MinimizeVisibility => Visibility.Visible;

        public MainWindowViewModel()
        {
            logger = App.LoggerFactory.CreateLogger<MainWindowViewModel>();

            // The pipeline gets the same source the settings receive below, so a single Cancel
            // reaches both.
            ResiliencePipelineWrapper<object>.CancellationTokenSource = cancellationTokenSource;

            // Shows an error box whenever credential password decryption reports a failure.
            Credentials.PasswordDecryptionFailed += (o, e) =>
            {
                CustomMessageBoxView.Show(Resources.MessageBoxTextPasswordDecryptionError, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
            };

            // Load may return null, for example when nothing has been stored yet, so a fresh
            // default Settings object is used instead.
            Settings = new SettingsViewModel(Models.Settings.Load() ?? new Models.Settings(), cancellationTokenSource, logger);

            addAccountCommand = new DelegateCommand(o =>
            {
                // The proxy view model's handler is passed to the new account, so that account can
                // make the proxy Test command re-check whether it can execute.
                Settings.AddAccount(Settings.ProxySettings.Credentials_IsValidChanged);
            });

            // One command toggles: while a sync runs it asks whether to cancel; while idle it
            // starts a sync only if the prerequisites pass, and otherwise shows the error.
            syncCommand = new DelegateCommand(o =>
            {
                if (IsSyncRunning)
                    CancelSync();
                else
                {
                    // With false, the SmartStick credentials are skipped, so only the proxy
                    // settings can block a start.
                    if (!CheckSyncPrerequisites(false, out string configurationError))
                        ShowPrerequisitesFailedDialog(configurationError);
                    else
                        StartSync();
                }
            }, o => true);

            syncAllCommand = new DelegateCommand(o =>
            {
                // Clearing the stored company offsets before delegating makes the next run a full
                // sync. A running sync keeps the offsets it works on.
                if (!IsSyncRunning)
                {
                    logger.LogInformation("full sync requested - resetting company-offsets");
                    foreach (TachoSyncAccountSettingsViewModel accountSettings in Settings.AccountSettings)
                        accountSettings.Model.CompanyOffsets.Clear();
                }

                SyncCommand.Execute(o);
            }, o => SyncCommand.CanExecute(o));

            showTachoSync = new DelegateCommand(o =>
            {
                // Only switches when the other tab is showing, so clicking the active tab raises
                // no notifications.
                if (VisibleTab == Tabs.SmartStick)
                {
                    VisibleTab = Tabs.TachoSync;
                }
            });

            showSmartStick = new DelegateCommand(o =>
            {
                if (VisibleTab == Tabs.TachoSync)
                {
                    VisibleTab = Tabs.SmartStick;
                }
            });

            // Subscribing to its own event lets one change cascade to every property derived from
            // it.
            PropertyChanged += MainWindowViewModel_PropertyChanged;
        }

        private void MainWindowViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is MainWindowViewModel mainWindowViewModel)
            {
                switch (e.PropertyName)
                {
                    // A sync starting or ending changes the enabled state and the button caption.
                    case nameof(IsSyncRunning):
                        NotifyPropertyChanged(nameof(IsUiEnabled));
                        NotifyPropertyChanged(nameof(SyncButtonText));
                        break;
                    // A tab switch changes both panel visibilities and both button styles.
                    case nameof(VisibleTab):
                        NotifyPropertyChanged(nameof(TachoSyncVisibility));
                        NotifyPropertyChanged(nameof(TachoSyncButtonStyle));
                        NotifyPropertyChanged(nameof(SmartStickVisibility));
                        NotifyPropertyChanged(nameof(SmartStickButtonStyle));
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true exactly when error is null. Credentials are checked only when
        /// includeSmartStickTab is true and a SmartStick username is set. An invalid account takes
        /// precedence over an invalid proxy. Example: username "a" with invalid credentials gives
        /// TooltipInvalidAccounts formatted with "a", even if the proxy is also invalid.
        /// </summary>
        private bool CheckSyncPrerequisites(bool includeSmartStickTab, out string error)
        {
            List<CredentialsViewModel> invalidCredentials = new List<CredentialsViewModel>();

            if (includeSmartStickTab)
            {
                if (!string.IsNullOrEmpty(Settings.SmartStick.AccountSettings.Credentials.Username))
                {
                    if (!Settings.SmartStick.AccountSettings.Credentials.IsValid)
                        invalidCredentials.Add(Settings.SmartStick.AccountSettings.Credentials);
                }
            }

            if (invalidCredentials.Any())
                error = string.Format(Resources.TooltipInvalidAccounts, string.Join(", ", invalidCredentials.Select(o => o.Username)));
            else if (!Settings.ProxySettings.Model.IsValid())
                error = Resources.TooltipInvalidProxy;
            else
                error = null;

            return (error == null);
        }
        
        /// <summary>
        /// Returns at once; the work continues on a thread-pool task.
        /// </summary>
        private void StartSync()
        {
            // Set before the task starts, so a second click already finds the sync running.
            IsSyncRunning = true;
            Task.Run(async () =>
            {
                // The token is captured once, so a later replacement of the static source does not
                // affect this run's checks.
                CancellationToken cancellationToken = cancellationTokenSource.Token;

                try
                {
                    ShowSyncStartedMessage();

                    logger.LogInformation("synchronization starting");

                    // The upload is skipped if cancellation arrived during the download, and the
                    // done message is shown only if neither step was cancelled.
                    await new ContainerDownloader(Settings.Model, cancellationToken, App.LoggerFactory).RunAsync();

                    if (!cancellationToken.IsCancellationRequested)
                        await new ContainerUploader(Settings.Model, cancellationToken, App.LoggerFactory).RunAsync();

                    if (!cancellationToken.IsCancellationRequested)
                        ShowSyncDoneMessage();
                }
                catch (Exception e)
                {
                    // Any exception from either step ends up here and shows the generic error
                    // message.
                    ShowSyncErrorMessage();
                    logger.LogError(e, "synchronization failed unexpected");

                    // recreate our cancellation-token
                    cancellationTokenSource.Dispose();
                    cancellationTokenSource = new CancellationTokenSource();

                    Settings.SmartStick.ResetCancellationToken(cancellationTokenSource);
                    ResiliencePipelineWrapper<object>.CancellationTokenSource = cancellationTokenSource;
                }
                finally
                {
                    // Clearing the flag also ends the polling loop in CancelContainerClient.
                    IsSyncRunning = false;
                }
            });
        }

        private void CancelSync()
        {
            // Nothing happens unless the user answers Yes.
            if (GetSyncAbortionConfirmation() == MessageBoxResult.Yes)
            {
                CancelContainerClient();
            }
        }

        /// <summary>
        /// Returns whether the window may close. During a sync, Yes cancels and waits for the run
        /// to end, No keeps the window open, and any other answer falls through to saving. When
        /// idle, the full check including SmartStick runs, and a misconfiguration switches the
        /// prompt to the warning variant.
        /// </summary>
        public bool GetClosingConfirmation()
        {
            if (IsSyncRunning)
            {
                switch (GetAbortAndQuitConfirmation())
                {
                    case MessageBoxResult.Yes:
                        CancelContainerClient();
                        break;
                    case MessageBoxResult.No:
                        return false;
                }
            }
            else
            {
                // The boolean result is ignored; only the error text is used, and it is null when
                // everything is valid.
                CheckSyncPrerequisites(true, out string configurationError);

                if (GetExitConfirmation(configurationError) == MessageBoxResult.No)
                    return false;
            }

            // save settings on quit
            Settings.Save();

            return true;
        }

        private void CancelContainerClient()
        {
            logger.LogInformation("cancellation requested");

            // The sync task notices the cancellation and ends, and its finally block clears
            // IsSyncRunning.
            cancellationTokenSource?.Cancel();
            // This blocks the calling thread, checking once per second, until the background task
            // has finished. If no sync is running, the loop exits at once.
            while (IsSyncRunning)
                Task.Delay(1000).GetAwaiter().GetResult();

            // recreate our cancellation-token
            cancellationTokenSource.Dispose();
            // A cancelled source cannot be reset, so a new one is created and handed to every
            // holder before the next run.
            cancellationTokenSource = new CancellationTokenSource();

            Settings.SmartStick.ResetCancellationToken(cancellationTokenSource);
            ResiliencePipelineWrapper<object>.CancellationTokenSource = cancellationTokenSource;

            logger.LogInformation("up-/download cancelled");
        }

        private void ShowSyncDoneMessage() => CustomMessageBoxView.Show(Resources.MessageBoxTextSyncDone, string.Empty, MessageBoxButton.OK, MessageBoxImage.Asterisk);

        private void ShowSyncErrorMessage() => CustomMessageBoxView.Show(Resources.MessageBoxTextSyncError, string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);

        private void ShowSyncStartedMessage() => CustomMessageBoxView.Show(Resources.MessageBoxTextSyncStarted, string.Empty, MessageBoxButton.OK, MessageBoxImage.Asterisk);

        private MessageBoxResult GetSyncAbortionConfirmation() => CustomMessageBoxView.Show(Resources.MessageBoxTextAbortSync, Resources.MessageBoxCaptionAreYouSure, MessageBoxButton.YesNo, MessageBoxImage.Question);

        private MessageBoxResult GetAbortAndQuitConfirmation() => CustomMessageBoxView.Show(Resources.MessageBoxTextAbortSyncAndQuit, Resources.MessageBoxCaptionAreYouSure, MessageBoxButton.YesNo, MessageBoxImage.Question);

        /// <summary>
        /// Returns the user's Yes/No answer. A non-empty error selects the misconfigured text,
        /// which is formatted with the error as {0} and a line break as {1}.
        /// </summary>
        private MessageBoxResult GetExitConfirmation(string configurationError)
        {
            string resxExit = (string.IsNullOrEmpty(configurationError) ? Resources.MessageBoxTextExit : Resources.MessageBoxTextMisconfiguredExit);

            // Occurrences of "TachoSync" in the resource text are replaced with the product name
            // shown to users.
            resxExit = resxExit.Replace("TachoSync", "GARTENIA TransferTool");
            
            if (!string.IsNullOrEmpty(configurationError))
                return CustomMessageBoxView.Show(string.Format(resxExit, configurationError, Environment.NewLine), Resources.MessageBoxCaptionMisconfigured, MessageBoxButton.YesNo, MessageBoxImage.Question);
            else
                return CustomMessageBoxView.Show(resxExit, Resources.MessageBoxCaptionAreYouSure, MessageBoxButton.YesNo, MessageBoxImage.Question);
        }

        private void ShowPrerequisitesFailedDialog(string configurationError) => CustomMessageBoxView.Show(configurationError, Resources.MessageBoxCaptionMisconfigured, MessageBoxButton.OK, MessageBoxImage.Hand);
    }
}
