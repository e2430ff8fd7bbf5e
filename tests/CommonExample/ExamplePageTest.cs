using Avalonia.Controls;
using SelreRa.Avalonia.Common.Example;
using SelreRa.Tests.Common;

namespace SelreRa.Tests.CommonExample;

/// <summary>A test of one of the example's pages: the example's made input, the page built from it in a shown window
/// and fed, the last line it said on the status line, and the input's folder removed after the test.</summary>
public abstract class ExamplePageTest : IDisposable
{
    private ExampleInput? _input;
    protected string Status = "";

    protected async Task<T> FedAsync<T>(Func<ExampleInput, Action<string>, T> make, Func<T, Task> ready) where T : Control
    {
        CommonTestData.Use();
        _input = await ExampleInput.FromArgsAsync([]);
        var page = make(_input, s => Status = s);
        new Window { Content = page }.Show();
        await ProgramUi.Until(() => ready(page).IsCompleted, typeof(T).Name + " is fed", 120);
        await ready(page);
        return page;
    }

    public void Dispose()
    {
        if (_input is not null) Directory.Delete(_input.WorkDir, true);
    }
}
