using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Avalonia.Common.Player;

/// <summary>
/// The in-window timecode entry cell. Digits fill HH:MM:SS:FF from the right: <c>1</c> → 00:00:00:01,
/// <c>12</c> → 00:00:00:12, <c>121</c> → 00:00:01:21. A separator closes the current field, which then
/// counts as two digits, padded with a zero. The ⁕00 key currently acts as a separator.
///
/// Sign: a leading + moves ahead, - moves back, relative to the current position; "-10" means ten
/// frames back. A sign is only taken on an empty entry; pressing the same sign again clears it, the
/// other sign flips it. Without a sign the value is an absolute timecode. Resolution happens at the
/// player's rate (<see cref="Resolve"/>).
/// </summary>
public sealed class TimecodeEntry
{
    private const int MaxDigits = 8, MaxFields = 4;

    private readonly List<string> _fields = new() { "" };
    private bool _signSeen;

    /// <summary>
    /// The leading direction: positive is ahead, negative is back, and zero is an absolute timecode.
    /// </summary>
    public int Sign { get; private set; }

    public bool IsEmpty => Sign == 0 && _fields.Count == 1 && _fields[0].Length == 0;

    /// <summary>
    /// Later fields are padded to two digits, so fields "1" and "5" become "105", shown as
    /// 00:00:01:05.
    /// </summary>
    private string Digits => string.Concat(_fields.Select((f, i) => i == 0 ? f : f.PadLeft(2, '0')));

    /// <summary>
    /// Add one digit, returning false when the eight-digit total would be exceeded or the current field is full.
    /// </summary>
    public bool TryAddDigit(int d)
    {
        if (d is < 0 or > 9) return false;
        int last = _fields.Count - 1;
        // The first field can hold all eight digits and fills from the right; any later field
        // holds at most two.
        if (last == 0 ? Digits.Length >= MaxDigits : _fields[last].Length >= 2) return false;
        _fields[last] += d;
        return true;
    }

    public void AddDigit(int d) => TryAddDigit(d);

    /// <summary>Separator key: pad the field and start the next. False at four fields or once the total reaches the digit cap.</summary>
    public bool TrySeparator()
    {
        // A new field reserves two digits, so a separator is refused once the digits so far plus
        // two would exceed eight.
        if (_fields.Count >= MaxFields || Digits.Length + 2 > MaxDigits) return false;
        _fields.Add("");
        return true;
    }

    public void AddSeparator() => TrySeparator();

    /// <summary>The ⁕00 key, currently a separator.</summary>
    public void AddDoubleZero() => AddSeparator();

    public void SetSign(int sign)
    {
        if (sign == 0) return;
        sign = Math.Sign(sign);
        if (!_signSeen)
        {
            // A sign is accepted only before anything has been typed, so it always stays a prefix.
            if (!IsEmpty) return;                 // a prefix, not a control inserted in the middle
            Sign = sign;
            _signSeen = true;
            return;
        }

        // After the first sign, the same sign cancels it back to absolute and the other sign flips
        // the direction.
        Sign = Sign == sign ? 0 : sign;
    }

    public void Backspace()
    {
        int last = _fields.Count - 1;
        // Backspace removes a digit first, then an empty field, and only on an empty entry clears
        // the sign.
        if (_fields[last].Length > 0) _fields[last] = _fields[last][..^1];
        else if (last > 0) _fields.RemoveAt(last);
        else
        {
            Sign = 0;
            _signSeen = false;
        }
    }

    /// <summary>HH:MM:SS:FF with a leading + or -, the partial field filled with zeros.</summary>
    public string Display
    {
        get
        {
            string d = Digits.PadLeft(MaxDigits, '0');
            string clock = $"{d[..2]}:{d.Substring(2, 2)}:{d.Substring(4, 2)}:{d[6..]}";
            return (Sign > 0 ? "+" : Sign < 0 ? "−" : "") + clock;
        }
    }

    /// <summary>The absolute frame count, ignoring any sign.</summary>
    public long Frames(int fps)
    {
        string d = Digits.PadLeft(MaxDigits, '0');
        long h = long.Parse(d[..2]), m = long.Parse(d[2..4]), s = long.Parse(d[4..6]), f = long.Parse(d[6..8]);
        // At 24 fps, 00:00:01:21 gives 1 × 24 + 21 = 45 frames. A zero or negative rate is treated
        // as 1 so the result stays defined.
        return ((h * 60 + m) * 60 + s) * Math.Max(1, fps) + f;
    }

    /// <summary>
    /// The frame to seek, against the current position. Absolute text is taken as is; signed text travels
    /// in the stated direction. Both clamp to the file's range rather than refusing at either end.
    /// </summary>
    public long Resolve(long current, int fps, long total)
    {
        // With the entry -10, current 100 and 24 fps, the target is 90. A result before the start
        // clamps to 0 and one past the end clamps to total - 1.
        long target = Sign == 0 ? Frames(fps) : current + Sign * Frames(fps);
        return Math.Clamp(target, 0, Math.Max(0, total - 1));
    }

    /// <summary>Back to empty, for the start of the next entry.</summary>
    public void Clear()
    {
        _fields.Clear();
        _fields.Add("");
        Sign = 0;
        _signSeen = false;
    }

    /// <summary>Typed or pasted timecode text into an entry. Null when the text is empty, holds anything
    /// but an optional leading sign, digits, spaces and the , . : ; separators, or overflows the entry.</summary>
    public static TimecodeEntry? FromText(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var e = new TimecodeEntry();
        string work = text.Trim();
        int index = 0;
        // Hyphen, en dash and minus sign are all taken as "back", so pasted text works.
        if (work[0] is '+' or '-' or '–' or '−')
        {
            e.SetSign(work[0] == '+' ? 1 : -1);
            index = 1;
        }

        bool any = false;
        for (; index < work.Length; index++)
        {
            char c = work[index];
            if (c is >= '0' and <= '9') { if (!e.TryAddDigit(c - '0')) return null; any = true; }
            else if (c == ' ') continue;
            else if (c is ',' or '.' or ':' or ';') { if (!e.TrySeparator()) return null; any = true; }
            else return null;
        }
        // Text made only of spaces after a sign yields null, not an empty entry.
        return any ? e : null;
    }
}
