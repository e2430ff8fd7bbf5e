using System.Collections.Immutable;
using System.Drawing;
using System.Globalization;
using System.Xml.Linq;

namespace SelreRa.Core.TimedText;

/// <summary>
/// Reconstructs styled runs from a subtitle &lt;Text&gt; element's interleaved content: bare text,
/// &lt;Font&gt; spans (nestable), &lt;Space&gt;, &lt;Rotate&gt;, &lt;Ruby&gt;/&lt;Rb&gt;/&lt;Rt&gt;, and the
/// &lt;HGroup&gt; wrapper.
/// </summary>
public static class TimedTextSpans
{
    /// <summary>The effective style for an element: root → enclosing &lt;Font&gt;s, outermost first.</summary>
    public static TimedTextStyle StyleChain(
        XElement element, TimedTextStyle root, Func<XElement, TimedTextStyle, TimedTextStyle> resolve)
    {
        // Each enclosing Font is resolved on top of the one outside it, so Reverse puts the
        // document-order ancestors outermost first; without it an inner span's attributes would be
        // overwritten by an outer one.
        var style = root;
        foreach (var font in element.Ancestors().Where(a => a.Name.LocalName == "Font").Reverse())
            style = resolve(font, style);
        return style;
    }

    /// <summary>Ordered runs plus the line's text, concatenated from the runs in order.</summary>
    public static (ImmutableArray<TimedTextRun> Runs, string LineText) Runs(
        XElement textEl, TimedTextStyle style, Func<XElement, TimedTextStyle, TimedTextStyle> resolve)
    {
        var runs = new List<TimedTextRun>();
        // Each top-level node starts from the line's base style, and nested Font spans pass their
        // resolved style down the recursion rather than mutating shared state.
        foreach (var node in textEl.Nodes()) Walk(node, style);
        // A Space tag is blank and contributes nothing to LineText.
        return (runs.ToImmutableArray(), string.Concat(runs.Select(r => r.Text)));

        void Emit(string raw, TimedTextStyle st)
        {
            var txt = TimedTextLayout.Displayed(raw);
            // Text that displays as nothing adds no run, so whitespace-only nodes between elements
            // neither split nor extend a merge.
            if (txt.Length == 0) return;
            // Merge adjacent identical-style runs so the render sees one text box per uniform run, not per XML node. Only PLAIN
            // runs merge: a ruby or rotate run carries its own payload and must stay a unit the rasteriser can dispatch on, even
            // when two of them sit side by side in the same style.
            if (runs.Count > 0 && runs[^1].IsPlain && ReferenceEquals(runs[^1].Style, st))
                runs[^1] = runs[^1] with { Text = runs[^1].Text + txt };
            else
                runs.Add(new TimedTextRun(txt, st));
        }

        void Walk(XNode node, TimedTextStyle st)
        {
            switch (node)
            {
                case XText t:
                    Emit(t.Value, st);
                    break;
                case XElement el:
                    switch (el.Name.LocalName)
                    {
                        case "Font":
                            // The span's style is resolved once per child; the Font element itself
                            // never emits a run, only its descendants do.
                            foreach (var child in el.Nodes()) Walk(child, resolve(el, st));
                            break;
                        case "Space":
                            // A Space run has empty text and is added directly, bypassing Emit, so
                            // it is kept even though its text is empty and it always breaks a
                            // merge between the runs on either side. A missing or malformed Size
                            // gives 0.5 em.
                            var sempty = new TimedTextRun("", st) { SpaceEm = Em(el.Attribute("Size")?.Value, 0.5) };
                            runs.Add(sempty);
                            break;
                        case "Ruby":
                            // The first <Rb> is the base text; the first <Rt>, if any, is its gloss.
                            var rb1 = el.Elements().FirstOrDefault(x => x.Name.LocalName == "Rb");
                            // A Ruby without an Rb, or whose base displays empty, is dropped
                            // entirely, gloss included.
                            if (rb1 == null) break;
                            var rbTxt = TimedTextLayout.Displayed(rb1.Value);
                            if (rbTxt.Length == 0) break;
                            var rt = el.Elements().FirstOrDefault(x => x.Name.LocalName == "Rt");
                            var rrun = new TimedTextRun(rbTxt, st) { Ruby = rt != null ? RubyOf(rt) : null };
                            runs.Add(rrun);
                            break;
                        case "HGroup":
                            // The group's whole descendant text is flattened into one run, so any
                            // Font spans inside it do not change the style.
                            var hgraw = el.Value;
                            var hgTxt = TimedTextLayout.Displayed(hgraw);
                            if (hgTxt == null || hgTxt.Length == 0) break;
                            runs.Add(new TimedTextRun(hgTxt, st) { HGroup = true });
                            break;
                        case "Rotate":
                            var dirRaw = el.Attribute("Direction")?.Value ?? "";
                            var rot = dirRaw.Trim().ToLowerInvariant() switch
                            {
                                "left" => RotateKind.Left,
                                "right" => RotateKind.Right,
                                _ => RotateKind.None,
                            };
                            var rtTxt = TimedTextLayout.Displayed(el.Value);
                            if (rtTxt != null && rtTxt.Length > 0)
                            {
                                // An unrecognised or absent Direction is treated as ordinary text
                                // and goes through Emit, so it can merge with a neighbouring plain
                                // run of the same style.
                                if (rot != RotateKind.None)
                                    runs.Add(new TimedTextRun(rtTxt, st) { Rotate = rot });
                                else
                                    Emit(rtTxt, st);
                            }
                            break;
                        default:
                            // Unknown elements are transparent: their children are walked in the
                            // current style, so their text is kept.
                            foreach (var child in el.Nodes()) Walk(child, st);
                            break;
                    }
                    break;
            }
        }
    }

