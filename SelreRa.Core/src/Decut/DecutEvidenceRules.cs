using System.Globalization;

namespace SelreRa.Core.Decut;

/// <summary>
/// The decision rules of the new Decut matcher
/// (diff-to-other-camera-footage-plan-2026-05-27-733.md).
///
/// Every threshold on this screen is named and in one place. Changing a value
/// must be one edit, and it must need saying whether the thing is wanted:
/// per the July review ("no guessing at a threshold that has not been
/// measured"), these numbers are the nominated starting points taken from the
/// plan's measured figures, not measured results of their own. The measurement
/// lives where the numbers come from; these values have to be re-checked
/// against the full acceptance run
/// (diff-to-other-camera-footage-plan-2026-05-27-733-tasks-1-to-4.md).
///
/// Everything in this file is pure. No ffmpeg, no clock, no file: a caller
/// measures the evidence and passes it in, which is what lets every decision
/// be drilled without media.
/// </summary>
public static class DecutEvidenceRules
{
    // ---- the frame-distinctness guard ----

    /// <summary>
    /// The guard is satisfied when at least this share of the shorter clip's
    /// selected frames are distinct from one another. 30% is the plan's
    /// measured starting point: the broken clip measured 0.8% and the
    /// genuinely-matching clip 69.2%.
    /// </summary>
    public const double GuardMinDistinct = 0.3;

    /// <summary>
    /// The guard is also satisfied when at least this share of those distinct
    /// frames is found in the other clip. Same measured starting point.
    /// </summary>
    public const double GuardMinShared = 0.5;

    // ---- the audio verdict (rule 3) ----

    /// <summary>
    /// Two clips whose audio hashes differ on no more than this share of the
    /// compared frames are the same audio, within the hash's measured bit
    /// noise (the matching control differed on none of 561 at threshold 6;
    /// see <see cref="SelreRa.Core.Audio.AudioSync.HashThreshold"/>).
    /// </summary>
    public const double AudioAgreeMax = 0.10;

    /// <summary>
    /// Audio that differs on at least this share of the compared frames is a
    /// different recording rather than a clip whose micro-noise differs. The
    /// plan draws "agrees" and "differs" from the measured control and the
    /// measured different-recording figures; this line is between them.
    /// </summary>
    public const double AudioDifferMin = 0.20;

    /// <summary>
    /// Audio that is silent for at least this share of the compared frames in
    /// both clips is <see cref="AudioState.Silent"/>: the frames agree only
    /// because there is nothing there.
    /// </summary>
    public const double AudioSilentMin = 0.9;

    // ---- the three coverage ratios ----

    /// <summary>
    /// A region this big relative to the shorter clip is "the whole picture is
    /// shared", which supports "same footage" together with everything else.
    /// The plan's numbers are 99% for a genuine pair and 65% for different
    /// recordings.
    /// </summary>
    public const double CoverageFull = 0.90;

    /// <summary>
    /// No real coverage: below 5% of the shorter clip nothing is being shared,
    /// and "different" is not far off even without the other two conditions.
    /// </summary>
    public const double CoverageNone = 0.05;

    /// <summary>
    /// The two clips are the same length when their ratio is at least this.
    /// The plan's numbers: 1.00 for a genuine pair, 0.64 for different
    /// recordings, 0.28 for the broken clip.
    /// </summary>
    public const double LengthAlike = 0.98;

    // ---- guard evidence ----

