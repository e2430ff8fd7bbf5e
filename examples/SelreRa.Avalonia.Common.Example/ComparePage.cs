using Avalonia.Controls;

namespace SelreRa.Avalonia.Common.Example;

/// <summary>Placeholder: written by its group's work.</summary>
public sealed class ComparePage : UserControl
{
    public ComparePage(ExampleInput input, Action<string> status)
    {
        Ready = Task.CompletedTask;
    }

    /// <summary>Done when the page has computed its input and fed its controls.</summary>
    public Task Ready { get; }
}
