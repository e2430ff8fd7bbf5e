using System.Diagnostics;
using SelreRa.Core.Decode;
using SelreRa.Core.Inference;
using SelreRa.Core.Reports;
using SelreRa.Core.TimedText;

namespace SelreRa.Core.QC;

public sealed partial class QcRunner
{
    /// <summary>
    /// Runs the QC checks the options switch on over one open frame source and returns the
    /// report. The optional collaborators (speech, captions, audio, language) are used only
    /// where the options ask for their checks.
    /// </summary>
    public Task<QcReport> RunAsync(
        IFrameSource source,
        AnalysisOptions? options,
        IProgress<CheckProgress>? progress = null,
        CancellationToken ct = default,
        IReadOnlyList<EditPoint>? preComputedCuts = null,
        IYuvFrameSource? sourceInfo = null,
        ISpeechTranscriber? speechTranscriber = null,
        ICaptionTrackExtractor? captionExtractor = null,
        IAudioWindowReader? audioWindows = null,
        IAudioLanguageDetector? audioLanguage = null,
        IFrameSource? warmupSource = null)
        => RunCoreAsync(source, options, progress, ct, audioLanguage, speechTranscriber,
            captionExtractor, audioWindows, sourceInfo, preComputedCuts, warmupSource);

    /// <summary>The state one run carries between its frame loop and its per-batch steps.</summary>
    private sealed partial class RunContext
    {
        internal QcRunner runner;
        internal AnalysisOptions options;
        internal IProgress<CheckProgress>? progress;
        internal CancellationToken ct;
        internal Stopwatch stopwatch;
        internal SessionInfo info;
        internal double fps;
        internal double intervalMs;
        internal int totalFrames;
        internal int frameIndex;
        internal GroupProgressTracker groupTracker;
        internal StreamWriter? verboseWriter;
        internal ActiveRun? activeRun;
        internal List<CompletedRun> completedRuns;
        internal List<PendingFrame> pendingFrames;
        internal List<PendingFrame>? inflightBatch;
        internal Task<IReadOnlyList<ClassificationResult>>? inflightTask;
        internal HashSet<int> editIndices;
        internal List<EditPoint> editPointRecords;
        internal int framesWithEdits;
        internal long _msClassifyBatch;
        internal int _classifyEligibleCount;
        internal Dictionary<int, string> thumbnails;
        internal Dictionary<BarStretch, int> barReplaced;
        internal IReadOnlyList<QcEvent> blackFrameEvents = Array.Empty<QcEvent>();
        internal double[] hashFraction = new double[1];
    }
}
