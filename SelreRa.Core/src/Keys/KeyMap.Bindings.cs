using System.Text.Json;

namespace SelreRa.Core.Keys;

/// <summary>What happened when a key was assigned.</summary>
public sealed record BindResult(
    BindOutcome Outcome, string? Reason = null, string? ConflictingCommand = null,
    IReadOnlyList<KeySuggestion>? Suggestions = null)
{ public bool Ok => Outcome == BindOutcome.Bound; }

/// <summary>A command's keys — the one structure the menus, the Keys dialog,
/// the hint strip, and the help all read from.</summary>
public sealed class KeyMap
{
    private readonly Dictionary<string, KeyCommand> _commands = new();
    private readonly Dictionary<string, List<KeyChord>> _bindings = new();
    private readonly List<(KeyGesture Gesture, string Name, KeyContext Context)> _fixed = new();

    /// <summary>The preset in force, or null for standard.</summary>
    private KeyPreset? _preset;
    public KeyMap(IEnumerable<KeyCommand> commands)
    {
        foreach (var c in commands)
        {
            _commands[c.Id] = c;
            _bindings[c.Id] = c.Defaults.Select(KeyChord.Parse).ToList();
        }
    }

    /// <summary>The preset in force, or null for standard.</summary>
    public KeyPreset? Preset => _preset;

    public KeyCommand? Command(string id)
        => _commands.GetValueOrDefault(id);

    public IReadOnlyCollection<KeyCommand> Commands => _commands.Values;

    public IReadOnlyList<KeyChord> ChordsOf(string id)
        => _bindings.TryGetValue(id, out var l) ? l : (IReadOnlyList<KeyChord>)Array.Empty<KeyChord>();

    public IReadOnlyList<(KeyGesture Gesture, string Name, KeyContext Context)> Fixed => _fixed;

    /// <summary>A key that cannot be changed, registered next to the commands.
    /// This is what makes the refusal message able to say what holds a key —
    /// a message that cannot say why is not a message.</summary>
    public void AddFixed(KeyGesture gesture, string name, KeyContext context = KeyContext.Global)
        => _fixed.Add((gesture, name, context));

    public void ApplyPreset(KeyPreset preset)
    {
        // A preset with no bindings counts as standard, so Preset reads null rather than an empty
        // preset. Commands the preset leaves out keep their current keys, not their defaults.
        _preset = preset.Bindings.Count == 0 ? null : preset;
        foreach (var (id, chords) in preset.Bindings)
            if (_commands.ContainsKey(id))
                _bindings[id] = chords.Select(KeyChord.Parse).ToList();
    }

    /// <summary>
    /// Global overlaps every context, so a global command blocks a key in every editor context and
    /// vice versa; two distinct non-global contexts never clash.
    /// </summary>
    private bool Overlaps(KeyContext a, KeyContext b)
        => a == KeyContext.Global || b == KeyContext.Global || a == b;

    /// <summary>The command, if any, that already owns this chord where it counts.</summary>
    public KeyCommand? Owner(KeyChord chord, KeyContext ctx, string? except = null)
        => _commands.Values.FirstOrDefault(c => c.Id != except && Overlaps(c.Context, ctx)
                                                && _bindings[c.Id].Contains(chord));

    /// <summary>A command whose keys clash with this chord's first step.
    /// Asked in both directions: a two-key chord whose first step another
    /// command holds as a single key, and a single key that opens another
    /// command's chord.</summary>
    private KeyCommand? PrefixClash(KeyChord chord, KeyContext ctx, string except)
    {
        foreach (var c in _commands.Values)
        {
            if (c.Id == except || !Overlaps(c.Context, ctx)) continue;
            foreach (var other in _bindings[c.Id])
            {
                // Covers both directions: a chord whose opening key is another command's single
                // key, and a single key that opens another command's chord. Two chords sharing an
                // opening key are allowed.
                if (chord.IsChord && !other.IsChord && other.First == chord.First) return c;
                if (!chord.IsChord && other.IsChord && other.First == chord.First) return c;
            }
        }
        return null;
    }

