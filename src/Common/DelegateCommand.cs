/*
 * Wraps actions as WPF ICommand objects whose enabled state is set by hand. DelegateCommandBase
 * keeps one flag, which CanExecute returns whatever the parameter, and SetCanExecute changes it
 * and raises CanExecuteChanged so bound controls query again. DelegateCommand runs a parameterless
 * action, DelegateCommand<T> casts the command parameter to T first, and the static Create helpers
 * build either one.
 */
using System;
using System.Windows.Input;

namespace BrariTro.Common
{
    public abstract class DelegateCommandBase : IDelegateCommand
    {
        #region Private Fields

        /// <summary>
        /// Starts true, so a new command is enabled until SetCanExecute(false) is called.
        /// </summary>
        private bool m_canExecute = true;

        #endregion

        #region Constructors

        public DelegateCommandBase()
        {
        }

        #endregion

        #region Public Events

        public event EventHandler CanExecuteChanged;

        #endregion

        #region Public Methods

        public void SetCanExecute(bool canExecute)
        {
            // The event fires only on a real change, so calling SetCanExecute(true) on a new
            // command raises nothing.
            if (m_canExecute != canExecute)
            {
                m_canExecute = canExecute;
                CanExecuteChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Can Execute
        /// </summary>
        /// <param name="parameter"></param>
        /// <returns></returns>
        public bool CanExecute(object parameter)
        {
            return m_canExecute;
        }

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="parameter"></param>
        public abstract void Execute(object parameter);

        #endregion
    }

    public class DelegateCommand : DelegateCommandBase
    {
        #region Private Fields

        private Action m_action;

        #endregion

        #region Constructors
        public DelegateCommand(Action action)
        {
            m_action = action;
        }

        #endregion
        #region Public Methods

        public static DelegateCommand Create(Action action)
        {
           return new DelegateCommand(action);
        }

        /// <summary>
        /// Lets callers build the generic command with T inferred from the action.
        /// </summary>
        public static DelegateCommand<T> Create<T>(Action<T> action)
        {
            return new DelegateCommand<T>(action);
        }

        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="parameter"></param>
        public override void Execute(object parameter)
        {
            m_action();
        }

        #endregion
    }

    public class DelegateCommand<T> : DelegateCommandBase
    {
        #region Private Fields

        private Action<T> m_action;

        #endregion

        #region Constructors

        public DelegateCommand(Action<T> action)
        {
            m_action = action;
        }

        #endregion

        #region Public Methods
        /// <summary>
        /// Execute
        /// </summary>
        /// <param name="parameter"></param>
        public override void Execute(object parameter)
        {
            // The cast is direct. A null parameter becomes null for a reference or nullable T but
            // throws NullReferenceException for a value type such as int, and a parameter of
            // another type throws InvalidCastException.
            m_action((T) parameter); 
        }

        #endregion
    }

    public interface IDelegateCommand : ICommand
    {
        void SetCanExecute(bool canExecute);
    }
}
