/*
 * Defines the immutable records that carry one parsed ISDCF filename field, its correlation
 * against other package data, and a separate advisory note. The field record stores only its
 * constructor inputs; the display name, help text, error flag, mismatch severity and status label
 * are all computed on each read from those inputs. A `with` copy that changes Correlation, Error
 * or Name therefore changes every derived value with it. The display name and the mismatch
 * severity are delegated to IsdcfParser and IsdcfCorrelator, keyed by the field's Name.
 */
namespace SelreRa.Core.DCP;

/// <summary>
/// Name must use the exact, case-sensitive spelling found in IsdcfNameSegments.FieldOrder, because
/// FieldDefinition and SlotOf both match it with ordinal equality. Correlation defaults to Unknown,
/// which the segment view shows as Plain unless Error is set. A field with IsMissing true, a
/// Missing correlation or an empty Value is left out of the filename split entirely.
/// </summary>
public record IsdcfField(
    string Name,
    string Value,
    string Meaning,
    Dictionary<string, string>? Subfields,
    IsdcfCorrelation Correlation = IsdcfCorrelation.Unknown,
    string? Error = null,
    string? CorrelationDetail = null,
    bool IsMissing = false,
    bool AssignedViaSkip = false,
    string? Advisory = null,
    bool IsBlankOv = false)
{
    /// <summary>
    /// The name is recomputed from Name on every read and is not cached, so a renamed copy picks up
    /// the new friendly name.
    /// </summary>
    public string DisplayName => IsdcfParser.FriendlyFieldName(Name);

    /// <summary>
    /// The switch compares Name exactly against the twelve known field keys. Any other name,
    /// including a differently cased one such as "filmtitle", falls through to the last arm and
    /// returns Name itself. The result is therefore empty only when Name is empty.
    /// </summary>
    public string FieldDefinition => Name switch
    {
        "FilmTitle" => "The title, abbreviated if needed, with each word starting with a capital letter (MovieTitle). Letters and digits; hyphens only for added information such as -IMAX or -3D, never between words; no underscores (the underscore separates fields). There is no strict length limit, but older servers show only about 14–40 characters, so keep it short. First field of the composition title. ISDCF registry: General Tips.",
        "ContentType" => "What the package is, as a 3-letter code: FTR feature, TLR trailer, TSR teaser, TST test, RTG rating card, ADV advertisement, SHR short, XSN transitional, PSA public service announcement, POL policy, CLP clip, PRO promo, STR 3D-glasses card, EPS episode, HLT highlights, EVT event. Then the version (FTR-2; letters such as FTR-A are also used). Optional modifiers follow, in this order: Temp, Pre, RedBand, a theater-chain name or ALT, 2D/3D, mastering luminance (e.g. 14fl), frame rate if not 24 (e.g. 48), DVis (Dolby Vision), HDR1 (DCI HDR), EC (EclairColor), EPIQ, InfV (Infinity Vision). ISDCF registry: Content Types; Content Modifiers.",
        "ProjectorAspectRatio" => "The container the projector should be set to: F = Flat 1.85:1 (1998×1080 at 2K), S = Scope 2.39:1 (2048×858), C = Full container 1.90:1 (2048×1080). An optional number gives the picture's own ratio when it is matted inside that container, e.g. F-133 = a 1.33 picture pillar-boxed in Flat, S-266 = a 2.66 picture letterboxed in Scope; the theater may adjust masking. Never used on trailers. ISDCF registry: Projector Aspect Ratios and Resolutions.",
        "Language" => "Audio language, then subtitle language(s), joined by hyphens: EN-FR = English audio, French subtitles; GSW-FR-IT = Swiss German audio, French and Italian subtitles. An UPPERCASE subtitle code means the subtitles are rendered by the projector or server; a lowercase code means they are burned into the picture. XX = no spoken language or no subtitles; UND = unknown language. Codes come from the ISDCF language list (ISO 639 based, plus regional codes such as LAS, EGB, ZHS, FRBE). A final CCAP marks closed captions; OCAP or OPNCAP marks open captions. ISDCF registry: Language Codes; Open and Closed Captions.",
        "TerritoryRating" => "Release territory, then its rating, joined by a hyphen: US-R, UK-12A, DE-16. Territories are ISO 3166 codes with ISDCF exceptions (UK for the United Kingdom, INT international, LAS Latin America, NAM North America). Ratings are short codes without punctuation: PG13 or 13 (PG-13), NC17, KEINE. Several pairs may follow each other (US-R-INT-TD). For US trailers GB = green band, RB = red band. INT-TD / INT-TL mark generic international texted / textless versions; OV marks a territory-neutral base package. The rating in the name is informational. ISDCF registry: Territory Codes; Ratings.",
        "AudioType" => "Main sound and extra tracks (the registry's examples put them in different orders): 10 mono (center), 20 stereo, 21 stereo + sub, 51 5.1, 71 7.1, MOS silent; IAB immersive audio (SMPTE ST 2098-2), AURO (Barco Auro), DTSX (DTS:X), ATMOS (deprecated — IAB is used instead); HI assisted-listening track, VI audio-description track, SL sign-language video track; DBOX motion control. Examples: 51-HI-VI, IAB-HI-VI-DBOX-51. ISDCF registry: Audio Config.",
        "Resolution" => "2K or 4K. 2K packages are stored at most 2048 pixels wide (Flat 1998×1080, Scope 2048×858, Full 2048×1080); 4K at most 4096 wide (Flat 3996×2160, Scope 4096×1716, Full 4096×2160). For IMAX, the Facility field reads IMX. ISDCF registry: Projector Aspect Ratios and Resolutions.",
        "Studio" => "Studio or distributor, as a 2–4 character code registered with ISDCF (e.g. DI = Disney, WR = Warner Bros., UP = Universal Pictures, NEON = Neon, A24 = A24). In SMPTE packages with CPL metadata the same fact is in the Distributor element. ISDCF registry: Studio Codes.",
        "Date" => "The date the package was created, as YYYYMMDD. The CPL IssueDate is the closest equivalent and usually carries the same day; a re-issued CPL may be later. ISDCF registry: Creation Date.",
        "Facility" => "Company that made the package, as a 2–4 character code registered with ISDCF (e.g. DLX = Deluxe, DLB = Dolby LA, SOO = Stuck On On, GCL = Goldcrest London; IMX for IMAX). In SMPTE packages with CPL metadata the same fact is in the Facility element; the CPL Issuer often names the same company. Some old codes are deprecated (DTB and DTU, now DLX). ISDCF registry: Facility Codes.",
        "Standard" => "IOP = Interop DCP (the older de facto format); SMPTE = SMPTE DCP (the formal SMPTE standards, now the norm for distribution). A 3D package adds -3D (SMPTE-3D, IOP-3D). It can be checked from the CPL's XML namespace. ISDCF registry: Standard.",
        "PackageType" => "OV = Original Version: a complete package that plays on its own (this field may also be left blank). VF = Version File: a partial package (e.g. subtitles, another language, replacement reels) that must be loaded with its OV to play. VF-1 means it needs the OV of feature version 1. ISDCF registry: Package Types.",
        _ => Name,
    };

    /// <summary>
    /// IsNullOrEmpty treats null and "" alike as no error, but a whitespace-only message still
    /// counts as one. Once it counts, it forces MismatchSeverity to Advisory even when Correlation
    /// is Verified.
    /// </summary>
    public bool HasError => !string.IsNullOrEmpty(Error);

    // A field with an error always counts as advisory; otherwise a mismatch
    // takes its field's severity.
    public IsdcfMismatchSeverity MismatchSeverity =>
        HasError ? IsdcfMismatchSeverity.Advisory :
        Correlation == IsdcfCorrelation.Mismatch ? IsdcfCorrelator.MismatchSeverityFor(Name) :
        IsdcfMismatchSeverity.None;

    /// <summary>
    /// This flag depends only on the Advisory text and is independent of HasError and
    /// MismatchSeverity. A field can carry advisory text while its severity is None, for example
    /// when it is Verified and has no Error.
    /// </summary>
    public bool HasAdvisory => !string.IsNullOrEmpty(Advisory);

    /// <summary>
    /// Each enum member gets a label for display. Unrecognized reads "Not recognized" and
    /// NotApplicable gets a space, so the labels are not plain enum names. The last arm covers
    /// Unknown and also any value outside the listed members, such as an integer cast to the enum,
    /// which displays as "Unknown".
    /// </summary>
    public string CorrelationDisplay => Correlation switch
    {
        IsdcfCorrelation.Verified => "Verified",
        IsdcfCorrelation.Mismatch => "Mismatch",
        IsdcfCorrelation.Inferred => "Inferred",
        IsdcfCorrelation.NotApplicable => "Not Applicable",
        IsdcfCorrelation.Missing => "Missing",
        IsdcfCorrelation.Unrecognized => "Not recognized",
        _ => "Unknown",
    };
}

/// <summary>
/// The note refers to its field only by name string. Nothing here ties it to a particular
/// IsdcfField instance or to that record's Advisory property.
/// </summary>
public record IsdcfAdvisory(string Field, string Message);