    public BindResult TryBind(string commandId, KeyChord chord, bool replace = false)
    {
        // Throws KeyNotFoundException for an unknown id; callers must pass a registered command.
        var cmd = _commands[commandId];

        // A chord's opening key is not checked against the reserved keys:
        // a command that cannot take its reserved key as a whole may still
        // take a chord built on it.
        foreach (var step in chord.Steps)
        {
            // Only the opening step is skipped; the second step of a chord still goes through the
            // reserved check.
            if (chord.IsChord && step == chord.First) continue;
            var r = ReservedKeys.Check(step, cmd.Context);
            if (r is not null)
                return new BindResult(BindOutcome.Reserved, r.Reason, null,
                                      Suggestions(commandId, chord));
        }

        // The whole chord must not already belong to another command.
        var owner = Owner(chord, cmd.Context, except: commandId);
        // The whole-chord check comes before the fixed-key and prefix checks, so a plain clash is
        // reported with its owner even if a later check would also refuse.
        if (owner is not null)
            return new BindResult(BindOutcome.Conflict,
                $"\"{owner.Name}\" already uses {chord.Caps}.", owner.Id,
                Suggestions(commandId, chord));

        foreach (var step in chord.Steps)
        {
            // A default tuple has a null Name, which is how a missing fixed key is told apart
            // here.
            var fixedKey = _fixed.FirstOrDefault(f =>
                Overlaps(f.Context, cmd.Context) && f.Gesture == step);
            if (fixedKey.Name is not null)
                return new BindResult(BindOutcome.Conflict,
                    $"\"{fixedKey.Name}\" uses {fixedKey.Gesture.Caps}, and that key can't be changed.",
                    null, Suggestions(commandId, chord));
        }

        // A chord whose second step holds Ctrl or Meta cannot finish on a key
        // that another command already holds on its own.
        if (chord.IsChord && (chord.Steps[1].Mods & (KeyMods.Ctrl | KeyMods.Meta)) != 0
            && _commands.Values.FirstOrDefault(c =>
                c.Id != commandId && Overlaps(c.Context, cmd.Context)
                && _bindings[c.Id].Any(b => !b.IsChord && b.First == chord.Steps[1])) is { } needsIt)
        {
            return new BindResult(BindOutcome.Conflict,
                $"\"{needsIt.Name}\" uses {chord.Steps[1].Caps} as a menu key, so it can't " +
                "finish a two-key shortcut.", needsIt.Id, Suggestions(commandId, chord));
        }

        var prefixOwner = PrefixClash(chord, cmd.Context, commandId);
        if (prefixOwner is not null)
            return new BindResult(BindOutcome.ChordPrefixConflict,
                $"\"{prefixOwner.Name}\" uses {chord.First.Caps} on its own or as the start of a chord, " +
                "so it can't also be one here.", prefixOwner.Id,
                Suggestions(commandId, chord));

        // With replace every other key of the command is dropped; otherwise an already present
        // chord is not added twice.
        if (replace)
            _bindings[commandId] = [chord];
        else if (!_bindings[commandId].Contains(chord))
            _bindings[commandId].Add(chord);

        return new BindResult(BindOutcome.Bound);
    }

    /// <summary>A key that would work where the one asked for did not.</summary>
    private IReadOnlyList<KeySuggestion>? Suggestions(string commandId, KeyChord wanted)
    {
        // Suggestions vary only the last step, so for a chord only the second key is replaced; the
        // filter excludes gestures owned, used as a prefix, or fixed in an overlapping context.
        var cmd = _commands[commandId];
        // Suggestions change the *last* step; the command's own single-key
        // defaults are passed along so they can be offered first.
        var firsts = cmd.Defaults.Select(KeyChord.Parse)
            .Where(c => !c.IsChord).Select(c => c.First);
        var step = wanted.Steps[^1];
        return ReservedKeys.Suggest(step, cmd.Context, g =>
            Owner(new KeyChord(g), cmd.Context, commandId) is not null
            || IsPrefix(g, cmd.Context)
            || _fixed.Any(f => Overlaps(f.Context, cmd.Context) && f.Gesture == g),
            firsts);
    }

    public void Unbind(string commandId, KeyChord chord)
        => _bindings[commandId].Remove(chord);

    /// <summary>
    /// Resets to the preset's keys when the active preset names this command, else to the command's
    /// defaults.
    /// </summary>
    public void ResetCommand(string commandId)
        => _bindings[commandId] = (_preset is not null && _preset.Bindings.TryGetValue(commandId, out var p)
                                   ? p : _commands[commandId].Defaults)
           .Select(KeyChord.Parse).ToList();

    /// <summary>
    /// Compared in order, so the same chords in a different order count as a change.
    /// </summary>
    public bool IsChanged(string commandId)
        => !_bindings[commandId].SequenceEqual(_preset is not null
               && _preset.Bindings.TryGetValue(commandId, out var p)
               ? p.Select(KeyChord.Parse) : _commands[commandId].Defaults.Select(KeyChord.Parse));

    public void ResetAll()
    {
        foreach (var id in _commands.Keys.ToList())
            ResetCommand(id);
    }

    public bool HasChanges => _commands.Keys.Any(IsChanged);

    /// <summary>Forgets which preset is in force, leaving every binding where the
    /// user left it. Switching to Custom means this, not ApplyPreset(empty):
    /// that second call also wipes whatever the preset had changed, and a
    /// preset holding more than a few keys would lose them on the way through.</summary>
    public void ForgetPreset() => _preset = null;

