using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using SelreRa.Core.Audio;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.DCP
{
    /// <summary>The accessibility rows of a report: for each track, what the composition carries,
    /// what the asset name promises, and whether the two agree; plus the loudness standard that
    /// applies to the composition.</summary>
    public sealed record ReportAccessibility(
        IReadOnlyList<AccessibilityRow> Rows,
        LoudnessStandardRow Loudness)
    {
        /// <summary>The per-track checks. Carriage comes from what is in the package: the CPL's
        /// timed text tracks (closed and open captions), and the ledger's measurement of the
        /// audio channels (HI/VI). Nothing is read from the audio beyond what the ledger already
        /// did; a composition that was not measured simply has no level to report.</summary>
        public static ReportAccessibility For(DcpMetadata meta, ReportLoudness loudness, ReportTimedText? timedText)
        {
            // A null metadata yields a null report instead of an exception; callers must check for
            // it.
            if (meta is null) return null!;
            var codes = NameCodes(meta);
            var timedTextTracks = TimedTextLabels(meta.TimedTextSummary);
            var rows = new List<AccessibilityRow>
            {
                Captions(meta, "Closed captions", TimedTextKind.ClosedCaption, "CC",
                    timedTextTracks, codes.Caption == "CCAP" || codes.AudioCaption == "CCAP" ? "CCAP" : null,
                    timedText),
                Captions(meta, "Open captions", TimedTextKind.OpenCaption, "OC", timedTextTracks,
                    codes.Caption is "OCAP" or "OPNCAP" ? codes.Caption
                        : codes.AudioCaption is "OCAP" or "OPNCAP" ? codes.AudioCaption : null,
                    timedText),
                Narration("Hearing impaired (HI)", "HI", codes.Hi ? "HI" : null, 7, loudness),
                Narration("Visually impaired narration (VI-N)", "VI-N", codes.Vi ? "VI" : null, 8, loudness),
            };
            return new ReportAccessibility(rows, LoudnessStandard(meta, loudness));
        }

        /// <summary>The exhibition codes in the name: the Caption subfield (CCAP, OCAP, or
        /// OPNCAP), the caption code of the Audio configuration field, and whether the
        /// Hearing impaired and Vision impaired subfields are present.</summary>
        private static Codes NameCodes(DcpMetadata meta)
        {
            string caption = "", audioCaption = "";
            bool hi = false, vi = false;
            // With no parsed name, every code stays empty or false, so each row reads as not
            // promised by the name.
            foreach (var f in meta.Isdcf?.AllFields ?? new List<IsdcfField>())
            {
                if (f.Subfields is null) continue;
                if (f.Subfields.TryGetValue("Caption", out var s) && !string.IsNullOrEmpty(s))
                    caption = s;
                if (f.Subfields.TryGetValue("AudioFieldCaption", out var a) && !string.IsNullOrEmpty(a))
                    audioCaption = a;
                // HI and VI count as present by key alone, even with an empty value.
                if (f.Subfields.ContainsKey("HearingImpaired")) hi = true;
                if (f.Subfields.ContainsKey("VisionImpaired")) vi = true;
            }
            return new Codes(caption, audioCaption, hi, vi);
        }

        /// <summary>A report's Timed text line, split back into its "Label (lang)" pieces
        /// (they are joined with ", "); "None" is dropped.</summary>
        internal static IReadOnlyList<string> TimedTextLabels(string? summary) =>
            (summary ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(p => !p.Equals("None", StringComparison.OrdinalIgnoreCase)).ToList();

        /// <summary>A captions row. Carriage of a caption track is the CPL's own caption track;
        /// the name's code must agree with it. With no open-caption track, a subtitle track is
        /// reported as an advisory, since it is projected on screen as open captions are.</summary>
        private static AccessibilityRow Captions(DcpMetadata meta, string track, TimedTextKind kind,
            string prefix,
            IReadOnlyList<string> tt, string? nameCode, ReportTimedText? timedText)
        {
            // Matching is ordinal and needs the space and opening parenthesis, so "CC (en)"
            // matches the prefix "CC" but "CCAP" or "cc (en)" does not.
            var matching = tt.Where(p => p.StartsWith(prefix + " (", StringComparison.Ordinal)).ToList();
            string said = nameCode is not null ? $"The name says {nameCode}" : $"The name does not say {(kind is TimedTextKind.ClosedCaption ? "CCAP" : "OCAP")}";
            if (matching.Count == 0)
            {
                var subs = tt.Where(p => p.StartsWith("Subs (", StringComparison.Ordinal)).ToList();
                if (nameCode is null)
                    return new AccessibilityRow(track, AccessState.NotCarried, "Not carried", "No",
                        said, $"No {(kind is TimedTextKind.ClosedCaption ? "closed" : "open")}-caption track in the CPL");
                // The subtitle advisory applies only when the name promises open captions; with no
                // code the row is simply not carried.
                if (kind is TimedTextKind.OpenCaption && subs.Count > 0)
                    return new AccessibilityRow(track, AccessState.Advisory, "Carried as subtitles",
                        $"As a subtitle track ({string.Join(", ", subs)})",
                        said, "No open-caption track; the CPL's subtitle track is projected on screen, as open captions are");
                return new AccessibilityRow(track, AccessState.Mismatch, "Missing", "No",
                    said, $"The name says {nameCode}, but the CPL has no {(kind is TimedTextKind.ClosedCaption ? "closed" : "open")}-caption track " +
                    $"({(tt.Count == 0 ? "no timed text" : string.Join(", ", tt))})");
            }
            // The label prefix and its parentheses are stripped, so "CC (en)" becomes "en" and the
            // row reads "Yes, en".
            string carries = $"Yes, {string.Join(", ", matching.Select(p => p[prefix.Length..].Trim().Trim('(', ')')))}";
            string what = $"The CPL's {(kind is TimedTextKind.ClosedCaption ? "closed" : "open")}-caption track; {Lower(said)}";
            string cues;
            bool wasLoaded = false, anyEmpty = false;
            if (timedText is null)
                cues = "Cues not counted (the timed text was not loaded)";
            else if (meta.CplCount > 1)
                cues = $"Cues not counted (the package holds {meta.CplCount} compositions and its tracks " +
                    "are not matched to one)";
            else
            {
                var loaded = timedText.Tracks.Where(t => t.Kind == kind).ToList();
                int total = loaded.Sum(t => t.Cues);
                wasLoaded = loaded.Count > 0;
                // A track counts as empty only when it loaded and all its tracks of this kind
                // together hold zero cues; an unloaded track is not called empty.
                anyEmpty = wasLoaded && total == 0;
                cues = !wasLoaded ? "Cues not counted (the track did not load)"
                    : total == 0 ? "No cues: the track is empty"
                    : $"{total} cue{(total == 1 ? "" : "s")} in {loaded.Count} track{(loaded.Count == 1 ? "" : "s")}";
            }
            // An empty track is a mismatch whatever the name says, so this check comes before the
            // name-code checks.
            if (anyEmpty) return new AccessibilityRow(track, AccessState.Mismatch, "Empty", carries, what, cues);
            if (nameCode is null)
                return new AccessibilityRow(track, AccessState.Advisory, "Carried; not in the name", carries, what,
                    cues + $". Add -{(kind is TimedTextKind.ClosedCaption ? "CCAP" : "OCAP")} to the end of the name's Language field");
            // A carried track whose cues could not be counted is still a mismatch, even when the
            // name agrees.
            return new AccessibilityRow(track, wasLoaded ? AccessState.Carried : AccessState.Mismatch,
                wasLoaded ? "Carried" : "Carried; cues not counted", carries, what, cues);
        }

        /// <summary>An audio-description or HI row, grounded in the channel roles and levels the
        /// ledger measured. A channel labeled for the role is matched first; otherwise an
        /// ambiguous unlabeled channel at the name's channel position cannot be told apart.
        /// Digital silence on a declared channel, or one the name promises, is a mismatch;
        /// silence on a channel that is the role by position only is no track at all.</summary>
        private static AccessibilityRow Narration(string track, string role, string? nameCode, int isdcfChannel,
            ReportLoudness loudness)
        {
            string said = nameCode is not null ? $"The name says {nameCode}" : $"The name does not say {(role == "HI" ? "HI" : "VI")}";
            var analysis = loudness?.Analysis;
            if (analysis is null)
                return new AccessibilityRow(track, AccessState.NotChecked, "Not read", "Not read", said,
                    "The audio was not analyzed, so its channels were not read (Metadata tab, Analyze audio)");
            var roles = analysis.ChannelRoles;
            if (roles is null || roles.Count == 0)
                return new AccessibilityRow(track, AccessState.NotChecked, "Not read", "Not read", said,
                    "This measurement did not keep its channel labels; analyze the audio again to read them");
            // Only a channel already classed as accessibility with the same label counts; the
            // label comparison ignores case.
            var found = roles.FirstOrDefault(r => r.Kind == ChannelKind.Accessibility
                && string.Equals(r.Label, role, StringComparison.OrdinalIgnoreCase));
            if (found is null)
            {
                // The fallback matches the channel the name convention assigns to the role (7 for
                // HI, 8 for VI-N) and only when its role is ambiguous; an unambiguous channel
                // there is not taken as the role.
                var amb = roles.FirstOrDefault(r => r.Index == isdcfChannel
                    && r.Provenance == ChannelProvenance.Ambiguous);
                if (amb is not null)
                    return new AccessibilityRow(track, AccessState.NotChecked, "Cannot tell", "Unknown",
                        said, $"Channel {isdcfChannel} is unlabeled and may be {string.Join(", ", amb.Candidates ?? new[] { role })} "
                        + "(ISDCF Doc 4 and the 7.1 numberings disagree); label the channels (MCA) to tell");
                return nameCode is not null
                    ? new AccessibilityRow(track, AccessState.Mismatch, "Missing", "No", said,
                        $"The name says {nameCode}, but no channel of the {roles.Count} is {role}")
                    : new AccessibilityRow(track, AccessState.NotCarried, "Not carried", "No", said,
                        $"No {role} channel among the {roles.Count} channels");
            }
            string carriesText = found.Provenance is ChannelProvenance.Mxf
                ? $"Channel {found.Index}, labeled {role} by the file (MCA{(string.IsNullOrWhiteSpace(found.RawLabel) ? "" : " " + found.RawLabel.Trim())})"
                : $"Channel {found.Index} by position (ISDCF Doc 4); the file does not label it";
            string what = carriesText + "; " + Lower(said);
            // Channel indexes are 1-based and the peak array is 0-based, so channel 7 reads
            // ChannelPeakDbfs[6]; an index outside the array gives NaN, reported as not measured.
            int zero = found.Index - 1;
            float peak = zero >= 0 && zero < analysis.ChannelPeakDbfs.Length ? analysis.ChannelPeakDbfs[zero] : float.NaN;
            if (float.IsNaN(peak))
                return new AccessibilityRow(track, AccessState.NotChecked, "Carried; level not read",
                    $"Yes, channel {found.Index}", what, "The channel's level was not measured");
            // Peaks at or below -120 dBFS count as digital silence, the same as negative infinity.
            if (float.IsNegativeInfinity(peak) || peak <= -120f)
            {
                // Silence is a mismatch only when the file labels the channel or the name promises
                // it; a channel that is the role by position alone is reported as no track.
                if (found.Provenance is ChannelProvenance.Mxf || nameCode is not null)
                    return new AccessibilityRow(track, AccessState.Mismatch, "Silent", $"Yes, channel {found.Index}",
                        what, "Digital silence for the whole composition: the channel is declared but carries nothing");
                return new AccessibilityRow(track, AccessState.NotCarried, "Not carried", "No",
                    what,
                    $"Channel {found.Index} is {role} by position only and is digital silence for the whole composition: no {role} track");
            }
            string level = "Sound, peak " + peak.ToString("0.0", CultureInfo.InvariantCulture) + " dBFS";
            // A sounding channel missing from the name is an advisory, checked before the labeling
            // question.
            if (nameCode is null)
                return new AccessibilityRow(track, AccessState.Advisory, "Carried; not in the name", $"Yes, channel {found.Index}",
                    what, level + ". Add " + (role == "HI" ? "HI" : "VI") + " to the name's audio field");
            // A sounding, name-promised channel found by position rather than an MCA label stays
            // an advisory instead of carried.
            if (found.Provenance is not ChannelProvenance.Mxf)
                return new AccessibilityRow(track, AccessState.Advisory, "Carried; unlabeled",
                    $"Yes, channel {found.Index}", what, level);
            return new AccessibilityRow(track, AccessState.Carried, "Carried", $"Yes, channel {found.Index}",
                what, level);
        }

        /// <summary>The cinema loudness limit that applies to the composition's ContentKind, and
        /// the measured Leq(m) verdict against it. A kind no body publishes a limit for gets a
        /// descriptive row with the measured level for reference.</summary>
        private static LoudnessStandardRow LoudnessStandard(DcpMetadata meta, ReportLoudness loudness)
        {
            // The trimmed kind is only for display; the limit lookup and judgment use the raw
            // ContentKind.
            string kind = string.IsNullOrWhiteSpace(meta.ContentKind) ? "not declared" : meta.ContentKind.Trim();
            var limit = LeqMLimits.For(meta.ContentKind);
            var inv = CultureInfo.InvariantCulture;
            if (limit is null)
            {
                var analysis = loudness?.Analysis;
                // Without a limit, a missing measurement says "Not measured" only when no loudness
                // result exists; a result without Leq(m) adds nothing.
                string measured = analysis is null || !analysis.HasLeqM
                    ? (loudness is null ? "Not measured. " : "")
                    : "Leq(m) " + analysis.LeqM.ToString("0.0", inv) + " dB, for reference. ";
                // A composition with no applicable limit is descriptive, not a mismatch or
                // advisory.
                return new LoudnessStandardRow(kind, "None applies", AccessState.NotCarried, "No limit",
                    measured + "No body publishes a cinema loudness limit for "
                    + (!string.IsNullOrEmpty(meta.ContentKind) ? $"ContentKind '{kind}'" : "a composition with no ContentKind")
                    + ": TASA 85 applies to trailers and teasers, SAWA 82 to advertisements (Leq(m), ISO 21727).");
            }
            string standard = limit.Body + " Leq(m) " + limit.MaxDb.ToString("0", inv) + " (" + limit.Applies + ")";
            if (loudness is null)
                return new LoudnessStandardRow(kind, standard, AccessState.NotChecked, "Not measured",
                    $"A {kind} is held to {standard}. The audio was not analyzed, so no verdict is given (Metadata tab, Analyze audio).");
            // A verdict already on the loudness result is preferred; otherwise it is judged here
            // from the analysis against this ContentKind.
            var verdict = loudness.Verdict ?? LeqMLimits.Judge(loudness.Analysis, meta.ContentKind);
            var (state, result) = verdict.State switch
            {
                LeqMVerdictState.Pass => (AccessState.Carried, "Pass"),
                LeqMVerdictState.Fail => (AccessState.Mismatch, "Fail"),
                LeqMVerdictState.Informative => (AccessState.Advisory, "Verdict withheld"),
                _ => (AccessState.NotChecked, "Not available"),
            };
            return new LoudnessStandardRow(kind, standard, state, result, verdict.Text);
        }

        /// <summary>
        /// Lowercases only the first character so "The name says CCAP" can follow a semicolon
        /// mid-sentence; an empty string is returned unchanged.
        /// </summary>
        private static string Lower(string s) =>
            s.Length == 0 ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        /// <summary>The report's CSS class for a row's state.</summary>
        public static string Css(AccessState s) => s switch
        {
            AccessState.Carried => "verified",
            AccessState.Mismatch => "mismatch",
            AccessState.Advisory or AccessState.NotChecked => "advisory",
            _ => "descriptive",
        };

        private sealed record Codes(string Caption, string AudioCaption, bool Hi, bool Vi);
    }
}
