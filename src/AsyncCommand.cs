/*
 * Wraps an async delegate as a WPF ICommand that refuses to start again while a run is pending.
 * CanExecute is false while _isExecuting is set. ExecuteAsync raises CanExecuteChanged once the
 * run ends, or once it is skipped, so bound controls query the command again. ICommand.Execute
 * cannot be awaited, so it passes the task and the error handler to FireAndForgetSafeAsync. The
 * generic version behaves the same, casting the object parameter to T.
 */
using SimFlightPath.Model;
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace SimFlightPath
{
    public class AsyncCommand : IAsyncCommand
    {
        /// <summary>
        /// Set only for the duration of an await of _execute; it is not thread-synchronized, so
        /// calls are expected from one thread.
        /// </summary>
        private bool _isExecuting;
        private readonly Func<Task> _execute;
        private readonly Func<bool>? _canExecute;
        private readonly IErrorHandler? _errorHandler;

        public event EventHandler? CanExecuteChanged;

        public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null, IErrorHandler? errorHandler = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _errorHandler = errorHandler;
        }

        public bool CanExecute()
        {
            // With no canExecute delegate the command is enabled whenever it is idle.
            return !_isExecuting && (_canExecute?.Invoke() ?? true);
        }

        public async Task ExecuteAsync()
        {
            if (CanExecute())
            {
                try
                {
                    _isExecuting = true;
                    // If _execute throws, finally still clears the flag, but the exception skips
                    // RaiseCanExecuteChanged and propagates to the caller.
                    await _execute();
                }
                finally
                {
                    _isExecuting = false;
                }
            }

            // Also raised when CanExecute was false and nothing ran; no event is raised when a run
            // begins.
            RaiseCanExecuteChanged();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        void ICommand.Execute(object parameter)
        {
            // The returned task is not awaited; any error handling is left to
            // FireAndForgetSafeAsync with _errorHandler.
            ExecuteAsync().FireAndForgetSafeAsync(_errorHandler);
        }
    }

    /// <summary>
    /// The same as AsyncCommand, but with a typed parameter.
    /// </summary>
    public class AsyncCommand<T> : IAsyncCommand<T>
    {
        private bool _isExecuting;
        private readonly Func<T, Task> _execute;
        private readonly Func<T, bool> _canExecute;
        private readonly IErrorHandler _errorHandler;

        public event EventHandler CanExecuteChanged;

        public AsyncCommand(Func<T, Task> execute, Func<T, bool> canExecute = null, IErrorHandler errorHandler = null)
        {
            _execute = execute;
            _canExecute = canExecute;
            _errorHandler = errorHandler;
        }

        public bool CanExecute(T parameter)
        {
            return !_isExecuting && (_canExecute?.Invoke(parameter) ?? true);
        }

        public async Task ExecuteAsync(T parameter)
        {
            if (CanExecute(parameter))
            {
                try
                {
                    _isExecuting = true;
                    await _execute(parameter);
                }
                finally
                {
                    _isExecuting = false;
                }
            }

            RaiseCanExecuteChanged();
        }

        public void RaiseCanExecuteChanged()
        {
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute((T)parameter);
        }

        void ICommand.Execute(object parameter)
        {
            ExecuteAsync((T)parameter).FireAndForgetSafeAsync(_errorHandler);
        }
    }
}
