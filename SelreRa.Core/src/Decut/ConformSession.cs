using System.Text.Json;

namespace SelreRa.Core.Decut;

/// <summary>
/// One saved pick, keyed by where the material came from rather than by its place in the list.
/// <paramref name="RenderStart"/> identifies the shot (its frame in the render timeline), and
/// <paramref name="Source"/> names the chosen candidate that way too: a capture id for a selection,
/// "*manual" for a manual value, or null when the user dropped that shot.
/// </summary>
public sealed record ConformSavedChoice(int RenderStart, string? Source);

/// <summary>
/// The picks the user made in one pass, as a file the tool can reload later, so the work can be handed
/// to someone else or picked up again. Picks are keyed by what they are rather than by their option's
/// row number, so they still apply when the order of the options changes.
/// </summary>
public sealed record ConformSession(int Version, string Render, IReadOnlyList<string> Folders, string? Project, IReadOnlyList<ConformSavedChoice> Choices)
{
    /// <summary>
    /// Defaults to empty so a session without adjustments still has a list.
    /// </summary>
    public IReadOnlyList<ConformAdjustment> Adjustments { get; init; } = [];

    /// <summary>The version <see cref="Create"/> writes; <see cref="Load"/> also accepts version 1.</summary>
    public const int Current = 2;

    /// <summary>Capture a finished pass as something worth keeping the work in.</summary>
    public static ConformSession Create(string render, IEnumerable<string> folders, string? project, ConformPlan plan, Func<int, int> choose, IReadOnlyList<ConformAdjustment>? adjustments = null) => new(
        Current, render, folders.ToList(), project,
        plan.Shots.Select((s, i) =>
        {
            // The shot is found again by its render frame, so a pick survives reordering of the
            // shot list.
            var origin = DecutConformAdjust.OriginOf(s);
            var pick = choose(i);
            return new ConformSavedChoice(origin, pick >= 0 && pick < s.Options.Count && !s.Options[pick].Manual ? s.Options[pick].SourceId
                : choose(i) >= 0 && choose(i) < s.Options.Count ? "*manual" : null);
        }).ToList())
    { Adjustments = adjustments ?? [] };

    public void Save(string path) => File.WriteAllText(path, ToJson());

    public string ToJson() => JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });

    public static ConformSession Load(string path)
    {
        var s = JsonSerializer.Deserialize<ConformSession>(File.ReadAllText(path)) ?? throw new InvalidOperationException("The session file is empty.");
        // Version 1 files load unchanged, and the missing adjustments keep their empty default.
        if (s.Version is not (1 or Current)) throw new InvalidOperationException("This session was saved by a different version of Decut (" + s.Version + "); open the render and sources again.");
        return s;
    }

    /// <summary>
    /// What the saved picks map to in this pass: pick index per shot, and the choices whose shot or
    /// candidate is no longer here, which the user should know rather than have vanish.
    /// </summary>
    public IReadOnlyDictionary<int, int> Apply(ConformPlan plan, out IReadOnlyList<ConformSavedChoice> dropped)
    {
        var map = new Dictionary<int, int>();
        var gone = new List<ConformSavedChoice>();
        foreach (var choice in Choices)
        {
            // The first shot with a matching render frame wins; if none matches, the choice is
            // reported as dropped rather than silently lost.
            var at = plan.Shots.ToList().FindIndex(s => DecutConformAdjust.OriginOf(s) == choice.RenderStart);
            if (at < 0) { gone.Add(choice); continue; }
            // A dropped shot stays dropped on reload, mapped to -1.
            if (choice.Source is null) { map[at] = -1; continue; }
            var row = choice.Source == "*manual"
                ? plan.Shots[at].Options.ToList().FindIndex(o => o.Manual)
                : plan.Shots[at].Options.ToList().FindIndex(o => o.SourceId == choice.Source && !o.Manual);
            if (row < 0) gone.Add(choice);
            else map[at] = row;
        }
        dropped = gone;
        return map;
    }
}
