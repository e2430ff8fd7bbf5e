namespace SelreRa.Core.Scopes;

/// <summary>What one analysis pass gathers. The composite members name the sets a scope mode needs.</summary>
[Flags]
public enum ScopeChannels
{
    None = 0,
    Luma = 1,
    Red = 2,
    Green = 4,
    Blue = 8,
    Cb = 16,
    Cr = 32,
    Vector = 64,
    Histogram = 128,
    Chromaticity = 256,
    Overlay = Luma,
    Parade = Red | Green | Blue,
    YCbCrParade = Luma | Cb | Cr,
    Cie = Vector | Chromaticity,
    CieLegacy = Chromaticity,
    All = Luma | Red | Green | Blue | Cb | Cr | Vector | Histogram | Chromaticity,
}

/// <summary>How counts map to trace brightness.</summary>
public enum ScopeCurve { Linear, Sqrt, Log, Reinhard = Sqrt, Filmic = Log }

/// <summary>The scope shown. The first six follow the order of the mode buttons.</summary>
public enum ScopeMode
{
    Waveform,
    Overlay,
    Parade,
    YCbCrParade,
    Vectorscope,
    Histogram,
    HueMask,
    FalseColour,
    ClipMap,
    Cie,
    LumaWaveform,
}

/// <summary>The graticule's numbering.</summary>
public enum ScopeScale { Codes, Percent, Bits8 }

/// <summary>The code range a picture is read in.</summary>
public enum ScopeRange { Full, Legal }

/// <summary>How a picture is read: its luma weights and its code range.</summary>
public sealed record ScopeInterpretation(string Matrix, (double Kr, double Kg, double Kb) Weights, ScopeRange Range)
{
    public static ScopeInterpretation Default { get; } = new("BT.709", (0.2126, 0.7152, 0.0722), ScopeRange.Full);

    public string Label => Matrix + (Range == ScopeRange.Legal ? " · legal range" : " · full range");

    /// <summary>A normalised level (0..1) as a 10-bit code of this reading.</summary>
    public double Code10(double level) => Range == ScopeRange.Legal ? 64 + level * 876 : level * 1023;
}

/// <summary>
/// The part of a scope's plane in view, in normalised units: X0..X1 across, Y0..Y1 up.
/// </summary>
public readonly record struct ScopeWindow(double X0, double X1, double Y0, double Y1)
{
    public static ScopeWindow Full => new(0, 1, 0, 1);
    public bool IsFull => this == Full;

    public double DX => X1 - X0;
    public double DY => Y1 - Y0;

    /// <summary>Magnification against the full plane, on the tighter axis.</summary>
    public double Zoom => 1 / Math.Max(1e-9, Math.Min(DX, DY));

    /// <summary>Zoom by <paramref name="factor"/> about a plane point, on the axes asked for.</summary>
    public ScopeWindow ZoomAbout(double nx, double ny, double factor, bool horizontal, bool vertical)
    {
        double f = factor <= 0 ? 1 : factor;
        var (x0, x1) = horizontal ? (nx - (nx - X0) / f, nx + (X1 - nx) / f) : (X0, X1);
        var (y0, y1) = vertical ? (ny - (ny - Y0) / f, ny + (Y1 - ny) / f) : (Y0, Y1);
        return new(x0, x1, y0, y1);
    }

    public ScopeWindow Pan(double dx, double dy) => new(X0 + dx, X1 + dx, Y0 + dy, Y1 + dy);

    /// <summary>A plane point in a view of <paramref name="width"/> by <paramref name="height"/> pixels, y down.</summary>
    public (double X, double Y) ToView(double nx, double ny, double width, double height)
        => ((nx - X0) / DX * width, (1 - (ny - Y0) / DY) * height);
}

/// <summary>One frame's level, clipping and chroma numbers. Samples is 0 when nothing was measured.</summary>
public readonly record struct ScopeStats(
    double YMin, double YAvg, double YMax,
    double CbMin, double CbMax, double CrMin, double CrMax,
    double MaxSaturation,
    double PctFloor, double PctCeiling,
    double PctRedClipped, double PctGreenClipped, double PctBlueClipped,
    long Samples);

/// <summary>What <see cref="ScopeAnalyzer.Analyze"/> gathers from one picture.</summary>
public sealed class ScopeFrame
{
    internal readonly Dictionary<ScopeChannels, uint[]> _wave = new();
    internal readonly Dictionary<ScopeChannels, uint[]> _hist = new();

    public ScopeFrame(int columns, int width, int height, ScopeInterpretation interpretation,
                      ScopeChannels channels = ScopeChannels.All)
    {
        Columns = columns;
        Width = width;
        Height = height;
        Interpretation = interpretation;
        Channels = channels;
    }

    /// <summary>Waveform columns: each holds 256 level bins.</summary>
    public int Columns { get; }
    public int Width { get; }
    public int Height { get; }
    public ScopeInterpretation Interpretation { get; }
    public ScopeChannels Channels { get; }

    /// <summary>Rows sampled per waveform column.</summary>
    public int RowsPerColumn { get; internal set; }

    /// <summary>Per channel, <see cref="Columns"/> × 256 counts.</summary>
    public IReadOnlyDictionary<ScopeChannels, uint[]> Wave => _wave;

    /// <summary>Per channel, 256 counts.</summary>
    public IReadOnlyDictionary<ScopeChannels, uint[]> Histogram => _hist;

    /// <summary>Cb/Cr plane, 512 × 512, Cr up.</summary>
    public uint[]? Vector { get; internal set; }

    /// <summary>CIE 1931 xy plane, 512 × 512.</summary>
    public uint[]? Chromaticity { get; internal set; }

    public ScopeStats Stats { get; internal set; }
}
