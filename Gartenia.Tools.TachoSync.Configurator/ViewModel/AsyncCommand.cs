/*
 * Adapts an async delegate to WPF's ICommand. Execute starts the task without waiting and hands it
 * to FireAndForgetSafeAsync with the optional logger, while ExecuteAsync returns the task to
 * callers that await it.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using Microsoft.Extensions.Logging;

namespace Gartenia.Tools.TachoSync.Configurator.ViewModel
{
    /// <summary>
    /// Lets code await the command's work, which the void Execute cannot return.
    /// </summary>
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
    }

    /// <summary>
    /// ICommand running a task; its errors are logged, not thrown. Like DelegateCommand,
    /// CanExecuteChanged fires only on RaiseCanExecuteChanged.
    /// </summary>
    public class AsyncCommand : IAsyncCommand
    {
        private readonly Func<Task> execute;
        private readonly Func<bool> canExecute;
        private readonly ILogger logger;
        public event EventHandler CanExecuteChanged;

        public AsyncCommand(Func<Task> execute)
            : this(execute, null, null) { }

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute)
            : this(execute, canExecute, null) { }

        public AsyncCommand(Func<Task> execute, Func<bool> canExecute, ILogger logger)
        {
            // Only execute is required; canExecute and logger may be null.
            this.execute = execute ?? throw new ArgumentNullException(nameof(execute));
            this.canExecute = canExecute;
            this.logger = logger;
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// A null predicate leaves the command always enabled; the parameter is ignored.
        /// </summary>
        public bool CanExecute(object parameter) => canExecute?.Invoke() ?? true;

        /// <summary>
        /// Does not consult canExecute, so callers awaiting it must check that themselves.
        /// </summary>
        public Task ExecuteAsync() => execute();

        public void Execute(object parameter)
        {
            ExecuteAsync().FireAndForgetSafeAsync(logger);
        }
    }
}
