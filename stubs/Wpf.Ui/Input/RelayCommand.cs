// Stand-in for WPF-UI's Wpf.Ui.Input.RelayCommand<T>: a command that runs a delegate with its parameter.
using System.Windows.Input;

namespace Wpf.Ui.Input;

public class RelayCommand<T> : ICommand
{
    private readonly Action<T?> _execute;

    public RelayCommand(Action<T?> execute) => _execute = execute ?? throw new ArgumentNullException(nameof(execute));

    public event EventHandler? CanExecuteChanged { add { } remove { } }

    public bool CanExecute(object? parameter) => true;

    // A parameter that is not a T is passed on as default(T).
    public void Execute(object? parameter) => _execute(parameter is T t ? t : default);
}
