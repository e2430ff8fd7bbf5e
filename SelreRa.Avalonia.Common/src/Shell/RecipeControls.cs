using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Media;
using SelreRa.Core.DCP;

namespace SelreRa.Avalonia.Common.Shell;

/// <summary>
/// The recipe editor: one three-zone block that appears in THREE places (before-ingest defaults, the encode control, and
/// EditPackage), looking identical every time so the context (the ingest reference frame / how long the encode takes)
/// does the work. Preset / Encoder / Quality / Resolution; an ADVISORY that WARNS but never blocks (DESIGN § 12.17); and
/// the Container is shown as a READOUT (it is derived - the Encoder picks .mov / .mp4 - and is never a control; § 12.19).
/// A named PRESET fills the fields; editing a control flips the preset to "Custom".
/// </summary>
public partial class RecipeControls : UserControl
{
    /// <summary>This Mac's encoder roster: VideoToolbox id (BARE argv value) -> human label. Overridden from the probe.</summary>
    private static readonly (string Id, string Label)[] DefaultRoster =
        [("h264_videotoolbox", "H.264 (VideoToolbox)"), ("prores_videotoolbox", "ProRes (VideoToolbox)")];
    private List<(string Id, string Label)> _roster = new(DefaultRoster);

    /// <summary>Resolution halving steps, full first (DESIGN § 12.24): a visible step, not slider thumb travel.</summary>
    private static readonly string[] LowresNames = ["Full", "1/2", "1/4", "1/8", "1/16", "1/32"];
    private static readonly string[] PresetNames = ["Navigate", "Review", "Critical", "Reference", "Custom"];

    private int _lowres; // index into LowresNames; 0 = full
    private int _srcW, _srcH; // the ingest's resolution (when known), to show "1024 x 576"
    private String _encoder = "h264_videotoolbox";
    private Int32 _quality = 55;
    private Int32 _proresProfile = 3; // HQ, the everyday exact-scrub Critical tier
    private Boolean _suppress; // guard the preset/control back-and-forth from re-entering

    /// <summary>Where an encode's progress / problems go (wired to the owner's Timeline console; DESIGN § 14.5, § 12.17).</summary>
    public Action<string>? Log { get; set; }

    public RecipeControls()
    {
        this.InitializeComponent();

        this.PresetCombo.ItemsSource = PresetNames;
        this.ProfileCombo.ItemsSource = new string[]
        {
            EncodeRecipe.ProResProfileName(0), EncodeRecipe.ProResProfileName(1), EncodeRecipe.ProResProfileName(2),
            EncodeRecipe.ProResProfileName(3), EncodeRecipe.ProResProfileName(4), EncodeRecipe.ProResProfileName(5),
        };
        this.LowresCombo.ItemsSource = LowresNames;

        this.RebuildEncoderItems();

        // The initial values are written under the guard so that construction does not count as an
        // edit; "Review" matches the defaults H.264 / 55.
        this._suppress = true;
        this.EncoderCombo.SelectedIndex = Math.Max(0, this.IndexOfEncoder(this._encoder));
        this.QualitySlider.Value = this._quality;
        this.ProfileCombo.SelectedIndex = this._proresProfile;
        this.LowresCombo.SelectedIndex = this._lowres;
        this.PresetCombo.SelectedItem = "Review";
        this._suppress = false;

        this.PresetCombo.SelectionChanged += (_, __) => this.OnPresetChanged();
        this.EncoderCombo.SelectionChanged += (_, __) => this.OnFieldEdited(apply: () =>
            {
                var index = this.EncoderCombo.SelectedIndex;
                if (index >= 0 && index < this._roster.Count)
                {
                    this._encoder = this._roster[index].Id;
                }
            });
        this.QualitySlider.ValueChanged += (_, e) => this.OnFieldEdited(apply: () => this._quality = (Int32)e.NewValue);
        this.ProfileCombo.SelectionChanged += (_, __) => this.OnFieldEdited(apply: () =>
            {
                if (this.ProfileCombo.SelectedIndex >= 0)
                {
                    this._proresProfile = this.ProfileCombo.SelectedIndex;
                }
            });
        this.LowresCombo.SelectionChanged += (_, __) => this.OnFieldEdited(apply: () =>
            {
                if (this.LowresCombo.SelectedIndex >= 0)
                {
                    this._lowres = this.LowresCombo.SelectedIndex;
                }
            });
        // Runs after the handlers are attached, so Changed and the readouts reflect the initial
        // state.
        this.Sync();
    }

