// Strongly typed access to Resources.resx, in the shape Visual Studio's ResXFileCodeGenerator
// writes. Kept in the repository because the XAML markup pass compiles the code before the build
// would generate it.
namespace Gartenia.Tools.TachoSync.Configurator.Properties
{
    [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        private static global::System.Globalization.CultureInfo resourceCulture;

        internal Resources()
        {
        }

        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                    resourceMan = new global::System.Resources.ResourceManager("Gartenia.Tools.TachoSync.Configurator.Properties.Resources", typeof(Resources).Assembly);

                return resourceMan;
            }
        }

        internal static global::System.Globalization.CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        internal static string ButtonStartSync => ResourceManager.GetString("ButtonStartSync", resourceCulture);

        internal static string ButtonStopSync => ResourceManager.GetString("ButtonStopSync", resourceCulture);

        internal static string ComboBoxCompleteDownload => ResourceManager.GetString("ComboBoxCompleteDownload", resourceCulture);

        internal static string ComboBoxDownload90DaysOnly => ResourceManager.GetString("ComboBoxDownload90DaysOnly", resourceCulture);

        internal static string ComboBoxDrivercardAndVu => ResourceManager.GetString("ComboBoxDrivercardAndVu", resourceCulture);

        internal static string ComboBoxDrivercardOnly => ResourceManager.GetString("ComboBoxDrivercardOnly", resourceCulture);

        internal static string ComboBoxIsDisabled => ResourceManager.GetString("ComboBoxIsDisabled", resourceCulture);

        internal static string ComboBoxIsEnabled => ResourceManager.GetString("ComboBoxIsEnabled", resourceCulture);

        internal static string ComboBoxVuOnly => ResourceManager.GetString("ComboBoxVuOnly", resourceCulture);

        internal static string DialogCredentialsTitle => ResourceManager.GetString("DialogCredentialsTitle", resourceCulture);

        internal static string DialogInitSmartStickAppModeDescription => ResourceManager.GetString("DialogInitSmartStickAppModeDescription", resourceCulture);

        internal static string DialogInitSmartStickAppModeRadioButton => ResourceManager.GetString("DialogInitSmartStickAppModeRadioButton", resourceCulture);

        internal static string DialogInitSmartStickDefaultWaitTime => ResourceManager.GetString("DialogInitSmartStickDefaultWaitTime", resourceCulture);

        internal static string DialogInitSmartStickHybridModeDescription => ResourceManager.GetString("DialogInitSmartStickHybridModeDescription", resourceCulture);

        internal static string DialogInitSmartStickHybridModeRadioButton => ResourceManager.GetString("DialogInitSmartStickHybridModeRadioButton", resourceCulture);

        internal static string DialogInitSmartStickTachoStationModeDescription => ResourceManager.GetString("DialogInitSmartStickTachoStationModeDescription", resourceCulture);

        internal static string DialogInitSmartStickTachoStationRadioButton => ResourceManager.GetString("DialogInitSmartStickTachoStationRadioButton", resourceCulture);

        internal static string DialogInitSmartStickTitle => ResourceManager.GetString("DialogInitSmartStickTitle", resourceCulture);

        internal static string DialogSmartStickPasswordDuplicateError => ResourceManager.GetString("DialogSmartStickPasswordDuplicateError", resourceCulture);

        internal static string DialogSmartStickPasswordInvalidCharsError => ResourceManager.GetString("DialogSmartStickPasswordInvalidCharsError", resourceCulture);

        internal static string DialogSmartStickPasswordRequiredCharsError => ResourceManager.GetString("DialogSmartStickPasswordRequiredCharsError", resourceCulture);

        internal static string DialogSmartStickPasswordTitle => ResourceManager.GetString("DialogSmartStickPasswordTitle", resourceCulture);

        internal static string LabelLoadingCompanies => ResourceManager.GetString("LabelLoadingCompanies", resourceCulture);

        internal static string LabelNewFirmwareAvailable => ResourceManager.GetString("LabelNewFirmwareAvailable", resourceCulture);

        internal static string LabelVersion => ResourceManager.GetString("LabelVersion", resourceCulture);

        internal static string MessageBoxButtonCancel => ResourceManager.GetString("MessageBoxButtonCancel", resourceCulture);

        internal static string MessageBoxButtonNo => ResourceManager.GetString("MessageBoxButtonNo", resourceCulture);

        internal static string MessageBoxButtonOK => ResourceManager.GetString("MessageBoxButtonOK", resourceCulture);

        internal static string MessageBoxButtonYes => ResourceManager.GetString("MessageBoxButtonYes", resourceCulture);

        internal static string MessageBoxCaptionAreYouSure => ResourceManager.GetString("MessageBoxCaptionAreYouSure", resourceCulture);

        internal static string MessageBoxCaptionConfigIOError => ResourceManager.GetString("MessageBoxCaptionConfigIOError", resourceCulture);

        internal static string MessageBoxCaptionError => ResourceManager.GetString("MessageBoxCaptionError", resourceCulture);

        internal static string MessageBoxCaptionFirmwareDownloadFailed => ResourceManager.GetString("MessageBoxCaptionFirmwareDownloadFailed", resourceCulture);

        internal static string MessageBoxCaptionFirmwareUpdateDenied => ResourceManager.GetString("MessageBoxCaptionFirmwareUpdateDenied", resourceCulture);

        internal static string MessageBoxCaptionInfo => ResourceManager.GetString("MessageBoxCaptionInfo", resourceCulture);

        internal static string MessageBoxCaptionMisconfigured => ResourceManager.GetString("MessageBoxCaptionMisconfigured", resourceCulture);

        internal static string MessageBoxCaptionStartFirmwareUpdate => ResourceManager.GetString("MessageBoxCaptionStartFirmwareUpdate", resourceCulture);

        internal static string MessageBoxCaptionSuccess => ResourceManager.GetString("MessageBoxCaptionSuccess", resourceCulture);

        internal static string MessageBoxCaptionWarning => ResourceManager.GetString("MessageBoxCaptionWarning", resourceCulture);

        internal static string MessageBoxResetCaption => ResourceManager.GetString("MessageBoxResetCaption", resourceCulture);

        internal static string MessageBoxTextAbortSync => ResourceManager.GetString("MessageBoxTextAbortSync", resourceCulture);

        internal static string MessageBoxTextAbortSyncAndQuit => ResourceManager.GetString("MessageBoxTextAbortSyncAndQuit", resourceCulture);

        internal static string MessageBoxTextBootloaderError => ResourceManager.GetString("MessageBoxTextBootloaderError", resourceCulture);

        internal static string MessageBoxTextChangePasswordConfirmation => ResourceManager.GetString("MessageBoxTextChangePasswordConfirmation", resourceCulture);

        internal static string MessageBoxTextChangePasswordFailed => ResourceManager.GetString("MessageBoxTextChangePasswordFailed", resourceCulture);

        internal static string MessageBoxTextChangePasswordSuccess => ResourceManager.GetString("MessageBoxTextChangePasswordSuccess", resourceCulture);

        internal static string MessageBoxTextConfigIOErrorRead => ResourceManager.GetString("MessageBoxTextConfigIOErrorRead", resourceCulture);

        internal static string MessageBoxTextConfigIOErrorWrite => ResourceManager.GetString("MessageBoxTextConfigIOErrorWrite", resourceCulture);

        internal static string MessageBoxTextCredentialsFailure => ResourceManager.GetString("MessageBoxTextCredentialsFailure", resourceCulture);

        internal static string MessageBoxTextCredentialsSuccess => ResourceManager.GetString("MessageBoxTextCredentialsSuccess", resourceCulture);

        internal static string MessageBoxTextDuplicatedDownloadPath => ResourceManager.GetString("MessageBoxTextDuplicatedDownloadPath", resourceCulture);

        internal static string MessageBoxTextDuplicatedUploadPath => ResourceManager.GetString("MessageBoxTextDuplicatedUploadPath", resourceCulture);

        internal static string MessageBoxTextExit => ResourceManager.GetString("MessageBoxTextExit", resourceCulture);

        internal static string MessageBoxTextFirmwareDownloadFailed => ResourceManager.GetString("MessageBoxTextFirmwareDownloadFailed", resourceCulture);

        internal static string MessageBoxTextFirmwareUpdateDenied => ResourceManager.GetString("MessageBoxTextFirmwareUpdateDenied", resourceCulture);

        internal static string MessageBoxTextFirmwareUpdateFailed => ResourceManager.GetString("MessageBoxTextFirmwareUpdateFailed", resourceCulture);

        internal static string MessageBoxTextFirmwareWarning => ResourceManager.GetString("MessageBoxTextFirmwareWarning", resourceCulture);

        internal static string MessageBoxTextInaccessibleFile => ResourceManager.GetString("MessageBoxTextInaccessibleFile", resourceCulture);

        internal static string MessageBoxTextInaccessiblePath => ResourceManager.GetString("MessageBoxTextInaccessiblePath", resourceCulture);

        internal static string MessageBoxTextInitSmartStickConfirmation => ResourceManager.GetString("MessageBoxTextInitSmartStickConfirmation", resourceCulture);

        internal static string MessageBoxTextInvalidPath => ResourceManager.GetString("MessageBoxTextInvalidPath", resourceCulture);

        internal static string MessageBoxTextMisconfiguredExit => ResourceManager.GetString("MessageBoxTextMisconfiguredExit", resourceCulture);

        internal static string MessageBoxTextNoFiles => ResourceManager.GetString("MessageBoxTextNoFiles", resourceCulture);

        internal static string MessageBoxTextNoFirmware => ResourceManager.GetString("MessageBoxTextNoFirmware", resourceCulture);

        internal static string MessageBoxTextPasswordDecryptionError => ResourceManager.GetString("MessageBoxTextPasswordDecryptionError", resourceCulture);

        internal static string MessageBoxTextProxyFailure => ResourceManager.GetString("MessageBoxTextProxyFailure", resourceCulture);

        internal static string MessageBoxTextProxySuccess => ResourceManager.GetString("MessageBoxTextProxySuccess", resourceCulture);

        internal static string MessageBoxTextResetConfirmation => ResourceManager.GetString("MessageBoxTextResetConfirmation", resourceCulture);

        internal static string MessageBoxTextResetStickFailure => ResourceManager.GetString("MessageBoxTextResetStickFailure", resourceCulture);

        internal static string MessageBoxTextResetStickSuccess => ResourceManager.GetString("MessageBoxTextResetStickSuccess", resourceCulture);

        internal static string MessageBoxTextSaveConfigFailure => ResourceManager.GetString("MessageBoxTextSaveConfigFailure", resourceCulture);

        internal static string MessageBoxTextSaveConfigSuccess => ResourceManager.GetString("MessageBoxTextSaveConfigSuccess", resourceCulture);

        internal static string MessageBoxTextSmartStickNotFound => ResourceManager.GetString("MessageBoxTextSmartStickNotFound", resourceCulture);

        internal static string MessageBoxTextStartFirmwareUpdate => ResourceManager.GetString("MessageBoxTextStartFirmwareUpdate", resourceCulture);

        internal static string MessageBoxTextSyncDone => ResourceManager.GetString("MessageBoxTextSyncDone", resourceCulture);

        internal static string MessageBoxTextSyncError => ResourceManager.GetString("MessageBoxTextSyncError", resourceCulture);

        internal static string MessageBoxTextSyncStarted => ResourceManager.GetString("MessageBoxTextSyncStarted", resourceCulture);

        internal static string MessageBoxTextUnknownError => ResourceManager.GetString("MessageBoxTextUnknownError", resourceCulture);

        internal static string MessageBoxTextUpdateSuccessfull => ResourceManager.GetString("MessageBoxTextUpdateSuccessfull", resourceCulture);

        internal static string MessageBoxTextUploadError => ResourceManager.GetString("MessageBoxTextUploadError", resourceCulture);

        internal static string MessageBoxTextUploadSuccessfull => ResourceManager.GetString("MessageBoxTextUploadSuccessfull", resourceCulture);

        internal static string TooltipInvalidAccounts => ResourceManager.GetString("TooltipInvalidAccounts", resourceCulture);

        internal static string TooltipInvalidProxy => ResourceManager.GetString("TooltipInvalidProxy", resourceCulture);
    }
}
