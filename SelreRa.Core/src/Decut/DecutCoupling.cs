using System;
using System.Collections.Generic;
using System.Linq;

namespace SelreRa.Core.Decut;

/// <summary>
/// The A↔B rosetta driven by the region strip. Regions are the authority; gaps hold
/// the last position with <see cref="FollowResult.Coasting"/> set. <see cref="MapAToB"/> returns null
/// for regions without a mapping — callers must treat null as "coast", not as a new position.
/// </summary>
public sealed class DecutCoupling
{
    private readonly IReadOnlyList<DecutRegion> _regions;
    private readonly long _framesA, _framesB;
    private readonly double _fpsA, _fpsB;

    /// <summary>
    /// -1 marks "no latch": Follow re-anchors on the next unmapped frame when _lastDriver is
    /// negative.
    /// </summary>
    private long _lastDriver = -1, _lastFollower = -1;

    public DecutCoupling(IReadOnlyList<DecutRegion> regions, long framesA, long framesB, double fpsA, double fpsB)
    {
        _regions = regions;
        _framesA = framesA;
        _framesB = framesB;
        // A non-positive rate falls back to 24 fps so the Sync division and multiply never use
        // zero or a negative rate.
        _fpsA = fpsA > 0 ? fpsA : 24d;
        _fpsB = fpsB > 0 ? fpsB : 24d;
    }

    public long FramesA => _framesA;
    public long FramesB => _framesB;

    /// <summary>Move and Replace are both-sided, everything else single-sided — the only case Map handles.</summary>
    private static bool Maps(DecutRegion r) => r.Operation is DecutOperation.Move or DecutOperation.Replace;

    /// <summary>Region owning A frame <c>a</c> by the assignment rule (A-in inclusive, A-out exclusive).</summary>
    public DecutRegion? RegionAtA(long a) => _regions.FirstOrDefault(r =>
        r.AFrameIn is { } i && r.AFrameOut is { } o && a >= i && a < o);

    public DecutRegion? RegionAtB(long b) => _regions.FirstOrDefault(r =>
        r.BFrameIn is { } i && r.BFrameOut is { } o && b >= i && b < o);

    /// <summary>
    /// A→B rosetta: remaps a Move/Replace region's A occupancy onto its B occupancy
    /// proportionally. Null when the region is not Move/Replace or has no mapping.
    /// </summary>
    public long? MapAToB(long aFrame)
    {
        var r = RegionAtA(aFrame);
        // Only Move and Replace carry a twin range; every other region, or no region, yields null
        // so the caller coasts.
        var bIn = r is not null && Maps(r) ? r.BFrameIn : null;
        if (bIn is not { } inB) return null;
        var along = aFrame - r!.AFrameIn!.Value;
        var fromLen = r.AFrameOut is { } o && r.AFrameIn is { } i ? (long?)(o - i) : null;
        var toLen = r.BFrameOut is { } bo ? (long?)(bo - inB) : null;
        return inB + Along(along, fromLen, toLen);
    }

    public long? MapBToA(long bFrame)
    {
        var r = RegionAtB(bFrame);
        var aIn = r is not null && Maps(r) ? r.AFrameIn : null;
        if (aIn is not { } inA) return null;
        var along = bFrame - r!.BFrameIn!.Value;
        var fromLen = r.BFrameOut is { } o && r.BFrameIn is { } i ? (long?)(o - i) : null;
        var toLen = r.AFrameOut is { } ao ? (long?)(ao - inA) : null;
        return inA + Along(along, fromLen, toLen);
    }

    /// <summary>Offset <c>d</c> into a span of <c>fromLen</c> frames, scaled onto a span of <c>toLen</c> frames; d when either is unknown or they match.</summary>
    private static long Along(long d, long? fromLen, long? toLen) =>
        fromLen is not { } f || toLen is not { } t || f <= 0 || t == f
            ? d
            : (long)Math.Floor((double)d * t / f + 1e-9);

    /// <summary>Header "Link frame offset" fill: frames by which <c>bFrame</c> sits behind <c>aFrame</c>.</summary>
    public static long LinkOffset(long aFrame, long bFrame) => bFrame - aFrame;

    /// <summary>Drop the coast latch (new playback episode / single-pane switch).</summary>
    public void ResetCoast() => _lastDriver = _lastFollower = -1;

