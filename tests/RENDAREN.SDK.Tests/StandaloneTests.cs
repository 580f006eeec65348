/*
 * A minimal module with one tool, started by RendarenStandalone.Run as its own program. The module
 * keeps the context and view it is given in static fields so the test can check them after Run
 * returns. The view refuses to close while Busy is true, so the test can check that a close
 * request is refused first.
 */
using RENDAREN.Contracts;
using Xunit;

namespace RENDAREN.SDK.Tests;

/// <summary>A module with one tool, run as its own program.</summary>
public sealed class ExampleModule : IRendarenModule
{
    /// <summary>
    /// Static so the test, which never holds the module instance Run creates, can reach them.
    /// </summary>
    internal static ModuleContext? Context;
    internal static ExampleView? View;

    public ModuleDescriptor Descriptor { get; } = new("rendaren.example", "Example", new Version(1, 0));

    public IReadOnlyList<ModuleTool> Tools { get; } = [new("example", "Example tool", "Tests", "Shows a note.", "")];

    public void Initialize(ModuleContext context) => Context = context;

    public IRendarenView CreateView(string toolId) => View = new ExampleView();

    public void Dispose()
    {
    }
}

public sealed class ExampleView : IRendarenView
{
    /// <summary>
    /// Starts true so the first close request is refused.
    /// </summary>
    internal bool Busy = true;

    public Control Content { get; } = new Label { Text = "Example" };

    public bool CanClose() => !Busy;

    public void Dispose() => Content.Dispose();
}

public sealed class StandaloneTests
{
    [Fact]
    public void ModuleRunsAsItsOwnProgram() => Ui.Run(() =>
    {
        Environment.SetEnvironmentVariable("TEXTFORMS_MODE", "gui");
        string? title = null;
        bool shown = false, keptWhileBusy = false;
        // Runs when the standalone window appears: records its title, checks that the tool's view
        // is inside it, and tries to close it twice, before and after clearing Busy.
        Ui.OnForm<Form>(window =>
        {
            title = window.Text;
            shown = ExampleModule.View?.Content.FindForm() == window;
            // Refused while the view is busy, so the window should stay visible.
            window.Close();
            keptWhileBusy = window.Visible;
            ExampleModule.View!.Busy = false;
            window.Close();
        });

        // Returns only after the window has closed, so the values the handler set are ready for
        // the asserts below.
        RendarenStandalone.Run<ExampleModule>();

        Assert.Equal("Example tool", title);
        Assert.True(shown && keptWhileBusy);
        // The module's data folder ends in RENDAREN/Modules followed by the descriptor id.
        Assert.EndsWith(Path.Combine("RENDAREN", "Modules", "rendaren.example"), ExampleModule.Context!.DataDirectory);
    });
}
