/*
 * Holds QC result records: a completed run whose peak, average and frame-count values are init
 * properties and which deconstructs into twelve positional values, plus a six-value positional
 * result record.
 */
using SelreRa.Core.Tiling;

namespace SelreRa.Core.QC;

public sealed partial class QcRunner
{
    private sealed partial record CompletedRun
    {
        /// <summary>
        /// Each of these four properties starts from the same-named constructor parameter but stays
        /// init-settable, so a with-expression can replace one while the rest carry over.
        /// </summary>
        public long PeakMs { get; init; } = PeakMs;
        public TileBox? PeakTileBox { get; init; } = PeakTileBox;
        public float AvgConf { get; init; } = AvgConf;
        public int FrameCount { get; init; } = FrameCount;

        /// <summary>
        /// Callers deconstruct by position, so this out order is the contract; StartMs/EndMs,
        /// StartIndex/EndIndex and PeakConf/AvgConf share types, so reordering them would swap
        /// values without a compile error.
        /// </summary>
        public void Deconstruct(
            out string ClassName,
            out long StartMs,
            out long EndMs,
            out int StartIndex,
            out int EndIndex,
            out string StartTimecode,
            out string EndTimecode,
            out float PeakConf,
            out long PeakMs,
            out TileBox? PeakTileBox,
            out float AvgConf,
            out int FrameCount)
        {
            ClassName = this.ClassName;
            StartMs = this.StartMs;
            EndMs = this.EndMs;
            StartIndex = this.StartIndex;
            EndIndex = this.EndIndex;
            StartTimecode = this.StartTimecode;
            EndTimecode = this.EndTimecode;
            PeakConf = this.PeakConf;
            PeakMs = this.PeakMs;
            PeakTileBox = this.PeakTileBox;
            AvgConf = this.AvgConf;
            FrameCount = this.FrameCount;
        }
    }

    /// <summary>
    /// Positional record: equality compares all six values, and deconstruction follows this
    /// parameter order.
    /// </summary>
    internal sealed record ActivePictureResult(
        int WidthPx,
        int HeightPx,
        double Ar,
        string PresetLabel,
        bool UsedBothEdges,
        string HintText);
}
