/*
 * A three-way match outcome, with Gray sitting between Match and Reject.
 */
namespace SelreRa.Core.Decut;

public enum MatchResult { Match, Gray, Reject }
