namespace SelreRa.Core.QC;

/// <summary>
/// Named starting sets of the signal-legality thresholds (DevTasks/signal-level-customization.md).
/// Each one is a real public-standard position, kept as values rather than prose so a preset
/// actually changes the analysis: EBU R 103 v3.0 website clipping 1%, the R 103 Table 6c strict
/// limits for graded material, R 103 section 2.5's permissive camera-clipper posture for live,
/// and the ITU-R BT.2100 HDR peak reject. Area and HDR-reject are the two numbers that differ
/// between standards; the rest are presentation.
/// </summary>
public sealed record SignalPreset(string Id, string Label, string Tip, double AreaPct, double HdrRejectPct);

/// <summary>
/// Order matters where two presets share the same area and reject pair, because lookups and
/// MatchingPreset return the first hit. Here every pair is distinct, so each preset is reachable.
/// </summary>
public static class SignalPresets
{
	public static readonly IReadOnlyList<SignalPreset> All = new SignalPreset[]
	{
		// The same defaults the product has always shipped (EBU R 103 v3.0, 1% website clipping).
		new("default", "Default", "EBU R 103 v3.0: 1% area gate, no HDR reject. The canonical broadcast-streaming baseline.", 0.01, 0.0),
		// Graded material: every excursion over the limits, so a 0% area gate (DevTasks' own wording).
		new("strict-graded", "Strict (graded)", "EBU R 103 section 2.5: 'For pre-produced and colour graded material, the nominal limits contained in this document should be followed closely.' 0% area gate: every excursion flagged.", 0.0, 0.0),
		// Live: R 103 section 2.5 says camera clippers should sit at the preferred range, so transient excursions are expected.
		new("permissive-live", "Permissive (live)", "EBU R 103 section 2.5: 'camera clippers should be set to Preferred Range limits.' 5% area gate: transient excursions expected in live programming.", 0.05, 0.0),
		// HDR: the default 1% area gate plus a small HDR reject so a few hot pixels do not set the peak.
		new("hdr-bt2100", "HDR (BT.2100)", "ITU-R BT.2100 NOTE 9b: the default 1% area gate plus a 1% HDR peak reject, so isolated bright pixels do not set the peak.", 0.01, 0.01),
	};

	/// <summary>
	/// Ordinal, case-sensitive match on Id. An unknown, empty or differently cased id returns null
	/// rather than a fallback preset.
	/// </summary>
	public static SignalPreset? ById(string id)
	{
		foreach (var p in All) if (p.Id == id) return p;
		return null;
	}
}