    /// <summary>The chosen encode recipe, named for what the Judge FINDS (DESIGN § 12.17/12.21). ProRes writes .mov.</summary>
    public EncodeRecipe CurrentRecipe
    {
        get
        {
            // The container is derived here and in Sync from the same encoder id check: ProRes
            // gives mov, anything else gives mp4.
            var isProRes = this._encoder == "prores_videotoolbox";
            var recipe = new EncodeRecipe(this.CurrentPurpose(), this._encoder, this._quality, isProRes ? "mov" : "mp4");
            // The profile is attached only for ProRes, so an H.264 recipe keeps the default
            // ProResProfile value from EncodeRecipe.
            return isProRes ? recipe with { ProResProfile = this._proresProfile } : recipe;
        }
    }

    /// <summary>
    /// Show only the encoders THIS Mac can reach (DESIGN § 14.3, § 4.15.2 W28): the roster reduced to the ids given
    /// (an unknown id - hdr10 before it has a label - is skipped). An empty or absent set keeps the full roster; a
    /// current pick that left the list falls back to the first encoder. Labels stay in roster order so the
    /// Navigate/Review/Critical/Reference wiring is unchanged.
    /// </summary>
    public void SetReachableEncoders(IReadOnlyList<String>? ids)
    {
        var filtered = new List<(string Id, string Label)>();
        if (ids != null)
        {
            foreach (var entry in DefaultRoster)
            {
                if (ids.Contains(entry.Id))
                {
                    filtered.Add(entry);
                }
            }
        }
        // An id list that is null, empty, or matches no known id keeps the full default roster, so
        // _roster is never empty and _roster[0] below is always valid.
        this._roster = filtered.Count > 0 ? filtered : new List<(String Id, String Label)>(DefaultRoster);
        this.RebuildEncoderItems();
        // If the current encoder is no longer reachable, the first remaining encoder is chosen;
        // the preset combo is not re-matched here, so it can keep its old name until the next
        // edit.
        if (this.IndexOfEncoder(this._encoder) < 0)
        {
            this._encoder = this._roster[0].Id;
        }
        this._suppress = true;
        this.EncoderCombo.SelectedIndex = Math.Max(0, this.IndexOfEncoder(this._encoder));
        this._suppress = false;
        this.Sync();
    }
    /// <summary>The resolution step, 0 = full (a DCINEX subset, so the proxy KDMs cleanly; never affects the Receipt).</summary>
    public Int32 CurrentLowres => this._lowres;

    /// <summary>Show the ingest's resolution and how the step relates (full -> halved); omitted when unknown.</summary>
    public void SetSourceResolution(Int32 width, Int32 height)
    {
        this._srcW = width;
        this._srcH = height;
        this.UpdateLowresReadout();
    }

    /// <summary>Programmatically load a recipe + resolution step (the "From project" action). The preset shows whichever tier matches, else Custom.</summary>
    public void LoadFrom(EncodeRecipe? recipe, Int32 lowres)
    {
        if (recipe != null)
        {
            this._encoder = recipe.Encoder;
            if (this.IndexOfEncoder(this._encoder) < 0)
            {
                this._encoder = this._roster[0].Id;
            }
            this._quality = recipe.Quality;
            // A profile outside 0..5 is ignored and the previous one is kept, since it would index
            // past the six ProfileCombo items; the profile is also taken only for a ProRes recipe.
            if (recipe.Encoder == "prores_videotoolbox" && recipe.ProResProfile >= 0 && recipe.ProResProfile <= 5)
            {
                this._proresProfile = recipe.ProResProfile;
            }
        }
        // Clamped so that LowresCombo and LowresNames are always indexed within 0..5.
        this._lowres = Math.Clamp(lowres, 0, LowresNames.Length - 1);

        this._suppress = true;
        this.EncoderCombo.SelectedIndex = Math.Max(0, this.IndexOfEncoder(this._encoder));
        this.QualitySlider.Value = this._quality;
        this.ProfileCombo.SelectedIndex = this._proresProfile;
        this.LowresCombo.SelectedIndex = this._lowres;
        // The preset is derived from the loaded values instead of taken from recipe.Purpose, so a
        // load that matches no tier shows Custom.
        this.PresetCombo.SelectedItem = this.MatchPresetName();
        this._suppress = false;
        this.Sync();
    }

