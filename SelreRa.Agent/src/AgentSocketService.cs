using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SelreRa.Agent;

// One immutable row per exchange the service handled, in memory plus one JSONL line in a
// per-day file in the data folder's logs/.
//
// The shape:
//   { "utc": ISO-8601, "session": token, "client": declared name, "tool": name,
//     "args": {scalars, ≤16 keys, +N more, each value ≤200 chars + …},
//     "outcome": outcome text,
//     "code": symbolic code on refusals (null on ok),
//     "ms": duration }
public sealed record AuditEntry(DateTime Utc, string Session, string? Client, string Tool,
    JsonObject? Args, string Outcome, string? Code, long DurationMs);

// The agent's audit log: a bounded in-memory list of recent exchanges plus a daily JSONL file.
public sealed class AgentAuditLog
{
    private readonly string _dir;

    public const int RecentCapacity = 500;

    // The written-stream caps, enforced at write time: an argument block over MaxArgsChars is
    // replaced by a one-line note, a summary keeps MaxArgKeys keys, and each string value MaxValueChars characters.
    public const int MaxArgsChars = 4096;
    public const int MaxArgKeys = 16;
    private const int MaxValueChars = 200;

    public AgentAuditLog(string directory) { _dir = directory; }

    public static string DefaultDirectory(AgentProduct p) => System.IO.Path.Combine(
            Core.Common.AppDataFolders.Root(Core.Common.AppDataFolders.ApplicationSupport, p.DataFolderName), "logs");
    // Whole-suite DCP root.
    public static string DefaultDirectory() => System.IO.Path.Combine(
        Core.Common.AppDataFolders.DcpRoot, "logs");
    /// <summary>
    /// A Local time is used as given and any other kind is converted first, so one exchange always
    /// lands in the file for the user's local day.
    /// </summary>
    public string PathFor(DateTime when) => System.IO.Path.Combine(_dir,
        "agent-" + (when.Kind == DateTimeKind.Local ? when : when.ToLocalTime()).ToString("yyyyMMdd",
            System.Globalization.CultureInfo.InvariantCulture) + ".jsonl");

    private readonly object _gate = new();
    private readonly List<AuditEntry> _recent = new();

    // Every exchange the service handled, oldest first, for the per-session activity log.
    public IReadOnlyList<AuditEntry> Recent { get { lock (_gate) return _recent.ToList(); } }

    // Raised after each entry is taken; subscriber exceptions are swallowed like the file write's.
    public event Action<AuditEntry>? Written;

    // Never let logging kill a request (disk full, data folder gone).
    public void Write(AuditEntry e)
    {
        // Bounded runs inside the try as well, so a cleaning failure is dropped like a disk
        // failure.
        try { WriteCore(Bounded(e)); } catch { /* diagnostics only: a full disk or unwritable folder must never reach the exchange */ }
    }

    // Caps every field before it reaches the file or the panel: names are cleaned and cut, an
    // oversized argument block is replaced by a note.
    private static AuditEntry Bounded(AuditEntry e)
    {
        JsonObject? args = e.Args;
        // The whole block is measured as serialised JSON; over 4096 characters it becomes a single
        // "…" note rather than being cut mid-value.
        if (args is not null && args.ToJsonString().Length > MaxArgsChars)
            args = new JsonObject { ["…"] = "argument summary over " + MaxArgsChars + " characters omitted" };
        return e with
        {
            Session = AgentText.Clean(e.Session, 64) ?? "-",
            Client = AgentText.Clean(e.Client, 64),
            Tool = AgentText.Clean(e.Tool, 80) ?? "(none)",
            Code = AgentText.Clean(e.Code, 64), Outcome = AgentText.Clean(e.Outcome, 64) ?? "-",
            Args = args
        };
    }

