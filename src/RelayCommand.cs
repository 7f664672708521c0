/*
 * Wraps a delegate as an ICommand that can always run and passes the command parameter straight to
 * it.
 */
using System;
using System.Windows.Input;

namespace ALNOTRO
{
    public class RelayCommand : ICommand
    {
        private readonly Action<object> execute;

        public RelayCommand(Action<object> executeAction)
        {
            execute = executeAction;
        }

        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => execute(parameter);

#pragma warning disable CS0067 // El evento 'RelayCommand.CanExecuteChanged' nunca se usa
        /// <summary>
        /// Declared only to satisfy ICommand; it is never raised, since CanExecute is constant.
        /// </summary>
        public event EventHandler CanExecuteChanged;
#pragma warning restore CS0067
    }
}