    /// <summary>The bindings that differ from each command's defaults, by command id.</summary>
    public IReadOnlyDictionary<string, string[]> DifferencesFromDefaults()
    {
        // Sorted so the exported file lists commands in a stable order regardless of registration
        // order.
        var d = new SortedDictionary<string, string[]>();
        foreach (var c in _commands.Values)
        {
            var now = _bindings[c.Id].Select(b => b.ToString()).ToArray();
            // Defaults are parsed and reprinted so a default written in a different spelling is
            // not counted as a difference.
            if (!now.SequenceEqual(c.Defaults.Select(x => KeyChord.Parse(x).ToString())))
                d[c.Id] = now;
        }
        return d;
    }

    /// <summary>Whether any command has a chord that starts with this gesture —
    /// such a gesture can no longer be bound on its own, because a chord
    /// now needs it.</summary>
    public bool IsPrefix(KeyGesture g, KeyContext ctx)
        => _commands.Values.Any(c => Overlaps(c.Context, ctx)
                                     && _bindings[c.Id].Any(b => b.IsChord && b.First == g));

    /// <summary>The command a single gesture fires, or null.</summary>
    public KeyCommand? Resolve(KeyGesture g, KeyContext ctx)
        => Owner(new KeyChord(g), ctx);

    /// <summary>The two-step command, if the two gestures form one that is bound.</summary>
    public KeyCommand? Resolve(KeyGesture prefix, KeyGesture second, KeyContext ctx)
        => Owner(new KeyChord(prefix, second), ctx);

    // ---------------------------------------------------------------- keys.json on disk

    private sealed record KeyMapFile(
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] int Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("preset")] string Preset,
        [property: System.Text.Json.Serialization.JsonPropertyName("bindings")]
        SortedDictionary<string, string[]> Bindings);

    /// <summary>What the user has changed, as the file keys.json is — the
    /// bindings that differ from the defaults, with the preset's name.</summary>
    public string ExportUser(string preset = "")
    {
        var diff = new SortedDictionary<string, string[]>(
            DifferencesFromDefaults().ToDictionary(kv => kv.Key, kv => kv.Value));
        // Version 1 is written with every export; ImportUser does not read it.
        return System.Text.Json.JsonSerializer.Serialize(new KeyMapFile(1, preset, diff),
            new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>Puts a user file over this key map. Refusals are returned, not
    /// thrown, because a command may have been renamed and its key already taken
    /// by something the person has since added.</summary>
    public IReadOnlyList<(string Command, string Reason)> ImportUser(
        string json, IEnumerable<KeyPreset>? presets = null)
    {
        var refusals = new List<(string, string)>();
        // A file with no bindings property is rejected outright, while malformed key strings
        // inside it are only reported as refusals.
        var file = System.Text.Json.JsonSerializer.Deserialize<KeyMapFile>(json);
        if (file?.Bindings is null)
            throw new System.Text.Json.JsonException("Not a SelreRa key file: it has no Bindings.");

        // Start from the preset the file recorded, so the bindings in it mean
        // what the person meant.
        if (file.Preset is { Length: > 0 } &&
            (presets ?? KeyPresets.All).FirstOrDefault(pr => pr.Id == file.Preset) is { } p)
            ApplyPreset(p);

        // A file that says nothing about a command keeps that command where
        // the key map had it. Commands the file names that this map does not
        // know are ignored.
        var known = file.Bindings.Where(b => _commands.ContainsKey(b.Key)).ToList();
        // Holds each named command's previous list before it is cleared; the fallback loop below
        // restores from it only when every key the file gave was refused.
        var defaults = known.ToDictionary(b => b.Key, b => _bindings[b.Key]);
        // Cleared before any binding so a key moving between two commands in the file is not
        // refused as a conflict with the old owner's binding.
        foreach (var (id, _) in known)
            _bindings[id] = [];

        // The file's keys are bound one by one, so each is checked like a key
        // the person assigned by hand.
        foreach (var (id, keys) in known)
        {
            foreach (var s in keys ?? [])
            {
                // A null entry is reported as "(empty)" rather than skipped silently.
                if (s is null || !KeyChord.TryParse(s, out var chord))
                    refusals.Add((id, "Not a key: " + (s ?? "(empty)")));
                else
                {
                    // replace is false, so keys for the same command from the file accumulate in
                    // file order; a later key can be refused because an earlier one in the file
                    // now holds its prefix.
                    var r = TryBind(id, chord);
                    if (!r.Ok) refusals.Add((id, r.Reason ?? "refused"));
                }
            }
        }
        // Only commands the file gave at least one key for and that ended with none get their
        // previous keys back, skipping any a command bound meanwhile now owns. A command the file
        // listed with an empty array stays unbound on purpose.
        foreach (var (id, keys) in known)
            if (_bindings[id].Count == 0 && keys?.Length is > 0)
                foreach (var c in defaults[id])
                    if (Owner(c, _commands[id].Context, except: id) is null)
                        _bindings[id].Add(c);

        return refusals;
    }
}
