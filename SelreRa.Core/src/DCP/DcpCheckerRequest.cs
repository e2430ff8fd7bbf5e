using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace SelreRa.Core.DCP;

/// <summary>
/// The selection handed to the in-proc DCP scan backend's orchestrator. Serialized,
/// camelCase, under the property names below — the scan orchestrator's
/// --selection-json parse reads exactly these. Every field added here must ALSO be
/// added to that parse, or the orchestrator silently drops it.
/// </summary>
internal sealed record DcpCheckerRequest(
    [property: JsonPropertyName("folderPath")] string FolderPath,
    [property: JsonPropertyName("cplIndex")] int CplIndex,
    [property: JsonPropertyName("enabledCategories")] List<string> EnabledCategories,
    [property: JsonPropertyName("disabledChecks")] List<string> DisabledChecks,
    [property: JsonPropertyName("toolsRoot")] string ToolsRoot,
    [property: JsonPropertyName("ovPath")] string? OvPath = null,
    [property: JsonPropertyName("ovFolders")] List<string>? OvFolders = null,
    // Keyless per-reel decrypt map (subtitleId -> decrypted plaintext path)
    // carried verbatim from the first pass's result, so a retry can reach the
    // already decrypted subtitles.
    [property: JsonPropertyName("decryptedSubtitles")] Dictionary<string, string>? DecryptedSubtitles = null,
    // Per-reel decrypt-failure map (subtitleId -> real reason), reason verbatim.
    [property: JsonPropertyName("subtitleKeyFailures")] Dictionary<string, string>? SubtitleKeyFailures = null,
    // Decoded DCNC names (CPL Annotation order) resolved from the folder's scan
    // cache.
    [property: JsonPropertyName("dcncDecodedTitles")] List<string>? DcncDecodedTitles = null,
    // Naming advisories (category key -> reason) carried verbatim from the
    // folder's prior scan result.
    [property: JsonPropertyName("dcncNameNotes")] Dictionary<string, string>? DcncNameNotes = null);
