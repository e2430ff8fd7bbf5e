/*
 * Builds the provenance CSV from RecipientRow records: a fixed header line, then one
 * CRLF-terminated line per row, with every text field quoted through Csv and Bytes written as a
 * bare number.
 */
using System.Text;

namespace SelreRa.Core.DCP;

/// <summary>One delivered copy's provenance row.</summary>
public sealed record RecipientRow(string Recipient, string File, long Bytes,
    string Sha256, string Version, string Date, string Manifest);

/// <summary>Provenance record — per-recipient filename + per-file SHA-256,
/// written next to the copies (`*.recipients.csv`).</summary>
public static class RecipientsSheet
{
    public static string ToCsv(IEnumerable<RecipientRow> rows)
    {
        var sb = new StringBuilder("Recipient,File,Bytes,SHA-256,Version,Date,Manifest\r\n");
        foreach (var r in rows)
            sb.Append(Csv(r.Recipient)).Append(',').Append(Csv(r.File)).Append(',')
              .Append(r.Bytes).Append(',').Append(Csv(r.Sha256)).Append(',')
              .Append(Csv(r.Version)).Append(',').Append(Csv(r.Date)).Append(',')
              .Append(Csv(r.Manifest)).Append("\r\n");
        return sb.ToString();
    }

    /// <summary>
    /// Doubles inner quotes and wraps the value in quotes, so commas and quotes stay in one field;
    /// null becomes "", and a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string? s) => "\"" + (s ?? "").Replace("\"", "\"\"") + "\"";
}
