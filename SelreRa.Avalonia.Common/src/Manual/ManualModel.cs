using System.Text;
using System.Text.RegularExpressions;

namespace SelreRa.Avalonia.Common.Manual;

/// <summary>The SelreRa user manual, provided as a parsed, read-only list of sections used for the in-app manual pane and contextual help links.</summary>
public sealed class ManualModel
{
    ///<summary>Content that appears before any heading (the document intro) is surfaced under this section.</summary>
    public const string IntroTitle = "About this manual";

    private static readonly Regex NumberRe = new(
        @"^((?:Part\s+[IVX]+)|(?:Appendix\s+[A-Z])|(?:[IVX]+\.\d+(?:\.\d+)?)|(?:\d+(?:\.\d+)*))\b[\s—\-:.]*",
        RegexOptions.Compiled);

    private static readonly Regex AgentSpan = new(
        @"<!--agent-->(.*?)<!--/agent-->",
        RegexOptions.Compiled | RegexOptions.Singleline);

    /// <summary>An empty model. Never null.</summary>
    public static ManualModel Empty { get; } = new ManualModel(new List<ManualSection>());

    ///<summary>Every section in document order; text before the first heading becomes the intro section.</summary>
    public IReadOnlyList<ManualSection> Sections { get; }
    private ManualModel(List<ManualSection> s) => Sections = s;

    ///<summary>The section matching a help target — a section number or a slug; null when absent. Ignores case.</summary>
    public ManualSection? FindBySlug(string key)
    {
        if (string.IsNullOrEmpty(key)) return null;
        // Number is tested only when non-empty, so a key can never match an unnumbered section
        // through its number.
        return Sections.FirstOrDefault(x => string.Equals(x.Slug, key, StringComparison.OrdinalIgnoreCase) ||
                                            (x.Number.Length > 0 && string.Equals(x.Number, key, StringComparison.OrdinalIgnoreCase)));
    }
    ///<summary>Convenience: the section's title, or null.</summary>
    public string? TitleFor(string key) => FindBySlug(key)?.Title;

    ///<summary>The first level-2 section, else the first section - the default jump target for the in-app manual pane.</summary>
    public ManualSection? First => Sections.FirstOrDefault(s => s.Level == 2) ?? Sections.FirstOrDefault();

    ///<summary>A copy of the model with the sections <paramref name="leaveOut"/> returns true for removed.</summary>
    public ManualModel Without(System.Func<ManualSection, bool> leaveOut) =>
        new(Sections.Where(s => !leaveOut(s)).ToList());

    ///<summary>True when the section is numbered <paramref name="number"/> or lies beneath it (e.g. "8.2.1" under "8.2").</summary>
    public static bool IsInSection(ManualSection s, string number) =>
        s.Number == number || s.Number.StartsWith(number + ".", StringComparison.Ordinal);

    /// <summary>Loads the manual from an Avalonia asset URI. Never throws; a missing/unreadable document yields a single page saying the manual could not be loaded.</summary>
    public static ManualModel Load(string avaresUri, bool agentText = true) => Parse(ReadManual(avaresUri), agentText);

    ///<summary>Resolves agent spans (<c>&lt;!--agent--&gt;</c> … <c>&lt;!--/agent--&gt;</c>): keeps their contents without the markers when <paramref name="agentText"/> is true, otherwise removes the spans entirely.</summary>
    public static string AgentSpans(string md, bool agentText) =>
        AgentSpan.Replace(md, m => agentText ? m.Groups[1].Value : "");

    public static ManualModel Parse(string md, bool agentText = true)
    {
        // Agent spans are resolved before splitting so a span that crosses lines or headings is
        // kept or removed whole.
        md = AgentSpans(md, agentText);
        // Normalising CRLF to LF before splitting keeps stray '\r' out of heading text, slugs and
        // section bodies.
        var lines = md.Replace("\r", "").Split('\n');
        var sections = new List<ManualSection>();
        ManualSection? cur = null;
        var body = new StringBuilder();
        void Flush()
        {
            if (cur != null) { cur.Body = body.ToString().Trim('\n'); sections.Add(cur); }
            else if (body.ToString().Trim().Length > 0)
                sections.Add(new ManualSection { Level = 2, Title = IntroTitle, HeadingRaw = IntroTitle,
                                                 Slug = Slugify(IntroTitle), Body = body.ToString().Trim('\n') });
            body.Clear();
        }
        var i = 0; // strip an optional YAML frontmatter block at the very start
        while (i < lines.Length && lines[i].Trim().Length == 0) i++;
        if (i < lines.Length && lines[i].Trim() == "---")
        {
            int j = i + 1;
            while (j < lines.Length && lines[j].Trim() != "---") j++;
            // An opening "---" with no closing line is not front matter, so parsing restarts at
            // line 0 and the "---" is kept as body text.
            if (j < lines.Length) i = j + 1; else i = 0;
        }
        else i = 0;
        for (var n = i; n < lines.Length; n++)
        {
            var line = lines[n];
            // Only "#", "##" and "###" followed by a space start a section; "####" or "#Title"
            // stay in the body. "### " is tested first because "## " would also match its leading
            // characters.
            int lvl = line.StartsWith("### ") ? 3 : line.StartsWith("## ") ? 2 : line.StartsWith("# ") ? 1 : 0;
            if (lvl > 0)
            {
                // Flush closes the previous section before this heading begins; text before the
                // first heading becomes the intro section, and only if it is not blank.
                Flush();
                var raw = line.Substring(lvl + 1).Trim();
                var m = NumberRe.Match(raw);
                string number = m.Success ? m.Groups[1].Value.Trim() : "";
                // The title is the rest of the heading after the number and its separators, e.g.
                // "3.2 — Export" gives number "3.2" and title "Export".
                string title = m.Success ? raw.Substring(m.Length).Trim() : raw;
                // The slug comes from the full heading, number included, so "2.1 Setup" yields
                // "2-1-setup" and headings with the same title under different numbers get
                // different slugs.
                cur = new ManualSection { Level = lvl, Number = number, Title = title, HeadingRaw = raw, Slug = Slugify(raw) };
            }
            else body.Append(line).Append('\n');
        }
        // The last section has no following heading to close it, so it is flushed here.
        Flush();
        return new ManualModel(sections);
    }

    /// <summary>Slugified form of <paramref name="s"/> matching the manual cross-reference key: lower-case, keep letters/digits, map spaces/-/_/. to '-', drop other characters, collapse runs of '-', trim '-'.</summary>
    public static string Slugify(string s)
    {
        var sb = new StringBuilder(s.Length);
        var lower = s.ToLowerInvariant();
        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch)) sb.Append(ch);
            else if (ch == ' ' || ch == '-' || ch == '.' || ch == '_') sb.Append('-');
        }
        // Collapsing runs of '-' means "a - b" slugs to "a-b", not "a---b".
        return Regex.Replace(sb.ToString(), "-+", "-").Trim('-');
    }

    private static string ReadManual(string avaresUri)
    {
        try
        {
            using var s = global::Avalonia.Platform.AssetLoader.Open(new System.Uri(avaresUri));
            using var sr = new StreamReader(s);
            return sr.ReadToEnd();
        }
        catch
        {
            // This fallback goes through the normal parser and yields a single section titled
            // "Manual".
            return "# Manual\n\nThe manual could not be loaded.";
        }
    }
}