    private void WriteCore(AuditEntry e)
    {
        // Serialising before taking the lock keeps the locked section to the file append and list
        // update.
        string line = new JsonObject
        {
            ["utc"] = e.Utc.ToString("O"),
            ["session"] = e.Session,
            ["client"] = e.Client,
            ["tool"] = e.Tool,
            ["args"] = e.Args?.DeepClone(),
            ["outcome"] = e.Outcome,
            ["code"] = e.Code,
            ["ms"] = e.DurationMs
        }.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = false }) + "\n";
        // One lock covers the append and the list, so file lines and Recent keep the same order
        // under concurrent writers.
        lock (_gate)
        {
                try
                {
                    System.IO.Directory.CreateDirectory(_dir);
                    // Append with read sharing lets a viewer open the day's file while lines are
                    // still being added.
                    var fso = new System.IO.FileStreamOptions { Mode = System.IO.FileMode.Append, Access = System.IO.FileAccess.Write, Share = System.IO.FileShare.Read };
                    // A file created here is user read/write only outside Windows; an existing file's mode is not touched.
                    if (!OperatingSystem.IsWindows()) fso.UnixCreateMode = System.IO.UnixFileMode.UserWrite | System.IO.UnixFileMode.UserRead;
                    using var f = new System.IO.FileStream(PathFor(e.Utc), fso);
                    var bytes = Encoding.UTF8.GetBytes(line);
                    f.Write(bytes, 0, bytes.Length);
                }
                catch { /* a closed file or an unwritable data folder must never reach the exchange */ }
                // The in-memory panel log takes every row, on-disk failure or not; cap the retained rows.
                _recent.Add(e);
                // Trimming from the front keeps the newest 500; e.g. at 501 rows the single oldest
                // is removed.
                if (_recent.Count > RecentCapacity) _recent.RemoveRange(0, _recent.Count - RecentCapacity);
        }
        // The event fires outside the lock, so a subscriber that reads Recent cannot deadlock
        // against this write.
        try { Written?.Invoke(e); } catch { /* a display observer must never turn an append into a session fault */ }
    }

    // The argument summary: at most MaxArgKeys keys ("+N more" after that), keys escaped and made unique,
    // each value reduced to a scalar by Value.
    public static JsonObject? Summarise(IReadOnlyDictionary<string, JsonElement> args)
    {
        // An empty dictionary gives null, the same as no arguments, so "args" is written as null,
        // not as an empty object.
        if (args is null || args.Count == 0) return null;
        JsonObject valueObj = new JsonObject();
        int count = 0;
        foreach (var (key, v) in args)
        {
            // The check comes before the key is added: with 20 keys, 16 are kept and the note
            // reads "+4 more".
            if (count++ == MaxArgKeys) { valueObj["…"] = "+" + (args.Count - MaxArgKeys) + " more"; break; }
            string safeKey = AgentText.Escaped(key, 64) ?? "(empty)";
            while (valueObj.ContainsKey(safeKey)) safeKey += "'";
            valueObj[safeKey] = Value(v);
        }
        return valueObj;
    }

    // String: truncated past MaxValueChars with "…"; Number: exact digits when short; true/false;
    // array: "[n items]"; object: "{object}"; undecodable text: "(not valid UTF-8)"; anything else failing: "(unreadable)".
    private static JsonNode? Value(JsonElement v)
    {
        try
        {
            switch (v.ValueKind)
            {
                case JsonValueKind.String:
                    return Trunc(v.GetString() ?? "");
                case JsonValueKind.Number:
                {
                    string raw = v.GetRawText();
                    // Short numbers are re-parsed so they stay JSON numbers; longer ones become a
                    // string of the first 32 digits plus "…".
                    return raw.Length <= 32
                        ? JsonNode.Parse(raw)!
                        : JsonValue.Create(raw[..32] + "…");
                }
                case JsonValueKind.True: return JsonValue.Create(true);
                case JsonValueKind.False: return JsonValue.Create(false);
                case JsonValueKind.Array: return "[" + v.GetArrayLength() + " items]";
                case JsonValueKind.Object: return "{object}";
                // Null and undefined values are stored as JSON null.
                default: return null;
            }
        }
        catch (InvalidOperationException)
        {
            // This catch must stay ahead of the general one, otherwise decoding failures would
            // report "(unreadable)".
            return "(not valid UTF-8)";
        }
        catch (Exception)
        {
            return "(unreadable)";
        }
    }

    private static string? Trunc(string? s) => s is null ? null : s.Length > MaxValueChars ? s[..MaxValueChars] + "…" : s;
}
