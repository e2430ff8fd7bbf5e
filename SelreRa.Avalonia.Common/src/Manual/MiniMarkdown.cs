using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Collections;
using Avalonia.Controls.Documents;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;

namespace SelreRa.Avalonia.Common.Manual;

/// <summary>The app's *tiny* markdown renderer, used because the handbook prose is authored
/// in Markdown. Supports what the handbook writes —
/// ATX headings, paragraphs, bullet and numbered lists, fenced code, tables, rules, blockquotes
/// ("> **Note:** …" shapes), figures, and inline bold / italic / code / links.
/// Everything renders into the live visual tree, so Raldenix's theme colours apply.
/// Lines that match no other construct become paragraph text.</summary>
public static class MiniMarkdown
{
    static readonly FontFamily Mono = new("Menlo,Consolas,monospace");

    /// <summary>The brushes everything below is drawn with, resolved from the theme's tokens.</summary>
    static IBrush Muted => Tok.Brush("Raldenix.TextDimBrush") ?? Brushes.Transparent;

    static IBrush CodeFg => Tok.Brush("Raldenix.TextPrimaryBrush") ?? Brushes.Transparent;

    static IBrush LinkFg => Tok.Brush("Raldenix.AccentBrush") ?? Brushes.Transparent;

    static IBrush LineBrush => Tok.Brush("Raldenix.BorderBrush") ?? Brushes.Transparent;

    static IBrush CodeBg => Tok.Brush("Raldenix.BgPrimaryBrush") ?? Brushes.Transparent;

    static IBrush HeadBg => Tok.Brush("Raldenix.BgTertiaryBrush") ?? Brushes.Transparent;

    static readonly Regex Figure  = new(@"^!\[(?<alt>[^\]]*)\]\((?<src>[^)\s]+)\)(\{[^}]*\})?$", RegexOptions.Compiled);
    static readonly Regex HorizontalRule = new(@"^\s{0,3}(?:(?:-\s*){3,}|(?:\*\s*){3,}|(?:_\s*){3,})$", RegexOptions.Compiled);
    static readonly Regex CalloutLead = new(@"^\*\*(?<k>Note|Tip|Important|Caution):?\*\*:?\s*", RegexOptions.Compiled);
    static readonly Regex NumberedItem = new(@"^(\d+)\.\s+", RegexOptions.Compiled);
    /// <summary>One alternation, so links, bold, italic and code are found in the same left-to-right
    /// order they appear in the source. `[text](url)`, `**bold**`, `*italic*`, `` `code` ``.</summary>
    static readonly Regex Inline = new(@"\[(?<lt>[^\]]+)\]\((?<lu>[^)]+)\)|\*\*(?<b>.+?)\*\*|\*(?<i>.+?)\*|`(?<c>[^`]+)`", RegexOptions.Compiled);

    // ─── Search highlighting ────────────────────────────────────────────
    // Render can take a search phrase and paint every match in the body with the theme's
    // highlight colour (`Raldenix.SearchHighlightBrush`). Matching is done inside each text run
    // by AddText.

    /// <summary>The phrase to light up by the next Render; null highlights nothing.</summary>
    [ThreadStatic] static string? _mark;

    /// <summary>First control a highlight landed in during the last Render, handed back as
    /// firstMatch so the caller can scroll to it.</summary>
    [ThreadStatic] static Control? _firstHit;

    /// <summary>The block control currently being filled with inlines; the first one a
    /// highlight lands in becomes _firstHit.</summary>
    [ThreadStatic] static Control? _current;

    /// <summary>The base URL any relative image source is joined to —
    /// "avares://MyApp/Assets/Handbook/" for handbook pages.</summary>
    public static string? ImageBase { get; set; }

    /// <summary>Render the handbook prose to a control tree.</summary>
    public static Control Render(string md) => Render(md, null, out _);

    /// <summary>Render `md` with every occurrence of `highlight` painted in the highlight colour.
    /// `firstMatch` receives the control the first occurrence landed in (null when nothing matched),
    /// so a caller can scroll it into view. Not reentrant: MiniMarkdown is the handbook's renderer,
    /// one render at a time, so the (thread-static) highlight state holds for exactly this call.</summary>
    public static Control Render(string md, string? highlight, out Control? firstMatch)
    {
        // A blank or whitespace-only phrase becomes null, so it highlights nothing. Otherwise the
        // phrase is trimmed. That also keeps the needle non-empty, which the search loop in
        // AddText relies on to move forward.
        _mark = string.IsNullOrWhiteSpace(highlight) ? null : highlight.Trim();
        _firstHit = null;
        _current = null;
        try
        {
            var stack = new StackPanel { Spacing = 12 };
            foreach (var b in Blocks(md)) stack.Children.Add(b);
            firstMatch = _firstHit;
            return stack;
        }
        finally
        {
            // The highlight state is thread-static and shared by every helper below, so it is
            // cleared even when rendering throws. Otherwise a later plain Render would still
            // highlight the old phrase.
            _mark = null;
            _firstHit = null;
            _current = null;
        }
    }

