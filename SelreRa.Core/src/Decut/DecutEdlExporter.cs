/*
 * Turns a Decut report into CMX 3600 EDL text. It writes a title and a non-drop-frame header, then
 * one cut event per region followed by `* DECUT:` comment lines and a blank separator. Every
 * millisecond value becomes timecode through MsToSmpte at clip B's rate. Confidence is formatted
 * by ToFixed3, and reel names come from the clip filenames through Reel. Export runs the license
 * requirement before it checks or reads the report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// CMX 3600 EDL export for the Decut report. Times are written as SMPTE timecode at
/// clip B's frame rate; each event carries <c>* DECUT:</c> comment lines with the operation, the
/// confidence at 3 decimals, the A/B ranges and the move source.
/// </summary>
public static class DecutEdlExporter
{
    private static string Pad2(long n) => n.ToString("0", CultureInfo.InvariantCulture).PadLeft(2, '0');

    /// <summary>ms → HH:MM:SS:FF at the clip fps rounded to a whole timebase. CMX event columns are
    /// integer-frame time; rounds to the nearest frame, hours are not wrapped.</summary>
    public static string MsToSmpte(double ms, double fps)
    {
        // The rate is rounded to a whole timebase, so FF counts modulo it; at 29.97 fps the
        // timebase is 30 and FF runs 00–29.
        var fprL = (long)JsMath.Round(fps);
        if (fprL < 1L)
            throw new ArgumentOutOfRangeException(nameof(fps), fps, "frame rate must round to at least 1");
        // The frame count uses the unrounded fps, while the split below uses the rounded timebase.
        // For example, 2000 ms at 25 fps gives 50 frames, which is 2 seconds and 0 frames, so
        // 00:00:02:00.
        var framesTotal = (long)JsMath.Round(ms / 1000d * fps);
        var ff = framesTotal % fprL;
        var secs = (long)Math.Floor((double)framesTotal / fprL);
        var ss = secs % 60;
        var mm = (long)Math.Floor(secs / 60d) % 60;
        var hh = (long)Math.Floor(secs / 3600d);
        return Pad2(hh) + ":" + Pad2(mm) + ":" + Pad2(ss) + ":" + Pad2(ff);
    }

    /// <summary>toFixed(3) — round-half-away-from-zero at 3 decimals, locale-independent ("." separator).</summary>
    public static string ToFixed3(double x)
    {
        if (double.IsNaN(x)) return "NaN";
        if (double.IsInfinity(x)) return x > 0 ? "Infinity" : "-Infinity";
        var sign = x < 0;
        x = Math.Abs(x);
        // Eighty fixed decimals expose the fourth fractional digit, which alone decides whether
        // the kept three digits round up.
        var s = x.ToString("F80", CultureInfo.InvariantCulture);
        int dot = s.IndexOf('.');
        var intPart = s[..dot];
        var fracPart = s[(dot + 1)..];
        var buf = (intPart + fracPart[..3]).ToCharArray();
        if (fracPart[3] >= '5')
        {
            // A carry ripples left through nines and grows the number at the front. For example,
            // 9.9996 gives buf "9999", which becomes "0000", then "10000", and finally "10.000".
            for (var i = buf.Length - 1; i >= 0; i--)
            {
                if (buf[i] == '9') { buf[i] = '0'; if (i == 0) buf = ("1" + new string(buf)).ToCharArray(); }
                else { buf[i]++; break; }
            }
        }
        var digits = new string(buf);
        var intLen = digits.Length - 3;
        var outStr = digits[..intLen] + "." + digits[intLen..];
        // A negative value that rounds to all zeros, such as -0.0004, comes back as "0.000".
        if (!sign || !outStr.Any(c => c >= '1' && c <= '9')) return outStr;   // normalize -0.000
        return '-' + outStr;
    }

    private static string Reel(string filename)
    {
        int dot = filename.LastIndexOf('.');
        // The extension is stripped only when the dot is not the last character. The stem is then
        // cut to 8 characters, upper-cased and right-padded, so "interview_final.mov" gives
        // "INTERVIE".
        var stem = dot >= 0 && dot < filename.Length - 1 ? filename[..dot] : filename;
        if (stem.Length > 8) stem = stem[..8];
        return stem.ToUpperInvariant().PadRight(8);
    }

    public static string Export(DecutReport report)
    {
        SelreRa.Core.Licensing.LicenseSecret.Require("License invalid — cannot export the EDL.");
        ArgumentNullException.ThrowIfNull(report);
        var fps = report.ClipB.Fps;                       // CMX output timebase
        var lines = new List<string>
        {
            "TITLE: Raldenix Decut — " + report.ClipA.Filename + " vs " + report.ClipB.Filename,
            "FCM: NON-DROP FRAME",
            "",
        };
        // Clip A's reel is used for Delete and mapped events, and clip B's reel for Insert events.
        var readerC = Reel(report.ClipA.Filename);
        var readerD = Reel(report.ClipB.Filename);
        int evt = 1;
        foreach (var r in report.Regions)
        {
            var evtNum = evt.ToString("0", CultureInfo.InvariantCulture).PadLeft(3, '0');
            string srcIn, srcOut, recIn, recOut, reader;
            // Insert uses the B range as both source and record, Delete uses the A range for both,
            // and any other operation maps A onto B. A missing time becomes 0 ms, which is
            // 00:00:00:00.
            switch (r.Operation)
            {
                case DecutOperation.Insert:
                    srcIn = MsToSmpte(r.BIn.GetValueOrDefault(), fps); srcOut = MsToSmpte(r.BOut.GetValueOrDefault(), fps);
                    recIn = srcIn; recOut = srcOut; reader = readerD;
                    break;
                case DecutOperation.Delete:
                    srcIn = MsToSmpte(r.AIn.GetValueOrDefault(), fps); srcOut = MsToSmpte(r.AOut.GetValueOrDefault(), fps);
                    recIn = srcIn; recOut = srcOut; reader = readerC;
                    break;
                default:
                    srcIn = MsToSmpte(r.AIn.GetValueOrDefault(), fps); srcOut = MsToSmpte(r.AOut.GetValueOrDefault(), fps);
                    recIn = MsToSmpte(r.BIn.GetValueOrDefault(), fps); recOut = MsToSmpte(r.BOut.GetValueOrDefault(), fps);
                    reader = readerC;
                    break;
            }
            var opToken = r.Operation.ToString().ToUpperInvariant();
            // The fixed columns are event number, reel, video track V and cut transition C.
            lines.Add($"{evtNum}  {reader} V     C        {srcIn} {srcOut} {recIn} {recOut}");
            lines.Add("* DECUT:OPERATION " + opToken);
            lines.Add("* DECUT:CONFIDENCE " + ToFixed3(r.Confidence));
            if (r.AIn is not null && r.AOut is not null)
                lines.Add("* DECUT:A_RANGE " + MsToSmpte(r.AIn.Value, fps) + "-" + MsToSmpte(r.AOut.Value, fps));
            if (r.BIn is not null && r.BOut is not null)
                lines.Add("* DECUT:B_RANGE " + MsToSmpte(r.BIn.Value, fps) + "-" + MsToSmpte(r.BOut.Value, fps));
            if (r.Operation == DecutOperation.Move && !string.IsNullOrEmpty(r.MoveSourceId))
                lines.Add("* DECUT:MOVE_SOURCE_ID " + r.MoveSourceId);
            lines.Add("");
            // Event numbers are zero-padded to three digits, and past 999 they simply grow wider.
            evt++;
        }
        // The final empty entry makes the text end with a newline.
        return string.Join("\n", lines);
    }
}