    /// <summary>
    /// Measure frame distinctness and cross-clip sharing from the two clips'
    /// selected frames. "Distinct" is bit equality, so it spends no threshold
    /// of its own.
    /// </summary>
    public static DecutGuardEvidence Guard<T>(
        IReadOnlyList<T> hashesA,
        IReadOnlyList<T> hashesB)
    {
        var shortHashes = hashesA.Count <= hashesB.Count ? hashesA : hashesB;
        // When both lists have the same count, A is taken as the shorter one, and the other list
        // is always the remaining one, even when both arguments are the same instance.
        var otherHashes = ReferenceEquals(shortHashes, hashesA) ? hashesB : hashesA;

        // An empty shorter clip fails the guard outright instead of dividing by zero: with no
        // frames there is nothing to show distinct or shared.
        if (shortHashes.Count == 0)
        {
            return new DecutGuardEvidence(0, 0, Passes: false);
        }

        var distinctShort = new HashSet<T>(shortHashes);
        var otherSet = new HashSet<T>(otherHashes);
        // Duplicates lower this share. For example, 100 selected frames holding 30 distinct hashes
        // give 0.30, which just meets GuardMinDistinct.
        var distinctShare = (double)distinctShort.Count / shortHashes.Count;
        // The share is taken over distinct frames, not all frames, so one repeated static frame
        // found in the other clip cannot carry the guard. The zero branch is never reached because
        // a non-empty list has at least one distinct value.
        var sharedShare = distinctShort.Count == 0
            ? 0
            : (double)distinctShort.Count(otherSet.Contains) / distinctShort.Count;

        // Both conditions must hold for the guard to pass. A low distinct share fails even when
        // every distinct frame is shared.
        return new DecutGuardEvidence(
            distinctShare,
            sharedShare,
            Passes: distinctShare >= GuardMinDistinct && sharedShare >= GuardMinShared);
    }

    // ---- coverage ----

    /// <summary>
    /// The three coverage ratios, over a region list. Only copy and insert
    /// regions carry frames the two clips share (a scene change
    /// and a gap are the two clips' difference, so neither belongs in the
    /// shared length).
    /// </summary>
    public static DecutCoverage Coverage(
        IReadOnlyList<DecutRegion> regions,
        ClipInfo a,
        ClipInfo b,
        int framesA,
        int framesB)
    {
        long shared = 0;
        long longestShared = 0;
        foreach (var region in regions)
        {
            // Scene-change and gap regions are skipped, so they count toward neither the shared
            // total nor the longest run.
            if (region.Operation is not (DecutOperation.Match or DecutOperation.Insert))
            {
                continue;
            }
            // A region without both A-side bounds has no measurable length and adds nothing.
            if (region.AFrameIn is not { } inA || region.AFrameOut is not { } outA)
            {
                continue;
            }
            // The length is measured on clip A only. The out bound is exclusive, so in 10 and out
            // 40 gives 30 shared frames.
            var length = outA - inA;
            shared += length;
            // Insert regions add to the shared total, but only a copy region can be the longest
            // shared run.
            if (region.Operation == DecutOperation.Match)
            {
                longestShared = Math.Max(longestShared, length);
            }
        }

        // Each ratio falls back to 0 when its divisor is zero, so an empty clip yields zero
        // coverage instead of NaN or infinity.
        var shorter = Math.Min(framesA, framesB);
        var longer = Math.Max(framesA, framesB);

        // For example, 900 shared frames with clips of 1000 and 1200 frames give OfShorter 0.90,
        // OfA 0.90, OfB 0.75 and LengthRatio 0.833.
        return new DecutCoverage(
            OfShorter: shorter > 0 ? (double)shared / shorter : 0,
            OfA: framesA > 0 ? (double)shared / framesA : 0,
            OfB: framesB > 0 ? (double)shared / framesB : 0,
            SharedFrames: shared,
            LongestRun: longestShared,
            LengthRatio: longer > 0 ? (double)shorter / longer : 0);
    }

    // ---- audio comparison (rule 3) ----

