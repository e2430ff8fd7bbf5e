using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace SelreRa.Avalonia.Common;

public sealed class EvalStatus
{
    public EvalState State;
    public DateTime? ExpiresUtc;
    public int DaysLeft;
    public string Message = "";
}

/// <summary>
/// Evaluation-build expiry with a best-effort trusted-date ratchet. The effective "now" is the
/// latest of the system clock, the ratchet stored in prefs and, when reachable, a trusted network
/// date, so turning the clock back cannot extend an evaluation. A clock more than a day behind the
/// ratchet with no trusted date to confirm it is reported as tampered.
/// </summary>
public static class EvalGuard
{
    const string RatchetKey = "EvalRatchetUtc";
    const int WarnWithinDays = 7;

    // One anonymous HEAD request; only the Date header is read.
    const string TimeUrl = "https://www.apple.com/";

    /// <summary>No expiry in the packaged Info.plist means a production build (NotEval).</summary>
    public static EvalStatus Check()
    {
        DateTime? expiry = ReadExpiryFromPlist();
        if (expiry is not { } exp) return new EvalStatus { State = EvalState.NotEval };

        // Effective now = greatest available lower bound.
        DateTime sys = DateTime.UtcNow;
        DateTime ratchet = ReadRatchet();
        DateTime? trust = TryTrustedNow();
        DateTime now = sys;
        if (trust is { } t)
        {
            if (t > now) now = t;
            // A trusted date caps a ratchet that ran more than a day ahead of it.
            if (ratchet > t.AddDays(1)) ratchet = t;
        }
        if (ratchet > now) now = ratchet;
        // Up to a day of clock lag behind the ratchet is tolerated.
        bool untrusted = trust is null && sys.AddDays(1) < ratchet;
        // The ratchet only moves forward; now is always at least the ratchet here, so this stores
        // now.
        WriteRatchet(now > ratchet ? now : ratchet);

        var st = new EvalStatus
        {
            ExpiresUtc = expiry,
            DaysLeft = (int)Math.Floor((expiry.Value - now).TotalDays),
        };
        if (untrusted)
        {
            st.State = EvalState.Tampered;
            st.Message = "This evaluation build cannot verify the current date.\n\n"
                + "Connect to the internet and set your system clock correctly, then relaunch. "
                + "If this persists, contact DorsaDex for a current build.";
        }
        else if (now >= expiry.Value)
        {
            st.State = EvalState.Expired;
            st.Message = $"This evaluation build expired on {expiry.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)} (UTC).\n\nContact DorsaDex (evaluations@vendor.example) for a current build.";
        }
        else if (st.DaysLeft <= WarnWithinDays)
        {
            st.State = EvalState.ExpiringSoon;
            st.Message = $"Evaluation build — expires in {st.DaysLeft} {(st.DaysLeft == 1 ? "day" : "days")}, on {expiry.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)}.";
        }
        else st.State = EvalState.Valid;
        return st;
    }

    public static Window BuildNoticeWindow(EvalStatus s, string productName)
    {
        var msg = new TextBlock { Text = s.Message, TextWrapping = TextWrapping.Wrap, FontSize = Tok.Size("Raldenix.FontSizeSection"),
            Margin = new Thickness(28, 28, 28, 16), MaxWidth = 460 };
        var quit = new Button { Content = "Quit", HorizontalAlignment = HorizontalAlignment.Center,
            Classes = { "sheetbtn" }, Margin = new Thickness(0, 0, 0, 24) };
        var win = SheetChrome.NewWindow(productName + " — Evaluation", 560,
            new StackPanel { Children = { msg, quit } });
        // Manual sizing with a fixed 260 px height keeps the notice from resizing to its message.
        win.SizeToContent = SizeToContent.Manual;
        win.Height = 260;
        win.ShowInTaskbar = true;
        win.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        quit.Click += (_, _) => win.Close();
        return win;
    }

    // ---- expiry source: Info.plist RaldenixEvalExpires (empty/absent = production build) ----
    static DateTime? ReadExpiryFromPlist()
    {
        string plist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
        return ReadExpiryFromPlistFile(plist);
    }

    // Reads RaldenixEvalExpires from the given plist; null when missing or unparsable.
    public static DateTime? ReadExpiryFromPlistFile(string plist)
    {
        try
        {
            if (!File.Exists(plist)) return null;
            string xml = File.ReadAllText(plist);
            int key = xml.IndexOf("<key>RaldenixEvalExpires</key>", StringComparison.Ordinal);
            if (key < 0) return null;
            int open = xml.IndexOf("<string>", key, StringComparison.Ordinal);
            int close = open < 0 ? -1 : xml.IndexOf("</string>", open, StringComparison.Ordinal);
            if (open < 0 || close < 0) return null;
            // The 8 skips the length of the opening string tag.
            string text = xml.Substring(open + 8, close - open - 8).Trim();
            // A date with no zone is read as UTC.
            if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d))
                return d;
        }
        catch { }
        return null;
    }

    // ratchet kept in user prefs
    static DateTime ReadRatchet()
    {
        string s = UserPrefs.Get(RatchetKey, "");
        return !string.IsNullOrEmpty(s)
            && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var d)
            ? d : DateTime.MinValue;
    }

    static void WriteRatchet(DateTime utc)
    {
        // Write failures are ignored; the check then runs from the previous ratchet next time.
        try { UserPrefs.Set(RatchetKey, utc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)); UserPrefs.Flush(); }
        catch { }
    }

    // 2s timeout, any failure -> null.
    static DateTime? TryTrustedNow()
    {
        try
        {
            // The request is synchronous and bounded at two seconds, so Check can block launch for
            // that long when offline.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(2) };
            using (var req = new HttpRequestMessage(HttpMethod.Head, TimeUrl))
            using (var resp = http.Send(req))
                if (resp.Headers.Date is { } d) return d.UtcDateTime;
        }
        catch { }
        return null;
    }

}
