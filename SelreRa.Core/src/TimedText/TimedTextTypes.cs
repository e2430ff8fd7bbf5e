namespace SelreRa.Core.TimedText;

/// <summary>Reads one timed-text resource into a track.</summary>
public interface ITimedTextLoader
{
    /// <summary>The format this loader reads; stamped onto every track it returns.</summary>
    TimedTextSource Source { get; }

    Task<TimedTextTrack> LoadAsync(string resourcePath, TimedTextResourceLocator? locator = null, CancellationToken ct = default);
}

/// <summary>Pulls the caption tracks embedded in a media file.</summary>
public interface ICaptionTrackExtractor
{
    IEnumerable<TimedTextTrack> Extract(string mediaPath, CancellationToken ct = default);
}

/// <summary>The format a track was read from.</summary>
public enum TimedTextSource { SmpteXml, InteropXml, Srt, Vtt, Ttml }

public enum TimedTextKind { Subtitle, ClosedCaption, OpenCaption }

/// <summary>The DCP subtitle standard a track follows, by its XML namespace.</summary>
public enum SubtitleStandard { Interop, Xml2007, Xml2010, Xml2014, Png }

public enum HAlign { Left, Center, Right }

public enum VAlign { Top, Center, Bottom }

public enum FontWeight { Normal, Bold }

public enum EffectKind { None, Border, Shadow }

/// <summary>The layer that set a style attribute, in rising precedence.</summary>
public enum StyleSource { Standard, StyleRemap, XmlAttribute }

public enum ScriptKind { Normal, Super, Sub }

public enum TextDirection { Ltr, Rtl, Ttb, Btt, Horizontal = Ltr, BottomToTopVertical = Btt }

public enum RotateKind { None, Left, Right, Clockwise = Right }

public enum RubyPosition { Before, After, Right = Before }
