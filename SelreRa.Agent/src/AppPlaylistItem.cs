namespace SelreRa.Agent;

/// <summary>
/// One entry of the desktop app's playback deck, as the tool sees it.
///
/// <paramref name="OnAir"/> is the entry playback is actually on — the glyph the
/// deck's own selection does not have — and <paramref name="Reading"/> is the
/// entry an asynchronous open has handed off to and that the header is
/// describing. A tool that asks one question rather than calling playlist.list
/// gets both in the same answer, and neither describes the other: the entry
/// reading is the one a following add would land on, and the entry playing is
/// not.
///
/// Carries no source byte and nothing a person would not already read off the
/// window's own header.
/// </summary>
public sealed record AppPlaylistItem(
    int Index,
    string Kind,
    bool IsDcp,
    string Title,
    string SourcePath,
    int CplIndex,
    double DurationMs,
    string? Pattern,
    bool UseProxy,
    bool CanUseProxy,
    string? ProxyStatus,
    bool Encrypted,
    bool PreflightOk,
    string? PreflightNote,
    bool Reading,
    bool OnAir);