    /// <summary>
    /// Compare the audio hash per matched frame across every copied region.
    /// Counted-with-zero-in-both frames are tracked separately: they are
    /// silence agreeing, on which no claim by itself is made.
    /// </summary>
    public static DecutAudioEvidence Audio(
        IReadOnlyList<DecutRegion> regions,
        uint[] audioA,
        uint[] audioB,
        int threshold)
    {
        // Missing audio on either side is Unavailable and is not treated as disagreement, so
        // Classify never reads it as Differ.
        if (audioA.Length == 0 || audioB.Length == 0)
        {
            return new DecutAudioEvidence(AudioState.Unavailable, 0, 0, 0, 0);
        }

        long compared = 0;
        long differ = 0;
        long bothSilent = 0;
        double distanceSum = 0;

        foreach (var region in regions)
        {
            // Only copy regions are used because they pair an A frame with a B frame one to one.
            // An insert has no B position to step through.
            if (region.Operation != DecutOperation.Match
                || region.AFrameIn is not { } inA
                || region.AFrameOut is not { } outA
                || region.BFrameIn is not { } inB)
            {
                continue;
            }
            var length = outA - inA;
            for (long i = 0; i < length; i++)
            {
                var ia = inA + i;
                var ib = inB + i;
                // Frames outside either hash array are skipped and not counted as differing, so a
                // region that runs past the end of the audio only shrinks the compared count.
                if (ia < 0 || ia >= audioA.Length || ib < 0 || ib >= audioB.Length)
                {
                    continue;
                }
                var hashA = audioA[ia];
                var hashB = audioB[ib];
                var distance = DecutAudioHasher.HammingDistance(hashA, hashB);
                compared++;
                distanceSum += distance;
                // Distance equal to the threshold still counts as agreeing. Only a distance
                // strictly above it differs.
                if (distance > threshold)
                {
                    differ++;
                }
                // Silent frames are counted whether or not they also passed the distance test, so
                // a frame can appear in both the differ and the silent counts.
                if (hashA == 0 && hashB == 0)
                {
                    bothSilent++;
                }
            }
        }

        // When every copied frame fell out of range, there is nothing to judge, and the result is
        // the same Unavailable as having no audio.
        if (compared == 0)
        {
            return new DecutAudioEvidence(AudioState.Unavailable, 0, 0, 0, 0);
        }

        var differShare = (double)differ / compared;
        var silentShare = (double)bothSilent / compared;

        // The order matters. Silence is checked first so that zero hashes agreeing is never
        // reported as Agree. Between the agree and differ lines, for example a 15% differ share,
        // the state is Mixed.
        var state = silentShare >= AudioSilentMin
            ? AudioState.Silent
            : differShare <= AudioAgreeMax
                ? AudioState.Agree
                : differShare >= AudioDifferMin
                    ? AudioState.Differ
                    : AudioState.Mixed;

        // The compared count is narrowed to int here.
        return new DecutAudioEvidence(
            state,
            (int)compared,
            differShare,
            distanceSum / compared,
            silentShare);
    }

    /// <summary>
    /// The shortfall text the guard evidence gives an honest cannot-tell
    /// sentence to quote. It names the measured shares against the thresholds
    /// and what was wrong, and never says "different".
    /// </summary>
    public static string GuardShortfall(DecutGuardEvidence g, bool its = false)
    {
        static string Pc(double x) =>
            (x * 100).ToString("0", CultureInfo.InvariantCulture) + "%";
        // When both shares meet their thresholds, the last branch gives a passing sentence instead
        // of a shortfall.
        var staticPic = g.DistinctShare < GuardMinDistinct;
        var notShared = g.SharedShare < GuardMinShared;
        var pic = $"the picture is too static to prove it (only {Pc(g.DistinctShare)} "
                + $"of the frames are distinct, {Pc(GuardMinDistinct)} needed)";
        var share = $"only {Pc(g.SharedShare)} of {(its ? "its" : "the shorter clip's")} "
                  + $"distinct frames are found in the other clip ({Pc(GuardMinShared)} needed)";
        return staticPic && notShared
            ? $"{pic}, and {share}"
            : staticPic
                ? pic
                : notShared
                    ? share
                    : "the frames are distinct enough to trust the match";
    }

    // ---- the verdict ----

