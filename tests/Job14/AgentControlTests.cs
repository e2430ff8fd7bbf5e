/*
 * Checks Agent Control from both ends. The window's Agent Control menu sets a tier or turns it
 * off, and ShimProxy, named from the shim assembly through this extern alias, acts as an MCP
 * client over an in-memory LineWire to call tools on the running window. Each test points
 * AgentWire.DirEnvVar at a temporary folder and restores the old value in finally. The token file
 * appearing marks Agent Control as on; the socket file disappearing marks it off.
 */
extern alias shim;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Agent;
using SelreRa.Tests.Common;
using ShimProxy = shim::SelreRa.Agent.Shim.ShimProxy;
using Xunit;

namespace SelreRa.Tests.Job14;

public class AgentControlTests
{
    /// <summary>
    /// The program's Agent Control menu turns the socket on and off; the shim's tool call is answered
    /// by the window's own bridge while it is on, a tool above the chosen tier is refused naming the tier
    /// the menu offers, and the shim refuses once it is off.
    /// </summary>
    [AvaloniaFact]
    public async Task The_menu_turns_agent_control_on_and_the_shim_reads_the_window_then_off_and_it_refuses()
    {
        var root = AgentKit.TempDir();
        var dir = Path.Combine(root, "mcp");
        var dcp = AgentKit.WriteDcp(root);
        var before = Environment.GetEnvironmentVariable(AgentWire.DirEnvVar);
        // Set before ProgramUi.Start and put back in finally, so later tests see the previous
        // value.
        Environment.SetEnvironmentVariable(AgentWire.DirEnvVar, dir);
        MainWindow? window = null;
        try
        {
            (window, var vm) = ProgramUi.Start();
            vm.SourcePath = dcp;
            Dispatcher.UIThread.RunJobs();

            await ChooseAsync(window, "Read");
            await Until(() => File.Exists(Path.Combine(dir, AgentWire.TokenFileName)));
            var status = await CallAsync(dir, "app_status");
            Assert.False(status.GetProperty("isError").GetBoolean(), status.GetRawText());
            var body = status.GetProperty("structuredContent");
            Assert.Equal("Read", body.GetProperty("tier").GetString());
            Assert.Equal(dcp, body.GetProperty("openPackage").GetProperty("text").GetString());
            // validation_run needs the Operate tier, so at Read it answers with code tier and a
            // reason naming both tiers instead of running.
            var validate = (await CallAsync(dir, "validation_run", new { path = dcp })).GetProperty("structuredContent");
            Assert.Equal("tier", validate.GetProperty("code").GetString());
            Assert.StartsWith("This needs the Operate tier; Agent Control is at Read.", validate.GetProperty("reason").GetString());

            await ChooseAsync(window, "Off");
            // Once the socket file is gone, a fresh shim session gets an error result with code
            // agent_off.
            await Until(() => !File.Exists(Path.Combine(dir, AgentWire.SocketFileName)));
            var off = await CallAsync(dir, "app_status");
            Assert.True(off.GetProperty("isError").GetBoolean());
            Assert.Equal("agent_off", off.GetProperty("structuredContent").GetProperty("code").GetString());
        }
        finally
        {
            // Closing the window and deleting the folder also happen when an assertion fails.
            window?.Close();
            Environment.SetEnvironmentVariable(AgentWire.DirEnvVar, before);
            Directory.Delete(root, true);
        }
    }

    /// <summary>
    /// show_status names the monitor's state as the show goes (idle, standby, on air with the item's time, paused,
    /// audition) and carries the monitor's notice, as the window's show controls are pressed.
    /// </summary>
    [AvaloniaFact]
    public async Task Show_status_names_the_show_state_with_the_item_time_and_the_monitor_notice()
    {
        var root = AgentKit.TempDir();
        var dir = Path.Combine(root, "mcp");
        var before = Environment.GetEnvironmentVariable(AgentWire.DirEnvVar);
        Environment.SetEnvironmentVariable(AgentWire.DirEnvVar, dir);
        MainWindow? window = null;
        try
        {
            (window, var vm) = ProgramUi.Start();
            vm.SourcePath = await SelreRa.Tests.Checker.MiniDcp.WriteAsync(Path.Combine(root, "dcp"));
            await ProgramUi.Until(() => vm.HasEssence && vm.PictureMxfPaths.Count > 0, "the package opens");
            vm.AddCurrentDcpToPlaylistCommand.Execute(null);
            vm.AddBlackToPlaylistCommand.Execute(null);
            vm.SelectTabCommand.Execute("Playlist");
            await ChooseAsync(window, "Read");
            await Until(() => File.Exists(Path.Combine(dir, AgentWire.TokenFileName)));
            // A non-null copy for the local functions, since window is a nullable variable
            // assigned inside try.
            var w = window;
            void Press(string content) => ProgramUi.Press(w.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, content)));
            async Task<JsonElement> Status() => (await CallAsync(dir, "show_status")).GetProperty("structuredContent");
            async Task<string?> State() => (await Status()).GetProperty("state").GetString();