    static void AddText(InlineCollection sink, string text, Action<Run>? style = null)
    {
        if (text.Length == 0) return;
        var needle = _mark;
        var pos = 0;
        if (needle is not null)
        {
            int hit;
            // Matching ignores case (ordinal) and never overlaps. In "aaaa" with needle "aa" it
            // paints two runs. Because the needle is never empty, pos always advances and the loop
            // ends.
            while ((hit = text.IndexOf(needle, pos, StringComparison.OrdinalIgnoreCase)) >= 0)
            {
                if (hit > pos) sink.Add(Styled(new Run(text[pos..hit]), style));
                // The highlighted run takes its text from the source string rather than the
                // needle, so it keeps the author's casing.
                var lit = Styled(new Run(text.Substring(hit, needle.Length)), style);
                lit.Background = Tok.Brush("Raldenix.SearchHighlightBrush");
                sink.Add(lit);
                // Only the first match of the whole render is recorded. A match in text that no
                // block has claimed yet (_current still null) is painted but not reported.
                if (_firstHit is null && _current is not null) _firstHit = _current;
                pos = hit + needle.Length;
            }
        }
        if (pos < text.Length) sink.Add(Styled(new Run(text[pos..]), style));
    }

    static Run Styled(Run r, Action<Run>? style) { style?.Invoke(r); return r; }

