/*
 * Checks the agent MCP service three ways: a full session over an in-memory line wire (initialize,
 * tools/list, tools/call), a direct CallAsync with the tier set to Off, and the shim's bundled
 * tool list compared with the service's own definitions. Each test makes its own temp folder
 * through AgentKit and deletes it recursively in finally.
 */
extern alias shim;
using System.Text.Json;
using SelreRa.Agent;
using ShimProxy = shim::SelreRa.Agent.Shim.ShimProxy;
using Xunit;

namespace SelreRa.Tests.Agent;

public class AgentMcpSessionTests
{
    [Fact]
    public async Task Session_initializes_lists_every_tool_and_answers_package_summary_from_a_detached_bridge()
    {
        var root = AgentKit.TempDir();
        try
        {
            var dcp = AgentKit.WriteDcp(root);
            var svc = AgentKit.Service(root);
            var wire = new LineWire();
            // The session runs concurrently and is awaited only after its input is closed.
            var run = AgentMcpSession.RunAsync(svc, wire.ServerInput, wire.ServerOutput, "s-test", CancellationToken.None);

            await wire.SendAsync(AgentKit.Request(1, "initialize", AgentKit.Init));
            var init = (await wire.ReadReplyAsync(1)).GetProperty("result");
            // The server must echo this exact protocol version string.
            Assert.Equal("2025-06-18", init.GetProperty("protocolVersion").GetString());
            Assert.Equal(AgentProducts.Dcp.Id, init.GetProperty("serverInfo").GetProperty("name").GetString());

            await wire.SendAsync(AgentKit.Request(2, "tools/list"));
            var listed = (await wire.ReadReplyAsync(2)).GetProperty("result").GetProperty("tools")
                .EnumerateArray().Select(t => t.GetProperty("name").GetString()).ToList();
            // The comparison is order-sensitive: tools/list must give the service's tools in their
            // declared order.
            Assert.Equal(svc.Tools.Select(t => t.Name), listed);

            await wire.SendAsync(AgentKit.Call(3, "package_summary", new { path = dcp }));
            var result = (await wire.ReadReplyAsync(3)).GetProperty("result");
            // On failure, the raw result is shown as the assertion message.
            Assert.False(result.GetProperty("isError").GetBoolean(), result.GetRawText());
            var summary = result.GetProperty("structuredContent");
            Assert.Equal(1, summary.GetProperty("compositionCount").GetInt32());
            Assert.Equal(AgentKit.Title,
                summary.GetProperty("compositions")[0].GetProperty("title").GetProperty("text").GetString());

            // Closing the input should end the session; WaitAsync throws after 30 s, so a hang
            // fails the test.
            wire.CloseInput();
            await run.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public async Task A_call_above_the_tier_is_refused_in_band_and_audited()
    {
        var root = AgentKit.TempDir();
        try
        {
            var svc = AgentKit.Service(root);
            svc.Tier.Set(AgentTier.Off);
            var result = await svc.CallAsync("package_summary",
                new Dictionary<string, JsonElement> { ["path"] = JsonSerializer.SerializeToElement(root) },
                "s-test", "tester", CancellationToken.None);
            // The refusal is in band: a tool result marked as an error, not a JSON-RPC error.
            Assert.True(result.IsError);
            Assert.Null(result.RpcError);
            // The dispatcher's serializer options are used so that the property is named "code" as
            // it is on the wire.
            var refusal = JsonSerializer.SerializeToElement(result.Payload, result.Payload.GetType(), AgentDispatcher.Json);
            Assert.Equal("agent_off", refusal.GetProperty("code").GetString());
            // The refused call must also appear in the audit log with the same code.
            Assert.Contains(svc.Audit.Recent, e => e.Tool == "package_summary" && e.Code == "agent_off");
        }
        finally { Directory.Delete(root, true); }
    }

    [Fact]
    public void The_shims_bundled_tool_list_is_the_services_own()
    {
        var root = AgentKit.TempDir();
        try
        {
            var svc = AgentKit.Service(root);
            using var bundled = JsonDocument.Parse(ShimProxy.LocalToolList());
            var tools = bundled.RootElement.GetProperty("tools").EnumerateArray().ToList();
            Assert.Equal(svc.Tools.Select(t => t.Name), tools.Select(t => t.GetProperty("name").GetString()));
            // Zip pairs the two lists by position, which relies on the order asserted just above.
            foreach (var (def, json) in svc.Tools.Zip(tools))
            {
                Assert.Equal(def.Description, json.GetProperty("description").GetString());
                using var schema = JsonDocument.Parse(def.InputSchemaJson);
                // The schemas are compared structurally, with the tool's name as the failure
                // message.
                Assert.True(JsonElement.DeepEquals(schema.RootElement, json.GetProperty("inputSchema")), def.Name);
                // Every schema must be one the argument check can enforce.
                AgentInputSchema.Compile(def.InputSchemaJson);
            }
        }
        finally { Directory.Delete(root, true); }
    }
}
