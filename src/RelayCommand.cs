/*
 * ICommand that forwards Execute and CanExecute to delegates given at construction, relaying
 * CanExecuteChanged to CommandManager.RequerySuggested so WPF re-queries it.
 */
using System;
using System.Windows.Input;

namespace DraroVia
{
    public class RelayCommand : ICommand
    {
        readonly Action<Object> execute = null;
        readonly Predicate<Object> canExecute = DefaultCanExecute1;

        public RelayCommand() :this(null, null)
        {
        }

        public RelayCommand(Action<Object> execute) : this(execute, null)
        {
        }

        /// <summary>
        /// Without an execute action the command can never run, even if canExecute is given; with
        /// an action but no predicate, it can always run.
        /// </summary>
        public RelayCommand(Action<Object> execute, Predicate<Object> canExecute)
        {
            this.execute = execute;

            if (this.execute == null)
                this.canExecute = DefaultCanExecute1;
            else
            {
                if (canExecute == null)
                    this.canExecute = DefaultCanExecute2;
                else
                    this.canExecute = canExecute;
            }
        }

        ~RelayCommand()
        {
        }

        /// <summary>
        /// Handlers are attached to the static RequerySuggested event, so they fire whenever
        /// CommandManager suggests a requery, not when this command changes.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public virtual Boolean CanExecute(Object parameter)
        {
            return canExecute(parameter);
        }

        public virtual void Execute(Object parameter)
        {
            execute(parameter);
        }

        static Boolean DefaultCanExecute1(Object parameter)
        {
            return false;
        }

        static Boolean DefaultCanExecute2(Object parameter)
        {
            return true;
        }
    }
}