    static IEnumerable<Control> Blocks(string md)
    {
        // Carriage returns are removed so CRLF and LF input split into the same lines.
        var lines = md.Replace("\r", "").Split('\n');
        var outp = new List<Control>();
        var para = new List<string>();
        var items = new List<(string Num, string Text)>();
        // Consecutive paragraph lines are joined with single spaces, so a soft line break in the
        // source never becomes a visual break.
        void FlushPara() { if (para.Count > 0) { outp.Add(Paragraph(string.Join(" ", para).Trim())); para.Clear(); } }
        void FlushBul()
        {
            if (items.Count == 0) return;
            var panel = new StackPanel { Spacing = 4, Margin = new Thickness(4, 0, 0, 0) };
            foreach (var it in items)
            {
                var line = new DockPanel { LastChildFill = true };
                var num = new TextBlock { Text = it.Num, Opacity = 0.55, FontSize = Tok.Size("Raldenix.FontSizeBody"),
                    MinWidth = 15, TextAlignment = TextAlignment.Right, Margin = new Thickness(0, 0, 8, 0),
                    VerticalAlignment = VerticalAlignment.Top };
                DockPanel.SetDock(num, Dock.Left);
                line.Children.Add(num);
                var body = Body();
                AddInlines(body.Inlines, it.Text);
                line.Children.Add(body);
                panel.Children.Add(line);
            }
            items.Clear();
            outp.Add(panel);
        }

        for (var i = 0; i < lines.Length; i++)
        {
            var raw = lines[i].TrimEnd();

            // Fenced code ``` … ``` — taken whole, not split into lines for the sink (one block).
            if (raw.TrimStart().StartsWith("```"))
            {
                FlushBul(); FlushPara();
                var code = new List<string>();
                i++;
                // The fence is the line that starts (after indentation) with backticks — the same
                // test the opener uses above. An inner line that merely CONTAINS "```" ends nothing.
                while (i < lines.Length && !lines[i].TrimStart().StartsWith("```")) code.Add(lines[i++]);
                outp.Add(CodeBlock(string.Join("\n", code)));
                continue;
            }

            // Tables: need the header + a separator row + cells.
            if (IsTableRow(raw) && i + 1 < lines.Length && IsTableSeparator(lines[i + 1]))
            {
                FlushBul(); FlushPara();
                var rows = new List<string> { raw, lines[i + 1].TrimEnd() };
                i++;
                // i is left on the last table row, so the for-loop resumes on the first line after
                // the table.
                for (var j = i + 1; j < lines.Length && IsTableRow(lines[j].TrimEnd()); j++) { rows.Add(lines[j].TrimEnd()); i = j; }
                outp.Add(Table(rows));
                continue;
            }

            if (raw.Length == 0) { FlushBul(); FlushPara(); continue; }

            // A figure: ![alt](src)
            var fig = Figure.Match(raw.Trim());
            if (fig.Success)
            {
                FlushBul(); FlushPara();
                outp.Add(FigureBlock(fig.Groups["src"].Value, fig.Groups["alt"].Value));
                continue;
            }

            // A callout: > **Note:** …
            if (raw.StartsWith(">"))
            {
                FlushBul(); FlushPara();
                var q = new List<string>();
                while (i < lines.Length && lines[i].TrimEnd().StartsWith(">")) { q.Add(lines[i].TrimEnd().TrimStart('>').Trim()); i++; }
                // The inner loop stops one line past the quote. Stepping back makes the for-loop's
                // i++ land on that line instead of skipping it. Consecutive '>' lines merge into
                // one callout.
                i--;
                outp.Add(Callout(string.Join(" ", q).Trim()));
                continue;
            }

            // Horizontal rule: ---, ***, and ___ are equivalent. Check before the dash list branch,
            // so a rule never becomes an empty bullet.
            if (HorizontalRule.IsMatch(raw))
            {
                FlushBul(); FlushPara();
                outp.Add(Rule());
                continue;
            }

            // Headings.
            if (raw.StartsWith("### ")) { FlushBul(); FlushPara(); outp.Add(Heading(raw[4..], Tok.Size("Raldenix.FontSizeBody"))); continue; }
            if (raw.StartsWith("## ")) { FlushBul(); FlushPara(); outp.Add(Heading(raw[3..], Tok.Size("Raldenix.FontSizeSection"))); continue; }
            if (raw.StartsWith("# ")) { FlushBul(); FlushPara(); outp.Add(Heading(raw[2..], Tok.Size("Raldenix.FontSizeTitle"))); continue; }

            // Lists: unordered `- ` / `* `, ordered `N. `.
            if (raw.StartsWith("- ") || raw.StartsWith("* ")) { FlushPara(); items.Add(("•", raw[2..])); continue; }
            var ned = NumberedItem.Match(raw);
            if (ned.Success) { FlushPara(); items.Add((ned.Groups[1].Value + ".", raw[ned.Length..])); continue; }

            // A wrapped list item: a following line indented under an open bullet continues
            // that bullet instead of falling out of it into the paragraph stream.
            if (items.Count > 0 && (raw.StartsWith("  ") || raw.StartsWith("\t")))
            {
                var last = items[items.Count - 1];
                items[items.Count - 1] = (last.Num, last.Text + " " + raw.Trim());
                continue;
            }

            // A plain line closes any open list before it joins the paragraph. Without this, list
            // items and prose would render out of source order.
            FlushBul();
            para.Add(raw);
        }
        FlushBul(); FlushPara();
        return outp;
    }

    // ---- blocks ----

    static bool IsTableRow(string s)
    {
        s = s.Trim();
        return s.StartsWith("|") && s.Contains('|');
    }
    static bool IsTableSeparator(string s)
    {
        s = s.Trim();
        // Every separator cell needs at least two dashes, with optional alignment colons that are
        // not used. The row must begin and end with a pipe.
        return s.StartsWith("|") && Regex.IsMatch(s, @"^\|(\s*:?-{2,}:?\s*\|)+$");
    }
    static string[] Cells(string row)
    {
        var t = row.Trim();
        if (t.StartsWith("|")) t = t[1..];
        if (t.EndsWith("|")) t = t[..^1];
        return t.Split('|').Select(c => c.Trim()).ToArray();
    }

