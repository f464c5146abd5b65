/*
 * Supplies the change-notification and command plumbing that the launcher's view models bind
 * through. ObservableObject raises PropertyChanged, and its SetProperty helper writes a field only
 * when the value differs, reporting whether it did. RelayCommand adapts plain delegates to
 * ICommand. It leaves re-querying CanExecute to whoever calls RaiseCanExecuteChanged, which hands
 * the event to the application dispatcher when called from another thread.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace CyteZa.Launcher.App.ViewModels
{
    /// <summary>
    /// Base simplificada para suporte ao INotifyPropertyChanged.
    /// </summary>
    public abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with object.Equals, so assigning an equal value raises no event and returns
        /// false. Callers can therefore run side effects only on a real change.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            if (Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// Implementação nativa de RelayCommand para armazenar no ViewModel sem dependências externas pesadas.
    /// </summary>
    public sealed class RelayCommand : ICommand
    {
        private readonly Action<object?> _execute;
        private readonly Predicate<object?>? _canExecute;

        /// <summary>
        /// Wraps parameterless delegates so that the command parameter is ignored. A null
        /// canExecute leaves _canExecute null, which CanExecute treats as always executable.
        /// </summary>
        public RelayCommand(Action execute, Func<bool>? canExecute = null)
        {
            if (execute == null) throw new ArgumentNullException(nameof(execute));
            _execute = _ => execute();
            if (canExecute != null) _canExecute = _ => canExecute();
        }

        public RelayCommand(Action<object?> execute, Predicate<object?>? canExecute = null)
        {
            _execute = execute ?? throw new ArgumentNullException(nameof(execute));
            _canExecute = canExecute;
        }

        public event EventHandler? CanExecuteChanged;

        public bool CanExecute(object? parameter) => _canExecute == null || _canExecute(parameter);

        public void Execute(object? parameter) => _execute(parameter);

        /// <summary>
        /// Bound controls may only be touched on their dispatcher thread, so a raise from another
        /// thread is posted there.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // When there is no running Application the dispatcher is null, and the event is raised
            // directly on the calling thread.
            if (dispatcher != null && !dispatcher.CheckAccess()) dispatcher.BeginInvoke(RaiseCanExecuteChanged);
            else CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
