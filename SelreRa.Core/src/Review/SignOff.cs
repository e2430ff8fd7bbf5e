using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace SelreRa.Core.Review;

/// <summary>
/// The named sign-off — which person, as they themselves typed it, was satisfied with what the tool had done, and when.
/// </summary>
public sealed class SignOff
{
    public string Name { get; set; } = "";
    public string Role { get; set; } = "";
    /// <summary>The company this reviewer is from.</summary>
    public string Company { get; set; } = "";
    public string Email { get; set; } = "";
    public string ReviewerId { get; set; } = "";
    public string Comment { get; set; } = "";

    /// <summary>
    /// The reviewer's own clock at the moment of signing, as an offset in the form it read ("+10:00", "-05:30"). Kept apart from `SignedUtc`, which is the fixed instant, so both clocks can be shown side by side.
    /// </summary>
    public string LocalOffset { get; set; } = "+00:00";
    public DateTime SignedUtc { get; set; }
    public string App { get; set; } = "";
    public string Engine { get; set; } = "";
    public string CplId { get; set; } = "";
    public List<string> PklIds { get; set; } = new();
    public string AutomatedVerdict { get; set; } = "";
    public string ReviewedVerdict { get; set; } = "";
    public SignOffMeaning Meaning { get; set; }
    public int RecordVersion { get; set; } = 1;
    public string Fingerprint { get; set; } = "";

    /// <summary>Whether signing went ahead with issues still open.</summary>
    public bool Warned { get; set; }

    [JsonIgnore]
    public string WhenText
    {
        get
        {
            // The invariant culture keeps the digits and separators the same on every machine.
            var utc = SignedUtc.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture) + " UTC";
            // An offset that does not parse ⇒ UTC alone.
            if (!TimeSpan.TryParse(LocalOffset.TrimStart('+'), CultureInfo.InvariantCulture, out var off)) return utc;
            // The sign is taken from the text. A leading minus always gives a negative offset,
            // whatever the parse returned.
            if (LocalOffset.StartsWith("-")) off = -off.Duration();
            // Only the local time of day is shown. At 23:30 UTC with "+10:00" this reads 09:30
            // local, and the change of date is not shown.
            var local = (SignedUtc.Add(off)).ToString("HH:mm", CultureInfo.InvariantCulture) + " local, UTC" + LocalOffset;
            return $"{utc} ({local})";
        }
    }
}