    static Control Table(List<string> rows)
    {
        var header = Cells(rows[0]);
        // The header fixes the column count. Extra cells in later rows are dropped, and short rows
        // are padded with empty cells by AddRow.
        var cols = header.Length;
        var data = new List<string[]> { header };
        // These parsed rows only size the columns. AddRow parses the body rows again.
        for (var r = 2; r < rows.Count; r++) data.Add(Cells(rows[r])); // skip separator (row 1)

        var grid = new Grid();
        for (var c = 0; c < cols; c++)
        {
            var maxLen = 0;
            foreach (var line in data)
                if (c < line.Length) maxLen = Math.Max(maxLen, line[c].Length);
            // Long columns share the spare width in proportion to the square root of their longest
            // cell, which damps wide ones. Cells of 16 and 64 characters get 4* and 8*. Columns of
            // 8 characters or fewer size to their content.
            grid.ColumnDefinitions.Add(maxLen > 8
                ? new ColumnDefinition(new GridLength(Math.Sqrt(maxLen), GridUnitType.Star)) { MinWidth = 78 }
                : new ColumnDefinition(GridLength.Auto) { MinWidth = 44 });
        }

        var row = 0;
        void AddRow(string[] cells, bool head)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            for (var c = 0; c < cols; c++)
            {
                var tb = new TextBlock
                {
                    FontSize = Tok.Size("Raldenix.FontSizeBody"),
                    TextWrapping = TextWrapping.Wrap,
                    Padding = new Thickness(8, 4),
                    FontWeight = head ? FontWeight.SemiBold : FontWeight.Normal,
                    Foreground = Muted,
                };
                _current = tb;
                AddInlines(tb.Inlines, c < cells.Length ? cells[c] : "");
                var cell = new Border
                {
                    BorderBrush = LineBrush, BorderThickness = new Thickness(0, 0, 1, 1),
                    Background = head ? (IBrush)HeadBg : null,
                    Child = tb,
                };
                Grid.SetRow(cell, row); Grid.SetColumn(cell, c);
                grid.Children.Add(cell);
            }
            row++;
        }
        AddRow(header, true);
        for (var i = 2; i < rows.Count; i++) AddRow(Cells(rows[i]), false);