    /// <summary>
    /// Resolves where the follower pane goes while the driver plays. Returns null in
    /// Free mode (nothing follows). Inside regions and the transport modes the result is exact;
    /// in pure gaps coasting holds the last report frame with <see cref="FollowResult.Coasting"/> set.
    /// </summary>
    public FollowResult? Follow(DecutTransportMode mode, bool driverIsA, long frame, long linkOffset = 0)
    {
        var frames = driverIsA ? _framesB : _framesA;
        switch (mode)
        {
            case DecutTransportMode.Free:
                return null;
            case DecutTransportMode.Sync:
            {
                // Proportional timecode slave: both panes at the same position in seconds.
                var fromFps = driverIsA ? _fpsA : _fpsB;
                var toFps = driverIsA ? _fpsB : _fpsA;
                // Example: frame 48 at 24 fps driving a 30 fps follower gives 48/24*30 = 60.
                return Clamp((long)Math.Round(frame / fromFps * toFps), frames);
            }
            case DecutTransportMode.Link:
                // B sits linkOffset frames after A, so driving from B subtracts the offset.
                return Clamp(driverIsA ? frame + linkOffset : frame - linkOffset, frames);
            default:
            {
                var mapped = driverIsA ? MapAToB(frame) : MapBToA(frame);
                if (mapped is { } m)
                {
                    // Every exact hit refreshes the latch, so a following gap coasts on from the
                    // last mapped pair.
                    _lastDriver = frame;
                    _lastFollower = m;
                    return Clamp(m, frames);
                }
                // Gap / unmapped: anchor the follower at its region twin once and hold it,
                // coasting, until the driver returns.
                if (_lastDriver < 0 || frame < _lastDriver)
                {
                    var own = driverIsA ? RegionAtA(frame) : RegionAtB(frame);
                    if (own is not null)
                    {
                        var anchor = driverIsA ? own.AFrameIn : own.BFrameIn;
                        var aF = anchor is { } an ? an : frame;
                        var twin = driverIsA ? own.BFrameIn : own.AFrameIn;
                        // With no twin in-frame, the follower aims at the far end of the last
                        // mapped region before the anchor.
                        var bF = twin is { } bt ? bt : driverIsA ? NearestB(aF) : NearestA(aF);
                        _lastDriver = aF;
                        _lastFollower = bF;
                    }
                    else return Clamp(0, frames, coasting: true);
                }
                // Coasting advances one follower frame per driver frame from the latched pair,
                // then clamps.
                return Clamp(_lastFollower + (frame - _lastDriver), frames, coasting: true);
            }
        }
    }

    private static FollowResult Clamp(long f, long frames, bool coasting = false)
        => frames <= 0 ? new FollowResult(0, true, coasting)
         : f < 0 ? new FollowResult(0, false, coasting)
         : f > frames - 1 ? new FollowResult(frames - 1, true, coasting)
         : new FollowResult(f, false, coasting);

    /// <summary>
    /// Where a region's panes should aim — each side's in-frame, or the nearest mapped frame
    /// when that side is missing, clamped to the clip.
    /// </summary>
    public (long AFrame, long BFrame) RegionTarget(DecutRegion r)
    {
        long a = r.AFrameIn ?? NearestA(r.BFrameIn ?? 0);
        long b = r.BFrameIn ?? NearestB(r.AFrameIn ?? 0);
        // Math.Max keeps the upper bound at 0 for empty clips, since Math.Clamp throws when max is
        // below min.
        return (Math.Clamp(a, 0, Math.Max(0, _framesA - 1)), Math.Clamp(b, 0, Math.Max(0, _framesB - 1)));
    }

    /// <summary>Far side for a missing B frame: the latest B out of the mapped regions ending at or before <c>aFrame</c>.</summary>
    public long NearestB(long aFrame) =>
        _regions.Where(r => Maps(r) && r.AFrameOut is { } o && o <= aFrame && r.BFrameOut is not null)
                .Select(r => r.BFrameOut!.Value).DefaultIfEmpty(0).Max();

    public long NearestA(long bFrame) =>
        _regions.Where(r => Maps(r) && r.BFrameOut is { } o && o <= bFrame && r.AFrameOut is not null)
                .Select(r => r.AFrameOut!.Value).DefaultIfEmpty(0).Max();

    /// <summary>
    /// Identify mode read-back: the (A,B) frame pair a region pins while Identify is on.
    /// A mapped region with all four frames pins both sides at the cursor's distance into it,
    /// clamped to the shorter span; any other region falls back to <see cref="RegionTarget"/> and
    /// <c>FromCursor</c> is false.
    /// </summary>
    public (long AFrame, long BFrame, bool FromCursor) IdentifyAt(DecutRegion r, bool onA, long frame)
    {
        if (Maps(r) && r.AFrameIn is { } ai && r.AFrameOut is { } ao && r.BFrameIn is { } bi && r.BFrameOut is { } bo)
        {
            var len = Math.Min(ao - ai, bo - bi);
            // Clamping to the shorter span keeps both ai+rel and bi+rel inside their regions;
            // len-1 is floored at 0 for empty spans.
            var rel = Math.Clamp(frame - (onA ? ai : bi), 0, Math.Max(0, len - 1));
            return (ai + rel, bi + rel, true);
        }
        var (a, b) = RegionTarget(r);
        return (a, b, false);
    }

    /// <summary>
    /// Twin regions: a Move's twin is its source region; a Delete's twins are the Moves sourced
    /// from it. Returns an empty list when the region has no twin.
    /// </summary>
    public IReadOnlyList<DecutRegion> Twins(DecutRegion r)
    {
        if (r.Operation is DecutOperation.Move && r.MoveSourceId is not null)
            return _regions.Where(x => x.Id == r.MoveSourceId).ToList();
        if (r.Operation is DecutOperation.Delete)
            return _regions.Where(x => x.Operation == DecutOperation.Move && x.MoveSourceId == r.Id).ToList();
        return Array.Empty<DecutRegion>();
    }

    /// <summary>
    /// The region adjacent to <c>current</c> in the previous/next direction, or null at the edge.
    /// </summary>
    public DecutRegion? Neighbour(DecutRegion? current, bool next)
    {
        if (_regions.Count == 0) return null;
        // IndexOf uses the region's equality; a current not in the list gives -1, so next returns
        // the first region and previous returns null.
        int idx = current is null ? -1 : _regions.ToList().IndexOf(current);
        int target = next ? idx + 1 : idx - 1;
        return target < 0 || target >= _regions.Count ? null : _regions[target];
    }
}
