
namespace SelreRa.Agent;

/// <summary>
/// The sanitized show state the app publishes for polling (GET /app/show/state)
/// and over the bridge connection.
/// </summary>
public sealed record AppShowState(
    string State,
    int Current,
    int ItemCount,
    string Title,
    string Phase,
    double? ElapsedMs,
    double? RemainingMs,
    bool Locked,
    bool Preparing,
    string Line,
    string Notice,
    long PlaylistVersion);
