using System;
using System.Windows.Input;

namespace Elnerex.Wildcat.RestClient.RemoteData
{
    /// <summary>
    /// Command that hands its parameter to a delegate. Without a canExecute delegate the command is
    /// always enabled.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> m_execute;
        private readonly Func<object, bool> m_canExecute;

        public RelayCommand(Action<object> execute, Func<object, bool> canExecute = null)
        {
            m_execute = execute;
            m_canExecute = canExecute;
        }

        /// <summary>
        /// The view models refresh command state only through CommandManager.InvalidateRequerySuggested,
        /// so the event is the CommandManager's.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add => CommandManager.RequerySuggested += value;
            remove => CommandManager.RequerySuggested -= value;
        }

        public bool CanExecute(object parameter)
        {
            return m_canExecute?.Invoke(parameter) ?? true;
        }

        public void Execute(object parameter)
        {
            m_execute(parameter);
        }
    }
}
