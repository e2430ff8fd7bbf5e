namespace SelreRa.Avalonia.Common;

/// <summary>
/// Where an evaluation build stands: not one (a production build), in date, near its end, past it, with a clock that
/// cannot be trusted, with its date unreadable, or with no licence to run at all.
/// </summary>
public enum EvalState { NotEval, Valid, ExpiringSoon, Expired, Tampered, Unavailable, Unlicensed }