    /// <summary>The &lt;Rt&gt; payload. Size is an em fraction defaulting to 0.5 (a non-positive size falls back
    /// to it), Position defaults to before, Offset/Spacing default 0 with a floor of -1, AspectAdjust defaults
    /// to 1 and is clamped to [0.25, 4]. A malformed number falls back to the attribute's default.</summary>
    public static TimedTextRuby? RubyOf(XElement rt) => new(TimedTextLayout.Displayed(rt.Value))
    {
        SizeEm = Em(rt.Attribute("Size")?.Value, 0.5) is var s and > 0 ? s : 0.5,
        Position = (rt.Attribute("Position")?.Value ?? "").Trim().Equals("after", StringComparison.OrdinalIgnoreCase)
            ? RubyPosition.After : RubyPosition.Before,
        OffsetEm = Math.Max(-1, Em(rt.Attribute("Offset")?.Value, 0)),
        SpacingEm = Math.Max(-1, Em(rt.Attribute("Spacing")?.Value, 0)),
        AspectAdjust = Math.Clamp(Em(rt.Attribute("AspectAdjust")?.Value, 1), 0.25, 4),
    };

    /// <summary>Apply a &lt;Font&gt;'s explicit attributes over the cascade result. Only PRESENT Script,
    /// Underline/Underlined, Spacing, AspectAdjust and Feather attributes override; absent ones keep the
    /// parent's value.</summary>
    public static TimedTextStyle WithSpanAttributes(TimedTextStyle resolved, XElement fontEl, TimedTextStyle parent)
    {
        // Sources is rebuilt from the parent, not from resolved, so provenance follows the span
        // nesting.
        var s = resolved with
        {
            Sources = SourcesOf(fontEl, parent.Sources),
            Script = fontEl.Attribute("Script")?.Value?.Trim().ToLowerInvariant() switch
            {
                "super" => ScriptKind.Super,
                "sub" => ScriptKind.Sub,
                "normal" => ScriptKind.Normal,          // explicit reset, distinct from an absent attribute
                _ => parent.Script,
            },
            Underline = (fontEl.Attribute("Underline") ?? fontEl.Attribute("Underlined"))?.Value?.Trim().ToLowerInvariant() switch
            {
                "yes" or "true" or "1" => true,
                "no" or "false" or "0" => false,
                _ => parent.Underline,
            },
            // Spacing is floored at -1 em; AspectAdjust is clamped to [0.25, 4].
            SpacingEm = Math.Max(-1, Em(fontEl.Attribute("Spacing")?.Value, parent.SpacingEm)),
            AspectAdjust = Math.Clamp(Em(fontEl.Attribute("AspectAdjust")?.Value, parent.AspectAdjust), 0.25, 4),
            // Absent -> inherit, exactly like Script/Underline.
            Feather = fontEl.Attribute("Feather")?.Value?.Trim().ToLowerInvariant() switch
            {
                "yes" or "true" or "1" => true,
                "no" or "false" or "0" => false,
                _ => parent.Feather,
            },
        };
        return s;
    }

    /// <summary>A &lt;Font&gt;'s effective provenance map: each attribute present on the span is stamped with
    /// the span's layer (XML attribute inside a &lt;Subtitle&gt;, style remap otherwise); every other entry
    /// keeps the parent's.</summary>
    private static ImmutableDictionary<string, StyleSource> SourcesOf(
        XElement fontEl, ImmutableDictionary<string, StyleSource> parent)
    {
        // The layer is decided by whether any ancestor is a Subtitle, so a Font anywhere inside a
        // Subtitle counts as an XML attribute.
        var layer = fontEl.Ancestors().Any(a => a.Name.LocalName == "Subtitle")
            ? StyleSource.XmlAttribute : StyleSource.StyleRemap;
        var b = parent.ToBuilder();
        foreach (var a in fontEl.Attributes())
        {
            // Alias spellings are folded to one key so SourceOf finds them; for example
            // Underlined="yes" stamps "Underline", and ID or Id stamps "Font".
            var name = a.Name.LocalName switch { "ID" or "Id" => "Font", "Underlined" => "Underline", var n => n };
            // Every present attribute is stamped, including ones with unparseable values that fall
            // back to the parent's style value.
            b[name] = layer;
        }
        return b.ToImmutable();
    }

    /// <summary>Em-unit numeric attributes: bare ("0.5", "-0.1") or with the "em" suffix ("3.5em").
    /// Anything else, including point-size spellings, falls back.</summary>
    public static double Em(string? s, double fallback)
    {
        if (string.IsNullOrWhiteSpace(s)) return fallback;
        var t = s.Trim();
        // For example "3.5em" becomes "3.5" and then 3.5, while "12pt" fails to parse and returns
        // the fallback.
        if (t.EndsWith("em", StringComparison.OrdinalIgnoreCase))
            t = t[..^2].Trim();
        // Invariant culture keeps "0.5" from being misread under cultures that use a comma as
        // decimal separator.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
    }
}
