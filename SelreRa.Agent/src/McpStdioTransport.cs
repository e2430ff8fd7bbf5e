using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace SelreRa.Agent;

/// <summary>
/// What a tool advertises about itself: its name, its description and its input schema.
/// </summary>
public sealed record McpToolInfo(string Name, string Description, JsonElement InputSchema);

/// <summary>
/// Checks the arguments a model asked a tool for against that tool's declared <c>inputSchema</c>.
/// </summary>
/// <remarks>
/// It enforces <c>type</c>, <c>properties</c>, <c>required</c>, <c>additionalProperties:false</c>,
/// <c>minimum</c>, <c>maximum</c>, <c>enum</c> and <c>items</c>; <c>description</c> is allowed. Every
/// other keyword is refused when the schema is compiled rather than ignored.
/// </remarks>
public sealed class AgentInputSchema
{
    // The keywords a node may use, by kind of node. A key outside the set for its node is
    // refused at compile time so a new keyword fails loudly instead of being ignored.
    private static readonly HashSet<string> ObjectKeys = new(StringComparer.Ordinal)
        { "type", "properties", "required", "additionalProperties", "description" };
    private static readonly HashSet<string> ValueKeys = new(StringComparer.Ordinal)
        { "type", "description", "minimum", "maximum", "enum", "items" };

    private sealed class Node
    {
        public string Type = "";
        public Dictionary<string, Node>? Properties;
        public List<string>? Required;
        /// <summary>
        /// Integer and number bounds are kept apart, so integers are compared exactly as ints and
        /// numbers as doubles.
        /// </summary>
        public int? Min, Max;
        public double? NumMin, NumMax;
        public List<string>? Enum;
        public Node? Items;
    }

    private readonly Node _root;
    private AgentInputSchema(Node root) => _root = root;

    /// <summary>Compiles a tool's input schema, or throws if it uses anything the check cannot enforce.</summary>
    public static AgentInputSchema Compile(string schemaJson)
    {
        using var doc = JsonDocument.Parse(schemaJson);
        var node = CompileNode(doc.RootElement, "(arguments)");
        // Only an object root is accepted, so Properties and Required are always set on _root,
        // which lets Check use them without null checks.
        if (node.Type != "object") throw new InvalidOperationException("A tool's input schema must be an object.");
        return new AgentInputSchema(node);
    }

    // The property names this tool declares, for messages about an unknown property.
    private string Takes() => _root.Properties is { Count: > 0 }
        ? string.Join(", ", _root.Properties.Keys)
        : "no arguments";

    /// <summary>
    /// Keys are shown escaped and capped at 64 characters, so a long or unprintable name cannot
    /// flood the message.
    /// </summary>
    private static string Show(string key) => AgentText.Escaped(key, 64) ?? "(empty)";

    /// <summary>
    /// Null if the arguments satisfy the compiled schema; otherwise the reason, phrased as the thing
    /// the model needs to change before the same request will be let through.
    /// </summary>
    /// <remarks>
    /// An unknown property name is shown escaped, and a name that needed the escaping says so.
    /// </remarks>
    public string? Check(IReadOnlyDictionary<string, JsonElement> args)
    {
        // Unknown names are reported before missing required ones, so a misspelled required
        // property gets the "unknown property" message naming what the tool takes, not a bare "is
        // required".
        foreach (var key in args.Keys)
            if (!_root.Properties!.ContainsKey(key))
                return "unknown property \"" + Show(key) + "\"" + (AgentText.IsPlain(key) ? "" : " (the name received has characters that are not printable ASCII, shown as \\uXXXX)")
                    + "; this tool takes " + Takes() + ".";
        foreach (var name in _root.Required!)
            if (!args.ContainsKey(name)) return $"\"{name}\" is required.";
        // Every key reaching this loop was found in Properties above, so the indexer cannot miss.
        foreach (var (key, value) in args)
            if (CheckValue(_root.Properties![key], value, key) is { } reason) return reason;
        return null;
    }

