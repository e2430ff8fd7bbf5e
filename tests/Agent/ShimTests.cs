/*
 * Exercises the agent shim's command line and its socket relay. The first test swaps the console
 * writers for StringWriters around two Main calls, and it checks the captured text only after
 * restoring them. The second starts a listener in a temporary folder and has a raw socket client
 * rejected. It then drives a ShimProxy over an in-memory LineWire through initialize and one tool
 * call, which reaches the service through the listener's folder.
 */
extern alias shim;
using System.Net.Sockets;
using System.Text;
using SelreRa.Agent;
using ShimProgram = shim::SelreRa.Agent.Shim.Program;
using ShimProxy = shim::SelreRa.Agent.Shim.ShimProxy;
using Xunit;

namespace SelreRa.Tests.Agent;

public class ShimTests
{
    [Fact]
    public async Task Version_prints_the_wire_tag_and_an_unknown_app_exits_64_naming_the_known_ones()
    {
        // The real writers are kept so the finally block restores them even when an assertion
        // fails.
        var stdout = Console.Out;
        var stderr = Console.Error;
        var output = new StringWriter();
        var errors = new StringWriter();
        Console.SetOut(output);
        Console.SetError(errors);
        try
        {
            Assert.Equal(0, await ShimProgram.Main(["--version"]));
            Assert.Equal(64, await ShimProgram.Main(["--app", "nosuch"]));
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
        Assert.Equal("selrera-mcp " + AgentWire.ProtocolTag, output.ToString().Trim());
        Assert.Contains("unknown app \"nosuch\"", errors.ToString());
        // Every known product id must be listed, joined by comma and space in AgentProducts.All
        // order.
        Assert.Contains(string.Join(", ", AgentProducts.All.Select(p => p.Id)), errors.ToString());
    }

    [Fact]
    public async Task Listener_refuses_a_wrong_token_and_the_shim_relays_a_tool_call_over_the_socket()
    {
        var root = AgentKit.TempDir();
        var dir = Path.Combine(root, "mcp");
        var svc = AgentKit.Service(root);
        var dcp = AgentKit.WriteDcp(root);
        await using var listener = new AgentSocketListener(svc, dir);
        try
        {
            listener.Start();
            Assert.True(File.Exists(listener.TokenPath));

            using (var raw = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified))
            {
                await raw.ConnectAsync(new UnixDomainSocketEndPoint(listener.SocketPath));
                using var net = new NetworkStream(raw);
                await net.WriteAsync(Encoding.ASCII.GetBytes(AgentWire.Preamble(new string('0', 64))));
                // The ten-second limit makes a listener that never answers fail the test instead
                // of hanging it.
                var reply = await new StreamReader(net).ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(10));
                Assert.Equal("ERR bad token", reply);
            }

            var wire = new LineWire();
            var shimProxy = new ShimProxy(wire.ServerInput, wire.ServerOutput, dir);
            var run = shimProxy.RunAsync();
            await wire.SendAsync(AgentKit.Request(1, "initialize", AgentKit.Init));
            await wire.ReadReplyAsync(1);
            await wire.SendAsync(AgentKit.Call(2, "package_summary", new { path = dcp }));
            var result = (await wire.ReadReplyAsync(2)).GetProperty("result");
            Assert.False(result.GetProperty("isError").GetBoolean(), result.GetRawText());
            Assert.Equal(1, result.GetProperty("structuredContent").GetProperty("compositionCount").GetInt32());
            Assert.Contains(svc.Audit.Recent, e => e.Tool == "session.open");

            wire.CloseInput();
            // Closing the input should end RunAsync; the thirty-second limit turns a proxy that
            // keeps running into a failure.
            await run.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally
        {
            await listener.StopAsync();
            Directory.Delete(root, true);
        }
    }
}
