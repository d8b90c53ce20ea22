using System;
using System.Windows.Input;

namespace BootStrapper
{
    /// <summary>
    /// Command that passes its parameter to the given action. It is always enabled.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// The _execute
        /// </summary>
        private Action<object> _execute;

        /// <summary>
        /// Initializes a new instance of the <see cref="DelegateCommand"/> class.
        /// </summary>
        /// <param name="execute">The execute.</param>
        public DelegateCommand(Action<object> execute)
        {
            // Execute calls this action with the parameter exactly as the binding supplies it.
            _execute = execute;
        }

        /// <summary>
        /// Determines whether this instance can execute the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        /// <returns>
        ///   <c>true</c> if this instance can execute the specified parameter; otherwise, <c>false</c>.
        /// </returns>
        public bool CanExecute(object parameter)
        {
            return true;
        }

        /// <summary>
        /// Occurs when [can execute changed].
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // CanExecute never changes, so handlers are ignored and the event is never raised.
            add { }
            remove { }
        }

        /// <summary>
        /// Executes the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public void Execute(object parameter)
        {
            _execute(parameter);
        }
    }
}