            Assert.Equal("idle", await State());
            Press("Standby");
            Assert.Equal("standby", await State());
            Press("Start Show");
            // Waits for progress on the current item so that elapsed and remaining times exist.
            await ProgramUi.Until(() => vm.PlayoutItemProgress > 0, "an item plays");
            var onAir = await Status();
            Assert.Equal("on_air", onAir.GetProperty("state").GetString());
            var length = vm.Playlist[onAir.GetProperty("item").GetInt32()].DurationMs / 1000;
            // Elapsed plus remaining must equal the item's duration in seconds within 0.11 s; for
            // a 5 s item, 1.2 and 3.85 pass, 1.2 and 3.6 would not.
            Assert.Equal(length, onAir.GetProperty("elapsedSeconds").GetDouble() + onAir.GetProperty("remainingSeconds").GetDouble(), 0.11);
            Press("Pause");
            Assert.Equal("paused", await State());
            Press("Stop Show");

            // The black at index 1 is selected, so the audition's end leaves the notice
            // Auditioned: Black.
            vm.SelectedPlaylistItem = vm.Playlist[1];
            Press("Audition");
            Assert.Equal("audition", await State());
            await ProgramUi.Until(() => vm.PlayoutStatus == "Auditioned: Black", "the audition ends");
            Assert.Equal("Auditioned: Black", (await Status()).GetProperty("notice").GetProperty("text").GetString());
        }
        finally
        {
            window?.Close();
            Environment.SetEnvironmentVariable(AgentWire.DirEnvVar, before);
            Directory.Delete(root, true);
        }
    }

    /// <summary>Opens the window's Agent Control menu and clicks the entry named <paramref name="header"/>.</summary>
    private static async Task ChooseAsync(Window window, string header)
    {
        var menu = window.FindControl<MenuItem>("AgentMenu")!;
        // The submenu is opened and UI jobs run before its items are searched, then it is closed
        // again before the chosen item's Click event is raised.
        menu.IsSubMenuOpen = true;
        Dispatcher.UIThread.RunJobs();
        var item = menu.Items.OfType<MenuItem>().Single(i => (string?)i.Header == header);
        menu.IsSubMenuOpen = false;
        item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        await Task.Yield();
    }

    /// <summary>Five seconds' looks, 25 ms apart, without running the UI thread's jobs; a failed assertion after.</summary>
    private static Task Until(Func<bool> done) =>
        ProgramUi.Until(done, "Agent Control's files change", 5, 25, runJobs: false, asAssertion: true);

    /// <summary>One MCP client session through the shim: initialize, then one tools/call; its result.</summary>
    private static async Task<JsonElement> CallAsync(string dir, string tool, object? args = null)
    {
        var wire = new LineWire();
        // The shim reads requests from ServerInput, writes replies to ServerOutput and runs in the
        // background while the test talks to it.
        var run = new ShimProxy(wire.ServerInput, wire.ServerOutput, dir).RunAsync();
        // The session is initialized, request id 1, before tools/call, id 2, and each reply is
        // awaited by its id.
        await wire.SendAsync(AgentKit.Request(1, "initialize", AgentKit.Init));
        await wire.ReadReplyAsync(1);
        await wire.SendAsync(AgentKit.Call(2, tool, args ?? new { }));
        var result = (await wire.ReadReplyAsync(2)).GetProperty("result");
        // Closing the input ends the shim's session; WaitAsync throws TimeoutException if it has
        // not finished within 30 seconds, and each call opens a new session.
        wire.CloseInput();
        await run.WaitAsync(TimeSpan.FromSeconds(30));
        return result;
    }
}