    /// <summary>A caption for the zone, set by the host ("Before ingest (reference frame)").</summary>
    public String PresetLabel
    {
        get => this.PresetLabelText.Text ?? "";
        set => this.PresetLabelText.Text = value;
    }

    // --- Preset fills the fields (and vice versa) ---

    private void RebuildEncoderItems()
    {
        var labels = new List<String>(this._roster.Count);
        foreach (var entry in this._roster)
        {
            labels.Add(entry.Label);
        }
        this.EncoderCombo.ItemsSource = labels;
    }

    private Int32 IndexOfEncoder(String id)
    {
        for (var index = 0; index < this._roster.Count; index++)
        {
            if (this._roster[index].Id == id)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// When no preset item is selected this falls back to "Custom", which also names the recipe's
    /// purpose.
    /// </summary>
    private String CurrentPurpose() => this.PresetCombo.SelectedItem as String ?? "Custom";

    /// <summary>
    /// Set the FIELDS to a named preset tier (DESIGN § 12.21), named for what the Judge FINDS - not an engine logo
    /// (§ 12.17): Navigate = fast/small H.264; Review = balanced H.264; Critical = exact-scrub ProRes (CFR by
    /// construction); Reference = ProRes 4444 at full resolution, for reading the picture (DESIGN § 4.15.1 Y6-B,
    /// W30). The Container is derived from the Encoder (.mov for ProRes) and is rendered as a readout, not set here.
    /// </summary>
    private void OnPresetChanged()
    {
        if (this._suppress)
        {
            return;
        }
        var chosen = this.PresetCombo.SelectedItem as String ?? "Custom";
        if (chosen == "Custom")
        {
            this.Sync();
            return;
        }
        // Set before any combo is written: each assignment below raises
        // SelectionChanged/ValueChanged, and without the guard OnFieldEdited would re-match the
        // preset mid-fill and could flip it to Custom before every field is set.
        this._suppress = true;
        switch (chosen)
        {
            case "Navigate":
                this._encoder = "h264_videotoolbox";
                this._quality = 40;
                break;
            case "Review":
                this._encoder = "h264_videotoolbox";
                this._quality = 55;
                break;
            // Critical and Reference set only the ProRes profile and leave _quality as it was; the
            // quality value is still carried in the recipe but its row is hidden while ProRes is
            // chosen.
            case "Critical":
                this._encoder = "prores_videotoolbox";
                this._proresProfile = 3; // HQ: dense all-intra, the exact-scrub proxy
                break;
            case "Reference":
                this._encoder = "prores_videotoolbox";
                this._proresProfile = 4; // 4444: full color resolution at 12 bits; full-resolution review, for judging pictures
                this._lowres = 0;
                break;
        }
        if (this.IndexOfEncoder(this._encoder) < 0)
        {
            this._encoder = this._roster[0].Id;
            this.PresetCombo.SelectedItem = this.MatchPresetName();
        }
        // Lowres is written first so that when the preset match runs later, Reference already sees
        // step 0; Navigate, Review and Critical leave the current step as it was.
        this.LowresCombo.SelectedIndex = this._lowres;
        this.EncoderCombo.SelectedIndex = Math.Max(0, this.IndexOfEncoder(this._encoder));
        this.QualitySlider.Value = this._quality;
        this.ProfileCombo.SelectedIndex = this._proresProfile;
        this._suppress = false;
        this.Sync();
    }

    /// <summary>Which preset (if any) the current field values exactly match.</summary>
    private String MatchPresetName()
    {
        // Navigate and Review are told apart only by quality (40 vs 55); any other H.264 quality
        // reads as Custom.
        if (this._encoder == "h264_videotoolbox" && this._quality == 40)
        {
            return "Navigate";
        }
        if (this._encoder == "h264_videotoolbox" && this._quality == 55)
        {
            return "Review";
        }
        if (this._encoder == "prores_videotoolbox" && this._proresProfile == 3)
        {
            return "Critical";
        }
        if (this._encoder == "prores_videotoolbox" && this._proresProfile == 4 && this._lowres == 0)
        {
            return "Reference";
        }
        return "Custom";
    }

    private void OnFieldEdited(Action apply)
    {
        // Fields written programmatically (preset fill, LoadFrom, the initial setup) arrive here
        // while the guard is set and are ignored, so only user edits reach apply().
        if (this._suppress)
        {
            return;
        }
        apply();
        // The preset combo is re-pointed under the guard so that its SelectionChanged does not run
        // OnPresetChanged and refill the fields the user just edited.
        this._suppress = true;
        this.PresetCombo.SelectedItem = this.MatchPresetName();
        this._suppress = false;
        this.Sync();
    }

    /// <summary>Show the right per-encoder fields, refresh the readouts, and (re)check the advisory.</summary>
    private void Sync()
    {
        var isProRes = this._encoder == "prores_videotoolbox";
        this.QualityRow.IsVisible = !isProRes;
        this.ProfileRow.IsVisible = isProRes;
        this.QualityReadout.Text = this._quality + " / 100";
        this.ContainerReadout.Text = isProRes ? ".mov (QuickTime)" : ".mp4";
        this.UpdateLowresReadout();
        // A Problem() reported by the recipe itself takes priority, shown as an error; the
        // reduced-resolution note appears only when there is none.
        var problem = this.CurrentRecipe.Problem();
        if (problem != null)
        {
            this.ShowAdvisory(problem, error: true);
        }
        else if (this._lowres is >= 3)
        {
            this.ShowAdvisory("Sign-off is against reduced-resolution picture (" + LowresNames[this._lowres] + " of full resolution).", false);
        }
        else
        {
            this.Advisory.IsVisible = false;
        }
        // Raised on every Sync, including at construction and after programmatic loads, not only
        // on user edits.
        this.Changed?.Invoke(this, EventArgs.Empty); // DESIGN § 4.15.2 W27: the host recomputes its own preflight
    }

    /// <summary>The halving-step readout: named, and with the picture size when the ingest's resolution is known.</summary>
    private void UpdateLowresReadout()
    {
        var label = this._lowres >= 0 && this._lowres < LowresNames.Length
            ? LowresNames[this._lowres] + " resolution"
            : this._lowres + " resolution";
        if (this._srcW > 0 && this._srcH > 0)
        {
            // Each halving step is a right shift, so a 2048 x 1080 source at step 2 (1/4) reads
            // 512 x 270; odd sizes round down, so 1998 at step 1 reads 999.
            label += "  ->  " + (this._srcW >> this._lowres) + " x " + (this._srcH >> this._lowres);
        }
        this.LowresReadout.Text = label;
    }

    /// <summary>
    /// Show a non-blocking advisory (DESIGN § 12.17): WARNS, never prevents; Raldenix tokens. Advisory / as-chosen
    /// settings still ENCODE - this WARNS, never blocks (§ 12.17) - and the reason(s) CARRY INTO THE RECEIPT
    /// (DESIGN § 12.17.1, AD1): every reason presented here is one the receipt's AdvisoryReason computes too
    /// (the single source of truth), measured where the picture exists, so engine, log, and receipt cannot disagree.
    /// </summary>
    private void ShowAdvisory(String text, Boolean error)
    {
        this.AdvisoryText.Text = text;
        // If the Raldenix brush is not found, the border and text keep their previous colour rather
        // than being cleared.
        if (this.FindResource(error ? "Raldenix.ErrorBrush" : "Raldenix.WarnBrush") is IBrush tone)
        {
            this.Advisory.BorderBrush = tone;
            this.AdvisoryText.Foreground = tone;
        }
        this.Advisory.IsVisible = true;
        this.Log?.Invoke("[recipe] " + (error ? "error: " : "note: ") + text);
    }

    /// <summary>Raised when the effective recipe changes (preset, fields, or profile), so the host recomputes its own preflight (DESIGN § 4.15.2 W27).</summary>
    public event System.EventHandler? Changed;
}
