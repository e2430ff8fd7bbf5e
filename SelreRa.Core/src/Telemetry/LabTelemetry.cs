using System.Globalization;

namespace SelreRa.Core.Telemetry;

/// <summary>
/// What the TRAINING and CAPTURE cards read, assembled from the live Train and Capture models at
/// the moment the card opens.
///
/// Kept apart from <see cref="DeliverTelemetryInput" />: that one describes a playback and a
/// render (source, destination, encoder…), which has nothing to say about a training run or a
/// capture, and the card reuses the playback readouts, renamed, for its library video. 
/// </summary>
public sealed record LabTelemetryInput(
    DeliverTelemetryInput Base,
    LabTrainingInput Training,
    LabCaptureInput Capture);

/// <summary>The training run the card last knew of (<see langword="null" /> while none has run).</summary>
public sealed record LabTrainingInput(
    bool Running,
    int Epoch,
    int MaxEpochs,
    double? LastTop1,
    double? BestTop1,
    double? LastLoss,
    double? SecondsPerEpoch,
    double ElapsedSeconds,
    string Architecture,
    string Device);

/// <summary>The capture queue the card last knew of (no card is shown while the queue is empty).</summary>
public sealed record LabCaptureInput(
    bool Running,
    int JobsDone,
    int JobsTotal,
    long FramesWritten);

/// <summary>
/// The TRAINING and CAPTURE cards' rows, from the person's own records of a run: the app measures
/// nothing, it shows what the training log and the capture queue already wrote down, and says so
/// where a reading is one the person would want to weigh. Pure, so the wording is testable without
/// a window.
/// </summary>
public static class LabTelemetry
{
    /// <summary>
    /// A percentage the way the card writes it, to one decimal: 91.4 reads as itself, and a
    /// run that finished on 100.0 keeps the decimal the rest of the rows do, so a column of them
    /// lines up under itself.
    /// </summary>
    private static string Pct(double x) =>
        (x * 100.0).ToString("0.0", CultureInfo.InvariantCulture) + " %";

    /// <summary>
    /// A duration in seconds, in the largest unit that keeps it short: hours and minutes, minutes
    /// and seconds, or seconds alone, so a run that is still in its first epoch does not sit on
    /// 0 min. Negative durations read as 0 s. Public so the card's caption reads the same way.
    /// </summary>
    public static string Duration(double s) =>
        TimeSpan.FromSeconds(Math.Max(0, s)) is var t && t.TotalHours >= 1
            ? (int)t.TotalHours + " h " + t.Minutes.ToString("00", CultureInfo.InvariantCulture) + " min"
            : t.TotalMinutes >= 1
                ? (int)t.TotalMinutes + " min " + t.Seconds.ToString("00", CultureInfo.InvariantCulture) + " s"
                : t.Seconds + " s";

    /// <summary>
    /// Cards come in a fixed order: TRAINING, then the reused playback and system cards, then
    /// CAPTURE last and only when its queue has jobs.
    /// </summary>
    public static IReadOnlyList<TelemetryGroup> Build(LabTelemetryInput i)
    {
        var groups = new List<TelemetryGroup>
        {
            Training(i.Training),
            DeliverTelemetry.Playback(i.Base),
            DeliverTelemetry.System(i.Base),
        };
        // Only a queue that has been used shows a card: an empty one is an idle Capture panel.
        if (i.Capture is { JobsTotal: > 0 } capture)
        {
            groups.Add(Capture(capture));
        }

        return groups;
    }

