/*
 * Commands with an awaitable execute and a parameterless or typed availability check, alongside
 * ICommand.
 */
using System.Threading.Tasks;
using System.Windows.Input;

namespace SimFlightPath
{
    public interface IAsyncCommand : ICommand
    {
        Task ExecuteAsync();
        bool CanExecute();
    }

    public interface IAsyncCommand<T> : ICommand
    {
        Task ExecuteAsync(T parameter);
        bool CanExecute(T parameter);
    }
}
