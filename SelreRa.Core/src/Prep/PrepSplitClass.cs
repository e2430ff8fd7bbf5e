namespace SelreRa.Core.Prep;

/// <summary>
/// Per-class source counts and the split a finished prep has left on disk.
///
/// Pure model of what the dataset tab already reads - the exporter's own
/// <c>manifest.tsv</c> and <c>train/val</c> folders - so the same answer backs
/// the Classes summaries and the Dataset split table.
///
/// The pack declares classes that need no source frames at all: cloned frames
/// for a leader, extrapolated black fill, a generator. For those, "on disk" is
/// not derivable from the source scan, and the manifest is the only place the
/// true count exists. Stating it is what stops the LOGO case - a table whose
/// LOGO column read empty while LOGO frames were demonstrably being produced.
/// </summary>
public sealed record PrepSplitClass(
    string ClassName,
    int Train,
    int Val,
    int NewTrain,
    int NewVal,
    int Pruned = 0);