    private static string Kind(JsonElement v) => v.ValueKind switch
    {
        JsonValueKind.String => "a string",
        JsonValueKind.Number => "a number",
        JsonValueKind.True or JsonValueKind.False => "a boolean",
        JsonValueKind.Null => "null",
        JsonValueKind.Array => "an array",
        JsonValueKind.Object => "an object",
        _ => "nothing",
    };

    private static string? CheckValue(Node n, JsonElement v, string where)
    {
        switch (n.Type)
        {
            case "string":
                if (v.ValueKind != JsonValueKind.String) return $"{where} must be a string (got {Kind(v)}).";
                string s;
                // A string that cannot be decoded comes back as a correction message instead of an
                // exception.
                try { s = v.GetString()!; }
                catch (InvalidOperationException) { return $"{where} is not valid UTF-8 text."; }
                // Matching is ordinal and case-sensitive. With no enum, any string passes.
                return n.Enum is { } names && !names.Contains(s)
                    ? $"{where} must be one of {string.Join(", ", names)}." : null;
            case "integer":
            {
                // Missing bounds fall back to the int limits, so with only maximum 10 the text
                // reads "an integer from -2147483648 to 10".
                var range = $"an integer from {n.Min ?? int.MinValue} to {n.Max ?? int.MaxValue}";
                if (v.ValueKind != JsonValueKind.Number) return $"{where} must be {range} (got {Kind(v)}).";
                // The raw text is checked as written, so 3.0 and 3e0 are refused even though they
                // equal a whole number.
                var raw = v.GetRawText();
                // A fraction or an exponent is refused rather than rounded to a whole number.
                if (raw.IndexOfAny(new[] { '.', 'e', 'E' }) >= 0 || !v.TryGetInt32(out int i))
                    return $"{where} must be {range}, written as a whole number " +
                        $"(got {(raw.Length <= 24 ? raw : raw[..24] + "…")}).";
                // Null bounds fall back to the int limits, which every int already satisfies, so
                // only declared bounds can refuse.
                if (i < (n.Min ?? int.MinValue) || i > (n.Max ?? int.MaxValue))
                    return $"{where} must be {range} (got {i}).";
                return null;
            }
            case "number":
            {
                var bounds = (n.NumMin, n.NumMax) switch
                {
                    (not null, not null) => $" from {n.NumMin} to {n.NumMax}",
                    (not null, null) => $" of at least {n.NumMin}",
                    (null, not null) => $" of at most {n.NumMax}",
                    _ => "",
                };
                var want = "a number" + bounds;
                // A number too large for a double, or one that is not finite, is refused here with
                // the type message rather than compared against the bounds.
                if (v.ValueKind != JsonValueKind.Number || !v.TryGetDouble(out double d) || !double.IsFinite(d))
                    return $"{where} must be {want} (got {Kind(v)}).";
                // A missing bound is null, and a comparison with null is false, so that side never
                // refuses. With NumMin 0 and NumMax null, d = -1 fails and d = 1e9 passes.
                if (d < n.NumMin || d > n.NumMax)
                    return $"{where} must be {want} " +
                        $"(got {d.ToString(System.Globalization.CultureInfo.InvariantCulture)}).";
                return null;
            }
            case "boolean":
                return v.ValueKind is JsonValueKind.True or JsonValueKind.False ? null : $"{where} must be true or false (got {Kind(v)}).";
            case "array":
            {
                if (v.ValueKind != JsonValueKind.Array) return $"{where} must be an array (got {Kind(v)}).";
                int i = 0;
                foreach (var item in v.EnumerateArray())
                {
                    // The path grows by index, so the third element of "tags" is reported as
                    // tags[2].
                    if (CheckValue(n.Items!, item, $"{where}[{i}]") is { } r) return r;
                    i++;
                }
                return null;
            }
            default:
                return where + " has a type this server cannot check.";
        }
    }

