using System;
using System.Globalization;
using System.IO;
using SelreRa.Core.Common;

namespace SelreRa.Core.QC
{
    /// <summary>
    /// Short description of a recently analysed local file: its title, the facts
    /// "1.92 GB · changed 14 May 2026", and the name of its parent folder. <see cref="TypeCode"/>
    /// is the upper-cased extension, or <c>null</c> when there is none or it is longer than four
    /// characters.
    /// </summary>
    public sealed record RecentVideoSummary(string? TypeCode, string Title, string Facts, string Place)
    {
        /// <summary>
        /// Reads the file once. A path that no longer exists (media since moved/deleted) still
        /// yields a valid summary, just with "Not found" facts.
        /// </summary>
        public static RecentVideoSummary From(string path)
        {
            // A null path is treated as empty, so the method returns a summary instead of
            // throwing.
            var trimmed = (path ?? "").Trim();
            var title = Path.GetFileNameWithoutExtension(trimmed);
            var ext = Path.GetExtension(trimmed).TrimStart('.').ToUpperInvariant();
            // Example: "clip.mp4" gives "MP4"; "clip.braw2" is five characters and gives null; no
            // extension gives null.
            string? typeCode = ext.Length is > 0 and <= 4 ? ext : null;
            // Name of the immediate parent folder only; a root or bare filename yields an empty
            // place.
            var place = Path.GetFileName(Path.GetDirectoryName(trimmed) ?? "") ?? "";

            string facts;
            // FileInfo can throw on malformed paths or access problems; those become a fixed
            // message rather than an exception.
            try
            {
                var info = new FileInfo(trimmed);
                // The date uses the invariant culture for a stable format, but LastWriteTime
                // itself is in local time.
                facts = info.Exists
                    ? ByteSize.Format(info.Length) + " · changed " + info.LastWriteTime.ToString("d MMM yyyy", CultureInfo.InvariantCulture)
                    : "Not found";
            }
            catch
            {
                facts = "Could not be read";
            }

            // Falls back to the whole trimmed path when there is no base name, for example a path
            // ending in a separator.
            return new RecentVideoSummary(typeCode, title.Length > 0 ? title : trimmed, facts, place);
        }
    }
}
