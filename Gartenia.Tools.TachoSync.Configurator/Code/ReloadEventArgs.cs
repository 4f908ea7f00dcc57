using System;

namespace Gartenia.Tools.TachoSync.Configurator.Code
{
    /// <summary>
    /// Asks for the SmartStick configuration to be read again.
    /// </summary>
    public class ReloadEventArgs : EventArgs
    {
        /// <summary>
        /// Whether a missing key or a key with unknown firmware is reported to the user.
        /// </summary>
        public bool ShowDialogOnError { get; }

        /// <summary>
        /// Whether a newer firmware is looked for once the key is read.
        /// </summary>
        public bool SearchForFirmwareUpdate { get; }

        public ReloadEventArgs(bool showDialogOnError, bool searchForFirmwareUpdate = false)
        {
            ShowDialogOnError = showDialogOnError;
            SearchForFirmwareUpdate = searchForFirmwareUpdate;
        }
    }
}
