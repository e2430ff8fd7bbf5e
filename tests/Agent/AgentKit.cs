/*
 * Test helpers for the agent: a short temporary folder, a minimal SMPTE package written into it,
 * and an agent service that may read only that folder at the read tier. They also build JSON-RPC
 * requests and provide a pair of in-memory pipes that carry one JSON message per line between a
 * test and the server. The server uses ServerInput and ServerOutput, while the test sends with
 * SendAsync, reads answers with ReadReplyAsync, and ends the server's input with CloseInput.
 */
using System.IO.Pipelines;
using System.Text;
using System.Text.Json;
using SelreRa.Agent;
using Xunit;

namespace SelreRa.Tests.Agent;

/// <summary>A temporary package folder, an agent service that may read it, and a line-wire to talk to it.</summary>
internal static class AgentKit
{
    public static string TempDir()
    {
        // Short on purpose: a Unix socket path must stay under about 100 characters.
        var dir = Path.Combine(Path.GetTempPath(), "sra-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }

    public const string Title = "Demo_TST-1_F_51_2K_20260101_OV";

    /// <summary>An Interop-free SMPTE package of one composition with no essence.</summary>
    public static string WriteDcp(string root)
    {
        var dcp = Path.Combine(root, "Demo");
        Directory.CreateDirectory(dcp);
        // The same id names the composition and the asset map's entry, so the map resolves that id
        // to CPL_demo.xml.
        const string cplId = "urn:uuid:11111111-2222-3333-4444-555555555555";
        File.WriteAllText(Path.Combine(dcp, "CPL_demo.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<CompositionPlaylist xmlns=\"http://www.smpte-ra.org/schemas/429-7/2006/CPL\">"
            + $"<Id>{cplId}</Id><AnnotationText>{Title}</AnnotationText>"
            + "<IssueDate>2026-01-01T00:00:00+00:00</IssueDate>"
            + $"<ContentTitleText>{Title}</ContentTitleText><ContentKind>feature</ContentKind>"
            + "<ReelList/></CompositionPlaylist>");
        File.WriteAllText(Path.Combine(dcp, "ASSETMAP.xml"),
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n"
            + "<AssetMap xmlns=\"http://www.smpte-ra.org/schemas/429-9/2007/AM\">"
            + "<Id>urn:uuid:66666666-7777-8888-9999-000000000000</Id><VolumeCount>1</VolumeCount>"
            + $"<AssetList><Asset><Id>{cplId}</Id><ChunkList><Chunk><Path>CPL_demo.xml</Path></Chunk></ChunkList></Asset></AssetList>"
            + "</AssetMap>");
        // The package sits in root/Demo, inside the service's read root.
        return dcp;
    }

    /// <summary>
    /// The service gets the read tier, a detached bridge and a single read root, the temporary
    /// folder. Its audit log is written under root/logs.
    /// </summary>
    public static AgentService Service(string root) => new(new AgentServerOptions
    {
        Bridge = new DetachedAppBridge("1.0-test"),
        Tier = new AgentTierState(AgentTier.Read),
        Audit = new AgentAuditLog(Path.Combine(root, "logs")),
        ReadRoots = new ReadRootPolicy(roots: new[] { root }),
    });

    /// <summary>
    /// A tool is called through tools/call, with its name and arguments nested under params. The @
    /// escapes the keyword so that the JSON property is named params.
    /// </summary>
    public static string Call(int id, string tool, object args) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method = "tools/call", @params = new { name = tool, arguments = args } });

    /// <summary>
    /// Other methods send their arguments directly as params, or an empty object when none are
    /// given.
    /// </summary>
    public static string Request(int id, string method, object? args = null) =>
        JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = args ?? new { } });

    public static readonly object Init = new
    {
        protocolVersion = "2025-06-18",
        capabilities = new { },
        clientInfo = new { name = "selrera-tests", version = "1.0" },
    };
}

/// <summary>Two in-memory pipes: what a client writes and what the server answers, one JSON line each.</summary>
internal sealed class LineWire
{
    /// <summary>
    /// _up carries what the client writes to the server, and _down carries the server's answers to
    /// the client.
    /// </summary>
    private readonly Pipe _up = new(), _down = new();
    private readonly StreamReader _reader;

    /// <summary>
    /// The reader is built once, so any text it buffered past one line is kept for the next read.
    /// </summary>
    public LineWire() => _reader = new StreamReader(_down.Reader.AsStream(), Encoding.UTF8);

    /// <summary>The server reads from this.</summary>
    public Stream ServerInput => _up.Reader.AsStream();
    /// <summary>The server writes to this.</summary>
    public Stream ServerOutput => _down.Writer.AsStream();

    public async Task SendAsync(string json) => await _up.Writer.WriteAsync(Encoding.UTF8.GetBytes(json + "\n"));

    public async Task<JsonElement> ReadAsync()
    {
        // If no line arrives within 60 seconds, WaitAsync throws a TimeoutException instead of
        // letting the test hang. A closed stream gives null, which fails the assertion.
        var line = await _reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60));
        Assert.NotNull(line);
        using var doc = JsonDocument.Parse(line!);
        // Clone lets the element outlive the disposed document.
        return doc.RootElement.Clone();
    }

    /// <summary>Reads lines until the answer to <paramref name="id"/> arrives.</summary>
    public async Task<JsonElement> ReadReplyAsync(int id)
    {
        while (true)
        {
            var m = await ReadAsync();
            // Messages without a numeric id, and replies to other ids, are read and dropped; a
            // string id never matches.
            if (m.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.GetInt32() == id) return m;
        }
    }

    /// <summary>
    /// Completing the writer ends the stream the server reads.
    /// </summary>
    public void CloseInput() => _up.Writer.Complete();
}
