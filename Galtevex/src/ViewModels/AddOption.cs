/*
 * Pairs a display label with the command it runs; both are set once at construction.
 */
using System.Windows.Input;
using Galtevex.Localization;

namespace Galtevex.ViewModels;

public sealed class AddOption
{
    public string Label { get; }
    public ICommand Command { get; }

    public AddOption(string label, ICommand command)
    {
        Label = label;
        Command = command;
    }
}