        return new Border { Margin = new Thickness(0), BorderBrush = LineBrush, BorderThickness = new Thickness(1, 1, 0, 0), CornerRadius = Tok.Radius("Raldenix.RadiusSm"), HorizontalAlignment = HorizontalAlignment.Left, Child = grid };
    }

    static Control CodeBlock(string code)
    {
        var t = new SelectableTextBlock { FontFamily = Mono, FontSize = Tok.Size("Raldenix.FontSizeBody"), Foreground = CodeFg, TextWrapping = TextWrapping.NoWrap };
        var host = new Border { Background = CodeBg, CornerRadius = Tok.Radius("Raldenix.RadiusSm"), Padding = new Thickness(12, 8), Margin = new Thickness(0), Child = t };
        // The host becomes the current block before its text is added, so a match inside code
        // reports this block as firstMatch.
        _current = host;
        t.Inlines ??= new InlineCollection();
        AddText(t.Inlines, code);
        return host;
    }

    static Control Heading(string text, double size)
    {
        // Larger headings (17 and up) get less top margin than the body-size "###" heading.
        var tb = new TextBlock { FontSize = size, FontWeight = FontWeight.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, size >= 17 ? 4 : 8, 0, 0), LineHeight = size + 6 };
        _current = tb;
        AddInlines(tb.Inlines, text);
        return tb;
    }

    static Control Rule()
    {
        var rule = new Border { Height = 1, Margin = new Thickness(0, 8, 0, 8), HorizontalAlignment = HorizontalAlignment.Stretch };
        // Bound as a resource observable rather than read once, so the rule follows a theme
        // switch. Callout does the same for its border and background.
        rule.Bind(Border.BackgroundProperty, rule.GetResourceObservable("Raldenix.BorderSubtleBrush"));
        return rule;
    }

    /// <summary>Figures are captioned pictures. Image sources resolve relative to the page via
    /// ImageBase (set by the host to the handbook's asset base URI); an unresolvable source shows
    /// the caption alone rather than failing.</summary>
    static Control FigureBlock(string src, string caption)
    {
        var col = new StackPanel { Spacing = 8, Margin = new Thickness(0, 8, 0, 12) };
        try
        {
            var baseUri = ImageBase;
            if (!string.IsNullOrEmpty(baseUri))
            {
                var uri = new Uri(baseUri + src.TrimStart('/'));
                using var stream = AssetLoader.Open(uri);
                var bmp = new global::Avalonia.Media.Imaging.Bitmap(stream);
                // MaxWidth is capped at the bitmap's own width, so Uniform stretch can shrink the
                // image but never enlarge it.
                var border = new Border { BorderThickness = new Thickness(1), CornerRadius = Tok.Radius("Raldenix.RadiusSm"), ClipToBounds = true, HorizontalAlignment = HorizontalAlignment.Left, MaxWidth = bmp.Size.Width, Child = new global::Avalonia.Controls.Image { Source = bmp, Stretch = global::Avalonia.Media.Stretch.Uniform } };
                var borderBrush = Tok.Brush("Raldenix.BorderBrush");
                if (borderBrush is not null) border.BorderBrush = borderBrush;
                col.Children.Add(border);
            }
        }
        catch { /* missing/unreadable image: caption only */ }
        // With an empty alt text and no loadable image, the figure is an empty panel.
        if (caption.Length > 0)
        {
            var cap = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = Tok.Size("Raldenix.FontSizeSmall"), FontStyle = FontStyle.Italic, Foreground = Muted };
            _current = cap;
            AddInlines(cap.Inlines, caption);
            col.Children.Add(cap);
        }
        return col;
    }


    static Control Callout(string text)
    {
        // The lead is optional. Without it, m.Length is 0, the slice below keeps the whole text,
        // and the accent falls back to the border brush.
        var m = CalloutLead.Match(text); string? kind = m.Success ? m.Groups["k"].Value : null;
        var accent = kind switch { "Tip" => "Raldenix.OkBrush", "Important" or "Caution" => "Raldenix.WarnBrush", "Note" => "Raldenix.InfoBrush", _ => "Raldenix.BorderBrush" };
        var tb = Body();
        // The kind label is added as a plain run, not through AddText, so the search phrase is
        // never highlighted inside it.
        if (kind is not null) tb.Inlines!.Add(new Run(kind.ToUpperInvariant() + "   ") { FontWeight = FontWeight.SemiBold, FontSize = Tok.Size("Raldenix.FontSizeSmall"), Foreground = Tok.Brush(accent) });
        // The bold "**Note:**" lead is removed so it is not rendered again after the label.
        text = text[m.Length..];
        AddInlines(tb.Inlines, text);
        var box = new Border { BorderThickness = new Thickness(3, 0, 0, 0), Padding = new Thickness(12, 8), Margin = new Thickness(0), CornerRadius = Tok.Radius("Raldenix.RadiusSm"), Child = tb };
        box.Bind(Border.BorderBrushProperty, box.GetResourceObservable(accent));
        box.Bind(Border.BackgroundProperty, box.GetResourceObservable("Raldenix.BgSecondaryBrush"));
        return box;
    }

    /// <summary>A body-prose TextBlock; it becomes the current block, so a highlight landing
    /// in its text can be reported as the first match.</summary>
    static TextBlock Body()
    {
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, LineHeight = 20, FontSize = Tok.Size("Raldenix.FontSizeBody"), Foreground = Muted };
        _current = tb;
        return tb;
    }

    static Control Paragraph(string text)
    {
        var tb = Body();
        AddInlines(tb.Inlines, text);
        return tb;
    }

    static void AddInlines(InlineCollection sink, string text)
    {
        var pos = 0;
        foreach (Match m in Inline.Matches(text))
        {
            if (m.Index > pos) AddText(sink, text[pos..m.Index]);
            // Group text is added as plain runs. Markup nested inside bold, italic or code is not
            // parsed further.
            if (m.Groups["b"].Success) AddText(sink, m.Groups["b"].Value, r => r.FontWeight = FontWeight.SemiBold);
            else if (m.Groups["i"].Success) AddText(sink, m.Groups["i"].Value, r => r.FontStyle = FontStyle.Italic);
            else if (m.Groups["c"].Success) AddText(sink, m.Groups["c"].Value, r => { r.FontFamily = Mono; r.Foreground = CodeFg; });
            else if (m.Groups["lt"].Success)
            {
                var url = m.Groups["lu"].Value;
                // Link text goes into its own TextBlock instead of through AddText, so it is never
                // highlighted or reported as a match.
                var link = new TextBlock { Text = m.Groups["lt"].Value, Foreground = LinkFg, Cursor = new global::Avalonia.Input.Cursor(global::Avalonia.Input.StandardCursorType.Hand), TextDecorations = TextDecorations.Underline };
                ToolTip.SetTip(link, url);
                // Only absolute URLs are launched; anything else just shows as the tooltip. The
                // press is marked handled either way, so selection or parent handlers do not react
                // to the click.
                link.PointerPressed += (s2, e2) => { if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) TopLevel.GetTopLevel(s2 as Visual)?.Launcher.LaunchUriAsync(uri); e2.Handled = true; };
                sink.Add(new InlineUIContainer(link));
            }
            pos = m.Index + m.Length;
        }
        if (pos < text.Length) AddText(sink, text[pos..]);
    }
}
