/*
 * Turns a list of capture jobs, or the numbers of a training run, into a QcRunCardState for the
 * run card, with one static method for each stage: ready, starting, running and finished. Capture
 * progress is weighted by image count, taken from each job's Expected and Written, rather than by
 * how many jobs have run, and the per-job pips come from Pips. Training progress is epochsDone
 * over epochsMax. No state is kept between calls, so the caller picks the method that matches the
 * run's stage and calls it again on each refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelreRa.Core.QC;

namespace SelreRa.Core.Prep;

public static class LabRunCard
{
    /// <summary>
    /// Only jobs in the "Waiting" state count here; the image total sums their Expected, so a queue
    /// of 2 waiting jobs expecting 400 and 600 reads "2 jobs waiting" and "About 1,000 images in
    /// all".
    /// </summary>
    public static QcRunCardState CaptureReady(IReadOnlyList<LabCaptureJobView> jobs)
    {
        var waiting = jobs.Count(j => j.State == "Waiting");
        var waitingImages = jobs.Where(j => j.State == "Waiting").Sum(j => j.Expected);

        return new QcRunCardState(
            Running: false,
            Eyebrow: "Ready",
            Headline: waiting == 1 ? "1 job waiting" : waiting == 0 ? "Nothing waiting" : $"{waiting} jobs waiting",
            Fraction: 0,
            Remaining: null,
            Detail: waiting == 0
                ? "Add a video, class and stretch to the queue"
                : $"About {waitingImages:N0} images in all",
            Counts: "Run Queue",
            Pips: Pips(jobs));
    }

    public static QcRunCardState CaptureRunning(IReadOnlyList<LabCaptureJobView> jobs, TimeSpan elapsed)
    {
        // The floor of 1 keeps the divisions below finite when the list is empty or every Expected
        // is zero.
        var total = Math.Max(1L, jobs.Sum(j => j.Expected));
        // Each job's Written is capped at its Expected, so a job that writes more than expected
        // cannot push the bar past its share.
        var written = jobs.Sum(j => Math.Min(j.Expected, j.Written));
        // Only the first job in the "Running" state is shown; if none is running, the card reads
        // "Between jobs" and has no segment.
        var current = jobs.FirstOrDefault(j => j.State == "Running");
        var progress = Math.Clamp(written / (double)total, 0, 1);

        (double From, double To)? segment = null;
        double? segmentDone = null;
        if (current != null)
        {
            // The segment's first value is the share of Expected held by the jobs ahead of the
            // current one, and the second is the current job's own share. With Expected 100, 300
            // and 600 and the second job running, it is (0.1, 0.3).
            var before = jobs.TakeWhile(j => !ReferenceEquals(j, current)).Sum(j => j.Expected);
            segment = (before / (double)total, current.Expected / (double)total);
            // Percent is read as 0 to 100 and clamped to 0 to 1 for the segment fill.
            segmentDone = Math.Clamp(current.Percent / 100d, 0, 1);
        }

        string? eta = null;
        // The estimate waits 2 seconds so early jitter does not give a wild figure, needs written
        // above zero to avoid dividing by zero, and is dropped once written reaches total.
        if (elapsed.TotalSeconds >= 2 && written > 0 && written < total)
        {
            // Images per second over the whole queue, because a fast short video
            // and a slow long one both count toward the estimate.
            var speed = written / elapsed.TotalSeconds;
            // For example, 500 images in 50 seconds is 10 per second, so with a total of 1,000
            // there are 50 seconds left.
            eta = "about " + QcRunCard.Clock(TimeSpan.FromSeconds((total - written) / speed)) + " left";
        }

        // The job number in Counts is the number of finished jobs plus one, capped at the job
        // count, so 3 jobs all finished reads "job 3 of 3" and not "job 4 of 3".
        return new QcRunCardState(
            Running: true,
            Eyebrow: "Capturing",
            Headline: current == null ? "Between jobs" : $"{current.Video} as {current.ClassName}",
            Fraction: progress,
            Remaining: eta,
            Detail: current == null ? "Starting the next job" : $"{current.Written:N0} of {current.Expected:N0}",
            Counts: $"job {Math.Min(jobs.Count, jobs.Count(j => j.State is "Done" or "Failed" or "Stopped") + 1)} of {jobs.Count}  ·  {QcRunCard.Clock(elapsed)}",
            Pips: Pips(jobs),
            Span: segment,
            Current: segmentDone);
    }

    public static QcRunCardState CaptureFinished(IReadOnlyList<LabCaptureJobView> jobs, TimeSpan elapsed)
    {
        var done = jobs.Count(j => j.State == "Done");
        var failed = jobs.Count(j => j.State == "Failed");
        var stopped = jobs.Count(j => j.State == "Stopped");
        var written = jobs.Sum(j => j.Written);

        // A failure outranks a stop, which outranks success, so one failed job makes the whole run
        // read "Failed" even if others were stopped.
        var verdict = failed > 0 ? "Failed" : stopped > 0 ? "Stopped" : "Done";
        var caseName = failed > 0
            ? (failed == 1 ? "1 job failed" : $"{failed} jobs failed")
            : stopped > 0 ? "Capture stopped"
            : done == 1 ? "1 job captured" : $"{done} jobs captured";

        // First cannot throw here because failed is above zero; the first failed job's Problem is
        // shown, or a pointer to LOG when it is null.
        var image = failed > 0
            ? jobs.First(j => j.State == "Failed").Problem ?? "the reason is in LOG"
            : stopped > 0 ? "The images already written are kept" : $"{written:N0} images on disk";

        // The bar shows full only when nothing failed or stopped; otherwise it shows the capped
        // share of images written, from Fraction.
        return new QcRunCardState(
            Running: false,
            Eyebrow: verdict,
            Headline: caseName,
            Fraction: failed > 0 || stopped > 0 ? Fraction(jobs) : 1,
            Remaining: null,
            Detail: image,
            Counts: $"{done} done  ·  " + (failed > 0 ? $"{failed} failed  ·  " : "") + "ran " + QcRunCard.Clock(elapsed),
            Pips: Pips(jobs));
    }

    /// <summary>
    /// Uses the same capped, floor-of-one sum as CaptureRunning, so a finished card's bar matches
    /// where the running bar stopped.
    /// </summary>
    private static double Fraction(IReadOnlyList<LabCaptureJobView> jobs)
    {
        var total = Math.Max(1L, jobs.Sum(j => j.Expected));
        var written = jobs.Sum(j => Math.Min(j.Expected, j.Written));
        return Math.Clamp(written / (double)total, 0, 1);
    }

    /// <summary>
    /// Yields one pip per job, in the jobs' order.
    /// </summary>
    public static IReadOnlyList<QcRunCardPip> Pips(IReadOnlyList<LabCaptureJobView> jobs)
    {
        var pips = new List<QcRunCardPip>(jobs.Count);

        foreach (var job in jobs)
        {
            // A "Done" job flagged Short counts as one Warning finding; a "Failed" job counts as
            // one Error; any state not matched, including "Stopped", becomes a skipped pip.
            var (phase, level, severity, tip) = job.State switch
            {
                "Waiting" => (GroupPhase.Pending, 0, (QcSeverity?)null, "waiting"),
                "Running" => (GroupPhase.Running, 0, (QcSeverity?)null, "capturing now"),
                "Done" => job.Short
                    ? (GroupPhase.Done, 1, (QcSeverity?)QcSeverity.Warning, "done, fewer images than expected")
                    : (GroupPhase.Done, 0, (QcSeverity?)null, job.Written.ToString("N0") + " images"),
                "Failed" => (GroupPhase.Failed, 1, (QcSeverity?)QcSeverity.Error, "failed: " + (job.Problem ?? "see LOG")),
                // Stopped, and anything left when a run is discarded.
                _ => (GroupPhase.Skipped, 0, (QcSeverity?)null, "stopped"),
            };

            // The key joins video and class, so two jobs on the same video with different classes
            // stay apart.
            pips.Add(new QcRunCardPip(
                Key: job.Video + "|" + job.ClassName,
                Label: job.Video,
                Phase: phase,
                Findings: level,
                Worst: severity,
                Tip: $"{job.Video} ({job.ClassName})  ·  {tip}"));
        }

        return pips;
    }

    // --- Training -------------------------------------------------------------

    public static QcRunCardState TrainingReady(string? archLabel, int imgsz, string device, int epochsMax)
    {
        return new QcRunCardState(
            Running: false,
            Eyebrow: "Ready",
            Headline: archLabel == null ? "Choose an architecture" : archLabel,
            Fraction: 0,
            Remaining: null,
            Detail: archLabel == null
                ? "The model list is loading, or the scripts folder is not set"
                : $"{imgsz} px on {device}  ·  up to {epochsMax} epochs",
            Counts: "Start Training",
            Pips: Array.Empty<QcRunCardPip>());
    }

    /// <summary>
    /// archLabel may be null here and is passed through as the headline unchanged.
    /// </summary>
    public static QcRunCardState TrainingStarting(string? archLabel, string phase, TimeSpan elapsed)
    {
        return new QcRunCardState(
            Running: true,
            Eyebrow: "Starting",
            Headline: archLabel,
            Fraction: 0,
            Remaining: null,
            Detail: phase,
            Counts: QcRunCard.Clock(elapsed),
            Pips: Array.Empty<QcRunCardPip>());
    }

    /// <param name="epochsMax">
    /// The cap the run was started with, never the per-architecture ceiling. A
    /// three-epoch smoke test on a big architecture asks for 300 epochs of
    /// training; the card must not then say "epoch 3 of 300".
    /// </param>
    public static QcRunCardState TrainingRunning(
        string? archLabel,
        int epochsDone,
        int epochsMax,
        PrepTrainingMetrics? last,
        TimeSpan elapsed,
        TimeSpan? perEpoch)
    {
        // Flooring the cap at 1 keeps the progress ratio and the epoch count finite when it is
        // zero or negative.
        epochsMax = Math.Max(1, epochsMax);
        var progress = Math.Clamp((double)epochsDone / epochsMax, 0, 1);

        var loss = last == null
            ? "The first epoch is running"
            : $"Epoch {last.Epoch} of {last.Total}  ·  loss {last.Loss:0.0000}"
              + (last.ValLoss is { } v ? $"  ·  val loss {v:0.0000}" : "")
              + $"  ·  val top-1 {last.Top1:P1}"
              + (last.MinRecall is { } m ? $"  ·  worst class {m:P1}" : "");

        // perEpoch is a running mean, so the estimate is only as good as the
        // epochs it has seen. Patience stops the run early, so this is an upper
        // bound and says so.
        string? eta = null;
        // The estimate is the per-epoch time times the epochs still to run, and it appears only
        // after the first epoch and before the last. For example, 45 seconds per epoch with 10 of
        // 50 done gives 40 × 45 = 1,800 seconds.
        if (perEpoch is { } p && epochsDone > 0 && epochsDone < epochsMax)
            eta = "up to about " + QcRunCard.Clock(TimeSpan.FromSeconds(p.TotalSeconds * (epochsMax - epochsDone))) + " left";

        return new QcRunCardState(
            Running: true,
            Eyebrow: "Training",
            Headline: archLabel,
            Fraction: progress,
            Remaining: eta,
            Detail: loss,
            Counts: $"{epochsDone} of {epochsMax} epochs  ·  {QcRunCard.Clock(elapsed)}",
            Pips: Array.Empty<QcRunCardPip>());
    }

    public static QcRunCardState TrainingFinished(
        string runName,
        PrepRunStatus status,
        string? error,
        int epochsDone,
        int epochsMax,
        double? bestTop1,
        bool hasBestPt,
        TimeSpan elapsed)
    {
        // Any status other than Done or Cancelled reads as "Failed".
        var verdict = status switch
        {
            PrepRunStatus.Done => "Done",
            PrepRunStatus.Cancelled => "Stopped",
            _ => "Failed",
        };

        // An empty run name falls back to the verdict, so the headline is never blank.
        var caseName = runName.Length > 0 ? runName : verdict;

        // The error text is used only when it is not blank or whitespace; otherwise the note
        // points to LOG.
        var note = status switch
        {
            PrepRunStatus.Done => (hasBestPt ? "best.pt saved" : "best.pt missing")
                                  + (bestTop1 is { } t1
                                      ? $"  ·  best validation top-1 {t1:P1} (validation ranks nothing: score it on the test set)"
                                      : ""),
            PrepRunStatus.Cancelled => hasBestPt ? "Stopped; the best checkpoint so far is kept" : "Stopped before any checkpoint was saved",
            _ => string.IsNullOrWhiteSpace(error) ? "The trainer failed; the reason is in LOG" : error!,
        };

        // A Done run shows a full bar even if it stopped early on patience; other outcomes show
        // epochsDone over a cap floored at 1.
        return new QcRunCardState(
            Running: false,
            Eyebrow: verdict,
            Headline: caseName,
            Fraction: status == PrepRunStatus.Done ? 1 : Math.Clamp((double)epochsDone / Math.Max(1, epochsMax), 0, 1),
            Remaining: null,
            Detail: note,
            Counts: $"{epochsDone} epochs  ·  ran {QcRunCard.Clock(elapsed)}",
            Pips: Array.Empty<QcRunCardPip>());
    }
}
