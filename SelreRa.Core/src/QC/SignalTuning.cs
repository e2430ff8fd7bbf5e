using System.Globalization;

namespace SelreRa.Core.QC;

/// <summary>
/// The signal-legality thresholds the operator can tune after the run, exactly the way the
/// outlier/correction threshold and the comparison alignment already are (DevTasks/
/// signal-level-customization.md). Every field is a field that already exists on
/// AnalysisOptions: <see cref="Apply"/> maps these straight onto it, so these are not a
/// second implementation and they cannot drift from the CLI/profile path.
///
/// What this is for, in the operator's words: the standard out there is not one number, so
/// a chain set up for one standard reads nothing but alarms under another. Flipping a toggle
/// off and re-running is a full analysis (minutes on a real archive delivery); sweeping
/// thresholds has to be re-drivable live, against the frame summaries the analysis already
/// kept, which is what DerivedSignal is.
/// </summary>
public sealed record SignalTuning(
	// Which indicators count. Off ones still appear in the report with their own plain note.
	bool Brng,
	bool LumaSuperblack,
	bool LumaSuperwhite,
	bool ChromaIllegal,
	bool RgbIllegal,
	// The three whole-frame headline overrides the EBU R 103 sheet booklet adds on top:
	// the data already arrives per frame, and "Clipped" is a harder screen than "Illegal"
	// (which tolerates up to 100% clipped, R 103 Table 6a), flagged and reported on its own.
	// New fields default enabled so currently-defaulted profiles behave the same.
	bool LumaSuperblackClipped,
	bool LumaSuperwhiteClipped,
	bool ChromaIllegalClipped,
	bool RgbIllegalClipped,
	// The level and the size of allowed excursion: what used to be render-time numbers, turned
	// into user-adjustable settings. Same values the render used to stamp in, so shipped
	// behavior is unchanged until the operator moves them.
	double AreaPct,
	double HdrRejectPct,
	string Metric)
{
	// Caps on the free-form controls: above these a reading stops meaning what the
	// release-gate words say it means, so the UI makes them unreachable.
	public const double AreaMax = 1.0;

	/// <summary>
	/// Both caps are fractions, not percents: 1.0 is the whole frame, and 0.1 limits the HDR reject
	/// to a tenth of the pixels.
	/// </summary>
	public const double HdrRejectMax = 0.1;

	// "auto" is the analyzer's classification per priority-scope frame; the other two override
	// it for every frame, which is what re-comparing one delivery under two standard generations
	// means. Anything else is invalid.
	public static readonly string[] Metrics = ["auto", "luma", "maxrgb"];

	/// <summary>Exactly what the analysis ran with, so nothing to re-derive is a true no-op.</summary>
	public static SignalTuning Default => new(
		true, true, true, true, true, true, true, true, true,
		0.01, 0.0, "auto");

	/// <summary>
	/// A preset fixes only the two numbers. Toggles and metric come from Default, so every
	/// indicator is enabled and the metric is "auto" whatever was set before.
	/// </summary>
	public static SignalTuning From(SignalPreset p) => Default with { AreaPct = p.AreaPct, HdrRejectPct = p.HdrRejectPct };

	/// <summary>
	/// Clamp free-form numbers into range and fall back to "auto" for a bad metric, so the value
	/// handed to the analyzer, the recorded profile vocabulary, and the report render all agree.
	/// </summary>
	public SignalTuning Clamped() => this with
	{
		AreaPct = Math.Round(Math.Clamp(AreaPct, 0.0, AreaMax), 4),
		HdrRejectPct = Math.Round(Math.Clamp(HdrRejectPct, 0.0, HdrRejectMax), 4),
		Metric = Array.IndexOf(Metrics, Metric) >= 0 ? Metric : "auto",
	};

	/// <summary>The named standard these match, or null when the operator moved a number.</summary>
	public SignalPreset? MatchingPreset()
	{
		// The tolerance absorbs floating-point noise from text round-trips. For example, 0.01
		// parsed back from "0.01" still matches "default" and "hdr-bt2100" only by reject. When
		// two presets share an area, the reject value decides, and the first match in list order
		// wins.
		foreach (var p in SignalPresets.All)
			if (Math.Abs(AreaPct - p.AreaPct) < 1e-9 && Math.Abs(HdrRejectPct - p.HdrRejectPct) < 1e-9) return p;
		return null;
	}

	/// <summary>
	/// This scans the preset list on every read. Any area or reject outside the four preset pairs
	/// counts as custom, even if the toggles or metric are unchanged.
	/// </summary>
	public bool IsCustom => MatchingPreset() == null;

	/// <summary>
	/// Stamp these onto an options object for a re-analysis (or a profile save). MaxOutliers and
	/// CorrectionThresholdFrames are deliberately untouched: they already have their own control.
	/// </summary>
	public AnalysisOptions Apply(AnalysisOptions o) => o with
	{
		SignalBrngEnabled = Brng,
		SignalLumaSuperblackEnabled = LumaSuperblack,
		SignalLumaSuperwhiteEnabled = LumaSuperwhite,
		SignalChromaIllegalEnabled = ChromaIllegal,
		SignalRgbIllegalEnabled = RgbIllegal,
		SignalLumaSuperblackClippedEnabled = LumaSuperblackClipped,
		SignalLumaSuperwhiteClippedEnabled = LumaSuperwhiteClipped,
		SignalChromaIllegalClippedEnabled = ChromaIllegalClipped,
		SignalRgbIllegalClippedEnabled = RgbIllegalClipped,
		LumaPeakAreaPct = AreaPct,
		HdrPeakRejectPct = HdrRejectPct,
		HdrMeasurementMode = Metric,
	};

	// Round-trippable as plain text, so a supervised run's request file can carry the operator's
	// settings across the process boundary (DevTasks/supervisor-process-boundary.md P1): 9 flags
	// then area, reject, metric. Not JSON so PowerShell scalars hand it over verbatim.
	public string Serialize() =>
		string.Join(",", new[] { Brng, LumaSuperblack, LumaSuperwhite, ChromaIllegal, RgbIllegal, LumaSuperblackClipped, LumaSuperwhiteClipped, ChromaIllegalClipped, RgbIllegalClipped }.Select(b => b ? "1" : "0"))
		+ "," + AreaPct.ToString("0.####", CultureInfo.InvariantCulture)
		+ "," + HdrRejectPct.ToString("0.####", CultureInfo.InvariantCulture)
		+ "," + Metric;

	/// <summary>
	/// Exactly 9 bool flags, both numbers, then metric (12 fields). Parsed with the same count
	/// discipline as the RATE/ASPECT/FIELDORDER wire fields elsewhere (supervisor-process-boundary.md P1).
	/// </summary>
	public static SignalTuning? TryParse(string? s)
	{
		// Null, empty or whitespace input means no tuning was sent. The caller gets null, not
		// Default.
		if (string.IsNullOrWhiteSpace(s)) return null;
		var p = s.Split(',');
		// This captures p, but it is only called after the length check, so indexes 0 to 8 are
		// always in range. Only the exact text "1" is true. "0", "true" or anything else reads as
		// false without failing the parse.
		bool B(int i) => p[i] == "1";
		// A comma inside the metric would add fields and be rejected here. Serialize never writes
		// one for the three valid metrics.
		if (p.Length != 12) return null;
		var inv = CultureInfo.InvariantCulture;
		// Invariant culture matches Serialize, so "0.05" parses the same under any locale. A value
		// like "1e-3" is accepted through NumberStyles.Float.
		if (!double.TryParse(p[9], NumberStyles.Float, inv, out var a) || !double.TryParse(p[10], NumberStyles.Float, inv, out var h)) return null;
		// Out-of-range numbers and unknown metrics are repaired, not rejected. "2" becomes 1.0 and
		// "xyz" becomes "auto", so only field count, flags structure and unparseable numbers fail
		// the parse.
		return new SignalTuning(B(0), B(1), B(2), B(3), B(4), B(5), B(6), B(7), B(8), a, h, p[11]).Clamped();
	}
}
