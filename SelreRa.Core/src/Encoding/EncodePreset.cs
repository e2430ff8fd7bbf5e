/*
 * Keeps one process-wide catalog of named encode presets, each pairing an EncodeSpec with
 * description and provenance text. The static constructor fills an internal list with eight
 * built-in presets and publishes a read-only snapshot. All and FindByName read only that snapshot,
 * while Register adds under a lock and publishes a fresh array copy. Names are matched exactly
 * (ordinal, case-sensitive), and the catalog only grows, since nothing here removes or replaces an
 * entry.
 */
namespace SelreRa.Core.Encoding;

/// <summary>
/// A named, init-only bundle of a spec plus free text; Name is the key the library matches on and
/// defaults to empty, which Register refuses.
/// </summary>
public sealed record EncodePreset
{
    public string Name { get; init; } = "";
    public string Description { get; init; } = "";
    public EncodeSpec Spec { get; init; } = new();
    public string Provenance { get; init; } = "";
}

public static class EncodePresetLibrary
{
    /// <summary>
    /// Serializes Register so the duplicate check, the add and the snapshot publish happen as one
    /// step per thread.
    /// </summary>
    private static readonly object _lock = new();
    /// <summary>
    /// Master list that only grows; it changes only under _lock or inside the static constructor,
    /// and its order is the order All reports.
    /// </summary>
    private static readonly List<EncodePreset> _items = new();
    /// <summary>
    /// Volatile so a snapshot assigned by Register is seen by readers on other threads without
    /// locking; readers copy the reference once and work on that object.
    /// </summary>
    private static volatile IReadOnlyList<EncodePreset> _snapshot = [];

    /// <summary>
    /// The runtime runs this once before first use, so the built-ins need no lock; the first
    /// snapshot wraps _items itself, later ones are array copies.
    /// </summary>
    static EncodePresetLibrary() {
        RegisterCanonical();
        _snapshot = _items.AsReadOnly();
    }

    public static IReadOnlyList<EncodePreset> All => _snapshot;

    public static EncodePreset? FindByName(string name) {
        // Read the volatile field once so the count and indexing below use one snapshot even if
        // Register replaces it mid-loop.
        IReadOnlyList<EncodePreset> snapshot = _snapshot;
        for (int i = 0; i < snapshot.Count; i++) {
            // Ordinal, case-sensitive match; the first hit wins, and no match, including a name
            // that differs only in casing, yields null.
            if (snapshot[i].Name == name) return snapshot[i];
        }
        return null;
    }

    /// <summary>
    /// Reports success instead of throwing: false for a null preset, a null, empty or
    /// whitespace-only name, or a name already present.
    /// </summary>
    public static bool Register(EncodePreset preset) {
        if (preset is null) return false;
        if (string.IsNullOrWhiteSpace(preset.Name)) return false;
        lock (_lock) {
            // Checked inside the lock so two threads registering the same name cannot both pass;
            // comparison is exact, so "Web.H264.HDR10" and "web.h264.hdr10" can both be
            // registered.
            bool exists = _items.Any(p => p.Name == preset.Name);
            if (exists) return false;
            _items.Add(preset);
            // Publishes a new array on each success, so arrays handed out earlier stay unchanged;
            // the cost is one full copy per registration.
            _snapshot = _items.ToArray();
            return true;
        }
    }

    /// <summary>
    /// Adds the built-ins without duplicate checks; their eight names are distinct, and the order
    /// here is their order in All.
    /// </summary>
    private static void RegisterCanonical() {
        // Video-only: Audio is null, so the spec has no audio track.
        _items.Add(new EncodePreset {
            Name = "Broadcast.422HQ.HD-SDR",
            Description = "ProRes 422 HQ — broadcast-standard 10-bit 4:2:2 in BT.709 limited range. Video-only.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mov",
                Video = new VideoSpec {
                    Codec = "prores_ks",
                    BitDepth = 10,
                    PixelFormat = "yuv422p10le",
                    Options = new Dictionary<string, string> { ["profile:v"] = "3" }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt709",
                    Primaries = "bt709",
                    Transfer = "bt709"
                },
                Audio = null
            }
        });