    /// <summary>
    /// The verdict and why. The input the six categories are allowed to be,
    /// per the plan's decision rules 1 to 8. Rule 1 (an unavailable or
    /// undecodable input is CannotTell) and rule 2 (no comparison was done:
    /// one clip's frames are too static) are taken at their sources: the
    /// matcher documents it does not run an unavailable clip or a clip that
    /// fails its guard, so this method is runnable as documented without
    /// those facts (<see cref="DecutClassificationTests"/>).
    /// </summary>
    public static DecutVerdict Classify(
        DecutCoverage cov,
        DecutGuardEvidence guard,
        DecutAudioEvidence audio,
        DecutIdentityEvidence id)
    {
        var why = new List<string>();
        // Every exit goes through V, so the final reason is always appended after any reasons
        // already collected.
        DecutVerdict V(DecutRelation r, string reason, string headline)
        {
            why.Add(reason);
            return new DecutVerdict(r, why, headline);
        }

        // This value is formatted with the current culture, unlike the invariant format in
        // GuardShortfall.
        var pct = (cov.OfShorter * 100).ToString("0") + "%";
        var guardShortfall = GuardShortfall(guard);
        var itsShortfall = GuardShortfall(guard, its: true);
        var wellCovered = cov.OfShorter >= CoverageFull;

        // 1. identity that disagrees, stated before any media comparison
        //    (the plan: "conflict" names exactly this).
        if (id.Umid == IdentityAgreement.Differ)
        {
            // A differing clip ID decides Different unless the picture is both at least 90%
            // covered and passes the guard. In that case the result is CannotTell, never Same.
            if (!wellCovered || !guard.Passes)
            {
                if (!wellCovered)
                {
                    return V(DecutRelation.Different,
                        $"the clip IDs differ and only {pct} of the picture matches",
                        $"The camera clip IDs differ, and only {pct} of the picture matches.");
                }
                return V(DecutRelation.Different,
                    $"the clip IDs differ, and the matching picture cannot outweigh them: {guardShortfall}",
                    $"The camera clip IDs differ, and the matching picture is not strong enough to " +
                    $"outweigh them: {itsShortfall}.");
            }
            return V(DecutRelation.CannotTell,
                $"the clip IDs differ but {pct} of the shorter clip's varied picture matches: the evidence conflicts",
                $"The evidence conflicts: {pct} of the picture matches, but the camera clip IDs say these are different clips.");
        }

        // 2. Almost no shared picture. Below 5% of the shorter clip nothing is
        //    being shared, and "different" is not far off.
        if (cov.OfShorter < CoverageNone)
        {
            return V(DecutRelation.Different, "no shared picture",
                cov.SharedFrames == 0
                    ? "No frame of one clip is in the other."
                    : $"Almost no picture is shared: {pct} of the shorter clip, less than {CoverageNone * 100:0}%.");
        }

        var equalLength = cov.LengthRatio >= LengthAlike;

        if (wellCovered)
        {
            if (guard.Passes)
            {
                // A guarded full match is never called Different on audio. Differing or mixed
                // audio lowers it only to Related.
                if (audio.State == AudioState.Differ)
                {
                    return V(DecutRelation.Related,
                        $"the picture matches ({pct}) but the audio is a different recording",
                        $"The same picture ({pct} matches), but the audio is a different recording.");
                }
                if (audio.State == AudioState.Mixed)
                {
                    return V(DecutRelation.Related,
                        $"the picture matches ({pct}) and the audio partly differs",
                        $"The same picture ({pct} matches), but part of the audio differs.");
                }

                why.Add($"the picture matches ({pct}) and the frames are distinct enough to trust it");
                if (audio.State == AudioState.Agree)
                {
                    why.Add("the audio agrees");
                }
                // With audio that is Silent or Unavailable, a guarded full match of equal length
                // is still Same. Audio only adds to the sentence.
                if (!equalLength)
                {
                    return V(DecutRelation.Related,
                        "the lengths differ: one is a trimmed or extended version of the other",
                        $"One is a trimmed or extended version of the other: {pct} of the shorter clip is in the longer one.");
                }
                return V(DecutRelation.Same,
                    "the clips are the same length",
                    $"The same footage: {pct} of the picture matches" +
                    $"{(audio.State == AudioState.Agree ? ", the audio agrees" : "")} and the clips are the same length.");
            }

            // From here the picture alone cannot decide. Only audio, timecode or creation time can
            // settle the verdict, and anything short of that is CannotTell.
            why.Add($"{pct} of the picture matches, but {guardShortfall}");
            // Rule 6: "different" can only be asserted by audio that actually
            // differs, or by timecode that differs while the audio does not agree.
            if (audio.State == AudioState.Differ)
            {
                return V(DecutRelation.Different,
                    "the audio is a different recording",
                    "The audio is a different recording, and the matching picture is not strong enough to say otherwise.");
            }
            if (id.Timecode == IdentityAgreement.Differ && audio.State != AudioState.Agree)
            {
                return V(DecutRelation.Different,
                    "the timecodes differ",
                    "The timecodes differ, and the matching picture is not strong enough to say otherwise.");
            }
            var confirmed = id.Timecode == IdentityAgreement.Agree
                            || id.CreationTime == IdentityAgreement.Agree;
            // When both timecode and creation time agree, the sentence names the timecode.
            var confirmer = id.Timecode == IdentityAgreement.Agree ? "timecode" : "creation time";
            if (audio.State == AudioState.Agree && confirmed)
            {
                if (!equalLength)
                {
                    return V(DecutRelation.Related,
                        "the audio and timecode agree but the lengths differ",
                        $"The picture, the audio and the {confirmer} agree, but the lengths differ: one is trimmed or extended.");
                }
                // Only here is there enough to call it the same recording: the
                // picture is largely shared, the audio agrees, the lengths are
                // the same, and a timecode or a creation time confirms it.
                return V(DecutRelation.Same,
                    "the audio agrees and the timecode or creation time agrees",
                    $"The same recording: the picture, the audio and the {confirmer} agree.");
            }

            string why2;
            if (audio.State == AudioState.Agree)
            {
                // Agreeing audio with a differing timecode is reported as a conflict and not as
                // Different, because the timecode rule above needs audio that does not agree.
                why2 = id.Timecode != IdentityAgreement.Differ
                    ? "the audio agrees but no timecode or creation time confirms it"
                    : "the audio agrees but the timecodes differ: the evidence conflicts";
                return V(DecutRelation.CannotTell, why2,
                    id.Timecode != IdentityAgreement.Differ
                        ? $"{pct} of the picture and the audio match, but {itsShortfall}, and " +
                          "no timecode or creation time confirms it. This is not a finding that the clips differ."
                        : $"The evidence conflicts: {pct} of the picture and the audio match, but " +
                          $"the timecodes differ and {itsShortfall}.");
            }

            // The default arm covers Unavailable. Differ never reaches this point because it
            // returned above.
            var m2 = audio.State switch
            {
                AudioState.Mixed => "the audio only partly agrees",
                AudioState.Silent => "the audio is silent",
                _ => "there is no audio to compare",
            };
            var otherMissing = confirmed
                ? $"only the {confirmer} agrees"
                : "no timecode or creation time matches";
            why2 = $"{m2}, and {otherMissing}";
            return V(DecutRelation.CannotTell, why2,
                $"{pct} of the picture matches, but {itsShortfall}; {m2}, and {otherMissing}. This is not a finding that the clips differ.");
        }

        // Partial overlap: the same camera was still in shot across the two
        // recordings, but the pair does not support "same footage".
        if (!guard.Passes)
        {
            return V(DecutRelation.CannotTell,
                $"{pct} of the picture matches, but {guardShortfall}",
                $"{pct} of the shorter clip's picture matches, but {itsShortfall}. This is not a finding that the clips differ.");
        }
        return V(DecutRelation.Related,
            $"part of the picture is shared ({pct} of the shorter clip)",
            $"Part of the picture is shared: {pct} of the shorter clip is in the other.");
    }
}
