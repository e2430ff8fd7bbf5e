using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelreRa.Core.Inference;

/// <summary>
/// Finds a released model and proves that what is on disk is still the model that was chosen.
///
/// A .onnx file on its own cannot say what it is. The note sitting next to every model is what
/// says what it was built on, how it was released, and the checksum that proves the bytes are the
/// ones that were measured.
/// </summary>
public static class ReleasedModels
{
    /// <summary>The SHA-256 of a file, lower-cased, for comparison against a model note.</summary>
    public static string Sha256Of(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // Lower-cased hex so it compares directly with the trimmed, lower-cased checksum stored
        // from a note; a 32-byte digest gives 64 characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Reads one model note, a JSON file naming the model file, its SHA-256, status, release date,
    /// architecture, input size and recall. Returns null when the note cannot be read or lacks a
    /// file or a checksum.
    /// </summary>
    public static ReleasedModel ReadNote(string notePath)
    {
        // Any failure, from a missing file to malformed JSON or an input size too large for an
        // int, turns into null instead of an exception, so one bad note cannot stop a scan.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(notePath));
            JsonElement root = document.RootElement;

            string? file = TextOf(root, "file");
            string? sha256 = TextOf(root, "sha256");
            // A note with no file or checksum cannot be verified, so it is not treated as a model
            // at all.
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(sha256)) return null;

            int? input = root.TryGetProperty("inputSize", out JsonElement size) && size.ValueKind == JsonValueKind.Number
                ? size.GetInt32() : (int?)null;
            // A note without a status is kept but marked "unknown", and Scan drops it because only
            // "released" passes.
            string? status = TextOf(root, "status") ?? "unknown";
            string? releasedOn = TextOf(root, "releasedOn");
            string? architecture = TextOf(root, "architecture");

            var detail = new List<string>();
            if (architecture is not null)
                detail.Add(architecture + (input is { } n ? " " + n.ToString(CultureInfo.InvariantCulture) : ""));
            detail.Add(status + (releasedOn is not null ? " " + releasedOn : ""));
            // Recall is shown only for a numeric countdown_slate inside a recall object; 0.934
            // becomes "slate recall 93% on the held-out set".
            if (root.TryGetProperty("recall", out JsonElement recall) && recall.ValueKind == JsonValueKind.Object
                && recall.TryGetProperty("countdown_slate", out JsonElement slate) && slate.ValueKind == JsonValueKind.Number)
            {
                detail.Add("slate recall " + Math.Round(slate.GetDouble() * 100).ToString(CultureInfo.InvariantCulture)
                    + "% on the held-out set");
            }

            // The model file is resolved relative to the note's own folder, so a note and its
            // model move together.
            return new ReleasedModel(
                Path.Combine(Path.GetDirectoryName(notePath) ?? "", file),
                notePath, sha256.Trim().ToLowerInvariant(), status, releasedOn, architecture, input,
                string.Join(" · ", detail));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every released model in a folder whose file is present, newest release first, then by file
    /// name so ties are stable.
    /// </summary>
    public static IReadOnlyList<ReleasedModel> Scan(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        // ReleasedOn is compared as text, so newest-first holds only when dates are written in a
        // sortable form such as year-month-day; undated notes sort last.
        return Directory.EnumerateFiles(folder, "*.model.json")
            .Select(ReadNote).OfType<ReleasedModel>()
            .Where(m => string.Equals(m.Status, "released", StringComparison.OrdinalIgnoreCase)
                && File.Exists(m.ModelPath))
            .OrderByDescending(m => m.ReleasedOn ?? "").ThenBy(m => m.FileName, StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Whether the file on disk is still the one the note was written about. Returns null when it
    /// is, and a sentence to show a person when it is not.
    /// </summary>
    public static string? Check(string modelPath, string expectedSha256)
    {
        // A missing file is reported before hashing so the person gets a reason rather than an I/O
        // message.
        if (!File.Exists(modelPath)) return "the file is not there (moved, renamed, or its drive is not connected)";

        string actual;
        try { actual = Sha256Of(modelPath); }
        catch (Exception exception) { return "the file could not be read (" + exception.Message + ")"; }

        // Trimmed and compared without case, so a hand-edited checksum with trailing space or
        // upper-case hex still matches.
        return string.Equals(actual, expectedSha256.Trim(), StringComparison.OrdinalIgnoreCase)
            ? null
            : "the file is not the model that was chosen: its SHA-256 changed (it was replaced or edited)";
    }

    private static string? TextOf(JsonElement root, string name)
        => root.TryGetProperty(name, out JsonElement value) && value.ValueKind == JsonValueKind.String
            ? value.GetString() : null;
}
