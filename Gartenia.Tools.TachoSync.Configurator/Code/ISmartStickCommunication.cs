using System;

namespace Gartenia.Tools.TachoSync.Configurator.Code
{
    /// <summary>
    /// A view model that talks to the SmartStick: it announces the start and end of each operation
    /// and can ask for the configuration to be read again.
    /// </summary>
    public interface ISmartStickCommunication
    {
        EventHandler<ReloadEventArgs> RequiresConfigReload { get; set; }

        EventHandler SmartStickOperationStarting { get; set; }

        EventHandler SmartStickOperationStopped { get; set; }
    }
}