    private static Node CompileNode(JsonElement s, string where)
    {
        // Every compile error lists the enforced keywords, so the schema author sees what is
        // allowed.
        static InvalidOperationException Bad(string where, string what) => new(
            $"Input schema property {where} {what}; the argument validator enforces only type, properties, " +
            "required, additionalProperties:false, minimum, maximum, enum and items.");

        if (s.ValueKind != JsonValueKind.Object) throw Bad(where, "is not a schema object");
        if (!s.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
            throw Bad(where, "has no single \"type\"");

        var node = new Node { Type = type.GetString()! };
        if (node.Type == "object")
        {
            // Any keyword outside this set is refused rather than ignored, so a schema never
            // promises more than this check enforces.
            foreach (var prop in s.EnumerateObject())
                if (!ObjectKeys.Contains(prop.Name)) throw Bad(where, $"uses \"{prop.Name}\"");

            // The object must be closed, which keeps it in step with Check, where any name not
            // declared is refused.
            if (!s.TryGetProperty("additionalProperties", out var extra) || extra.ValueKind != JsonValueKind.False)
                throw Bad(where, "is not closed (additionalProperties:false)");
            node.Properties = new Dictionary<string, Node>(StringComparer.Ordinal);
            if (s.TryGetProperty("properties", out var props))
                foreach (var prop in props.EnumerateObject())
                {
                    // A child's path is just its property name, because nesting is limited to this
                    // one level.
                    var child = CompileNode(prop.Value, prop.Name);
                    // Nested objects are refused, so Check only ever walks a single level of
                    // properties under the root.
                    if (child.Type == "object") throw Bad(prop.Name, "is a nested object");
                    node.Properties[prop.Name] = child;
                }
            node.Required = new List<string>();
            if (s.TryGetProperty("required", out var req))
                foreach (var r in req.EnumerateArray())
                {
                    var name = r.GetString()!;
                    // A required name must be declared, so every "is required" message names a
                    // property the tool really takes.
                    if (!node.Properties.ContainsKey(name)) throw Bad(where, $"requires \"{name}\", which it does not declare");
                    node.Required.Add(name);
                }
            return node;
        }

        // Keywords are checked for the whole value node first. The per-type switch then refuses
        // keywords that do not fit that type.
        foreach (var prop in s.EnumerateObject())
            if (!ValueKeys.Contains(prop.Name)) throw Bad(where, $"uses \"{prop.Name}\"");

        switch (node.Type)
        {
            case "string":
                if (s.TryGetProperty("minimum", out _) || s.TryGetProperty("maximum", out _)
                    || s.TryGetProperty("items", out _)) throw Bad(where, "mixes keywords");
                if (s.TryGetProperty("enum", out var names)) node.Enum = names.EnumerateArray().Select(x => x.GetString()!).ToList();
                break;
            case "integer":
                if (s.TryGetProperty("enum", out _) || s.TryGetProperty("items", out _)) throw Bad(where, "mixes keywords");
                if (s.TryGetProperty("minimum", out var min)) node.Min = min.GetInt32();
                if (s.TryGetProperty("maximum", out var max)) node.Max = max.GetInt32();
                break;
            case "number":
                if (s.TryGetProperty("enum", out _) || s.TryGetProperty("items", out _)) throw Bad(where, "mixes keywords");
                if (s.TryGetProperty("minimum", out var dmin)) node.NumMin = dmin.GetDouble();
                if (s.TryGetProperty("maximum", out var dmax)) node.NumMax = dmax.GetDouble();
                break;
            case "boolean":
                if (s.TryGetProperty("enum", out _) || s.TryGetProperty("minimum", out _)
                    || s.TryGetProperty("maximum", out _) || s.TryGetProperty("items", out _)) throw Bad(where, "mixes keywords");
                break;
            case "array":
                if (s.TryGetProperty("enum", out _) || s.TryGetProperty("minimum", out _) || s.TryGetProperty("maximum", out _))
                    throw Bad(where, "mixes keywords");
                if (!s.TryGetProperty("items", out var items)) throw Bad(where, "has no \"items\"");
                // The child's path gets "[]", so compile errors read like "tags[]".
                node.Items = CompileNode(items, where + "[]");
                // Items must be a scalar, so an array never needs more than one level of
                // recursion.
                if (node.Items.Type is "object" or "array") throw Bad(where, "nests a container");
                break;
            default:
                throw Bad(where, $"has type \"{node.Type}\", which the validator does not enforce");
        }
        return node;
    }
}