    public static TelemetryGroup Training(LabTrainingInput? t)
    {
        var rows = new List<TelemetryRow>();
        // A null run and a stopped run at epoch 0 both read as not training, so a run that never
        // finished an epoch shows no Model or Time rows.
        if (t is null || (!t.Running && t.Epoch == 0))
        {
            rows.Add(new TelemetryRow("State", "not training", TelemetryKind.Flag, Hint:
                "No training run in this window. Start one in TRAIN."));
            return new TelemetryGroup("TRAINING", rows);
        }

        rows.Add(new TelemetryRow(
            "State",
            t.Running ? "training" : "finished",
            TelemetryKind.Flag,
            t.Running ? TelemetryVariant.Accent : TelemetryVariant.Neutral,
            t.Running
                ? "A training run is going in this window."
                : "The last run in this window has ended (finished, stopped or failed: the log says which)."));

        rows.Add(new TelemetryRow(
            "Model",
            t.Architecture + " on " + (t.Device == "mps" ? "the Apple GPU" : t.Device),
            Hint: "The architecture being trained and the device it runs on."));

        // Epoch 0 here means running with none finished (the stopped case returned above), so the
        // Epoch, Accuracy, Loss and Per epoch rows are skipped.
        if (t.Epoch == 0)
        {
            rows.Add(new TelemetryRow("Epoch", "first epoch running", TelemetryKind.Flag, Hint:
                "No epoch has finished yet: accuracy and loss appear when the first one does."));
        }
        else
        {
            rows.Add(new TelemetryRow(
                "Epoch",
                t.Epoch.ToString(CultureInfo.InvariantCulture) + " of up to " + t.MaxEpochs.ToString(CultureInfo.InvariantCulture),
                TelemetryKind.Number,
                Hint: "Epochs finished. The run can stop sooner: it ends when accuracy has not improved for the patience set in TRAIN."));

            // Accuracy and loss rows appear only once the log has a value; a missing best drops
            // the bracket, not the row.
            if (t.LastTop1 is double acc)
            {
                rows.Add(new TelemetryRow(
                    "Accuracy",
                    Pct(acc) + (t.BestTop1 is double best ? "  (best " + Pct(best) + ")" : ""),
                    TelemetryKind.Number,
                    Hint: "Top-1 accuracy on the validation images after the last epoch, and the best so far. The best epoch's weights are the ones kept (best.pt). Measured on the validation split, not the held-out test set."));
            }

            if (t.LastLoss is double loss)
            {
                rows.Add(new TelemetryRow(
                    "Loss",
                    loss.ToString("0.0000", CultureInfo.InvariantCulture),
                    TelemetryKind.Number,
                    Hint: "The training loss of the last epoch: lower is a closer fit to the training images."));
            }

            // A missing SecondsPerEpoch still gets a Per epoch row, as a Flag, so the row count
            // does not change once the second epoch reports.
            rows.Add(t.SecondsPerEpoch is double spe
                ? new TelemetryRow(
                    "Per epoch",
                    Duration(spe),
                    TelemetryKind.Number,
                    Hint: "The average time between epoch reports in this run. Measured from the first epoch on, so loading the model and the data is not counted.")
                : new TelemetryRow(
                    "Per epoch",
                    "after the second epoch",
                    TelemetryKind.Flag,
                    Hint: "Measured between epoch reports, so it needs two: the time to the first epoch also holds loading the model and the data."));
        }

        // Time is added whether running or finished; only its hint changes.
        rows.Add(new TelemetryRow(
            "Time",
            Duration(t.ElapsedSeconds),
            TelemetryKind.Number,
            Hint: t.Running ? "Time since this run started." : "How long the run took."));

        return new TelemetryGroup("TRAINING", rows);
    }

    /// <summary>
    /// Both rows are always present; Images turns into the "not capturing" Flag between jobs rather
    /// than showing a stale count.
    /// </summary>
    public static TelemetryGroup Capture(LabCaptureInput c) =>
        new("CAPTURE", new[]
        {
            new TelemetryRow(
                "Jobs",
                c.JobsDone.ToString(CultureInfo.InvariantCulture) + " of " + c.JobsTotal.ToString(CultureInfo.InvariantCulture) + " done",
                TelemetryKind.Number,
                Hint: "Capture jobs that have ended (finished, stopped or failed) of all in the queue."),
            new TelemetryRow(
                "Images",
                c.Running
                    ? c.FramesWritten.ToString("N0", CultureInfo.InvariantCulture) + " written"
                    : "not capturing",
                c.Running ? TelemetryKind.Number : TelemetryKind.Flag,
                TelemetryVariant.Neutral,
                "Images the running job has written to the dataset so far."),
        });
}
