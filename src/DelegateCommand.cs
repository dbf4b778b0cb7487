using System;
using System.Windows.Input;

namespace EvraNix
{
    /// <summary>
    /// Implemnetacja interfejsu <seealso cref="ICommand"/>, która może służyć jako komenda dla kontrolerów WPF
    /// </summary>
    public class DelegateCommand : ICommand
    {
        private readonly Action executeMethod;
        private readonly Func<bool> canExecuteMethod;

        public DelegateCommand(Action executeMethod) : this(executeMethod, null) { }

        /// <summary>
        /// Inicjalizacja komendy z metodą <paramref name="executeMethod"/> wykonywana przy wywołaniu komendy i z metodą <paramref name="canExecuteMethod"/>, która wskaże, który czy komenda może właściwie zostać wykonana. Przy zastosowaniu bindowania WPF wszystkie kontrolery z bindowaniem do tej komendy zostaną włączone lub wyłączone na podstawie wyniku dla metody <paramref name="canExecuteMethod"/>
        /// </summary>
        /// <param name="executeMethod"></param>
        /// <param name="canExecuteMethod"></param>
        public DelegateCommand(Action executeMethod, Func<bool> canExecuteMethod)
        {
            this.executeMethod = executeMethod;
            this.canExecuteMethod = canExecuteMethod;
        }

        #region ICommand Members
        /// <summary>
        /// With no canExecuteMethod the command can always run.
        /// </summary>
        public bool CanExecute(object parameter)
        {
            if (canExecuteMethod == null)
                return true;

            return canExecuteMethod();
        }

        public event EventHandler CanExecuteChanged
        {
            // Forwards to CommandManager.RequerySuggested, so WPF decides when to query CanExecute
            // again; the command cannot raise the event itself.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public void Execute(object parameter)
        {
            // A null executeMethod makes Execute do nothing instead of throwing.
            executeMethod?.Invoke();
        }
        #endregion
    }
}