        // HDR counterpart of the entry above: 12-bit 4:4:4, BT.2020 non-constant-luminance
        // colorspace and PQ (smpte2084) transfer, still tagged limited range, again without audio.
        _items.Add(new EncodePreset {
            Name = "Broadcast.4444XQ.HD-HDR-PQ",
            Description = "ProRes 4444 XQ — HDR mastering 12-bit 4:4:4 in BT.2020nc PQ. Video-only.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mov",
                Video = new VideoSpec {
                    Codec = "prores_ks",
                    BitDepth = 12,
                    PixelFormat = "yuv444p12le",
                    Options = new Dictionary<string, string> { ["profile:v"] = "5" }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt2020nc",
                    Primaries = "bt2020",
                    Transfer = "smpte2084"
                },
                Audio = null
            }
        });

        // The only built-in in an mkv container; like every option here, its values go into the
        // video Options map as strings.
        _items.Add(new EncodePreset {
            Name = "Archive.FFV1.Lossless",
            Description = "FFV1 level 3 with slice CRCs — mathematically lossless archive. PCM 24-bit 48 kHz stereo audio.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mkv",
                Video = new VideoSpec {
                    Codec = "ffv1",
                    BitDepth = 10,
                    PixelFormat = "yuv422p10le",
                    Options = new Dictionary<string, string> {
                        ["level"] = "3",
                        ["slicecrc"] = "1",
                        ["slices"] = "16"
                    }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt709",
                    Primaries = "bt709",
                    Transfer = "bt709"
                },
                Audio = new AudioSpec {
                    Codec = "pcm_s24le",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });

        // This entry and the proxy below differ only in their crf and preset values; both use
        // 8-bit yuv420p and the high profile.
        _items.Add(new EncodePreset {
            Name = "Web.H264.SDR.High",
            Description = "libx264 CRF 18 slow preset — high-quality SDR web delivery in BT.709. AAC 48 kHz stereo audio.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mp4",
                Video = new VideoSpec {
                    Codec = "libx264",
                    BitDepth = 8,
                    PixelFormat = "yuv420p",
                    Options = new Dictionary<string, string> {
                        ["crf"] = "18",
                        ["preset"] = "slow",
                        ["profile:v"] = "high"
                    }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt709",
                    Primaries = "bt709",
                    Transfer = "bt709"
                },
                Audio = new AudioSpec {
                    Codec = "aac",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });

        // Same layout as the SDR web entry, but 10-bit yuv420p10le with the high10 profile and
        // BT.2020nc/PQ tags.
        _items.Add(new EncodePreset {
            Name = "Web.H264.HDR10",
            Description = "libx264 10-bit CRF 18 — HDR10 web delivery in BT.2020nc PQ. AAC 48 kHz stereo audio.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mp4",
                Video = new VideoSpec {
                    Codec = "libx264",
                    BitDepth = 10,
                    PixelFormat = "yuv420p10le",
                    Options = new Dictionary<string, string> {
                        ["crf"] = "18",
                        ["preset"] = "slow",
                        ["profile:v"] = "high10"
                    }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt2020nc",
                    Primaries = "bt2020",
                    Transfer = "smpte2084"
                },
                Audio = new AudioSpec {
                    Codec = "aac",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });

        _items.Add(new EncodePreset {
            Name = "Proxy.H264.Fast",
            Description = "libx264 CRF 23 veryfast — small lossy proxy for review. Default for Iris DCP proxy export + QC clip export.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mp4",
                Video = new VideoSpec {
                    Codec = "libx264",
                    BitDepth = 8,
                    PixelFormat = "yuv420p",
                    Options = new Dictionary<string, string> {
                        ["crf"] = "23",
                        ["preset"] = "veryfast",
                        ["profile:v"] = "high"
                    }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt709",
                    Primaries = "bt709",
                    Transfer = "bt709"
                },
                Audio = new AudioSpec {
                    Codec = "aac",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });

        // The only built-in in an mxf container; the DNxHR variant is picked through the profile
        // option, not the codec name.
        _items.Add(new EncodePreset {
            Name = "Mezzanine.DNxHD.HQX",
            Description = "DNxHR HQX 10-bit 4:2:2 — broadcast mezzanine in BT.709. PCM 24-bit 48 kHz stereo audio.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mxf",
                Video = new VideoSpec {
                    Codec = "dnxhd",
                    BitDepth = 10,
                    PixelFormat = "yuv422p10le",
                    Options = new Dictionary<string, string> {
                        ["profile"] = "dnxhr_hqx"
                    }
                },
                Color = new ColorTags {
                    Range = "tv",
                    Colorspace = "bt709",
                    Primaries = "bt709",
                    Transfer = "bt709"
                },
                Audio = new AudioSpec {
                    Codec = "pcm_s24le",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });

        // Meant for audio, but Video and Color are default-constructed, so they carry the record
        // defaults (prores_ks, 10-bit yuv422p10le, BT.709 limited range) rather than being absent.
        _items.Add(new EncodePreset {
            Name = "Audio.PCM.Broadcast",
            Description = "PCM 24-bit 48 kHz stereo — broadcast-standard audio. Pair with any video preset.",
            Provenance = "Suite catalog v1 (ADR D-057)",
            Spec = new EncodeSpec {
                Container = "mov",
                Video = new VideoSpec(),
                Color = new ColorTags(),
                Audio = new AudioSpec {
                    Codec = "pcm_s24le",
                    SampleRate = 48000,
                    Channels = 2
                }
            }
        });
    }
}
