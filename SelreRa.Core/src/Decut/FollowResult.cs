namespace SelreRa.Core.Decut;

/// <summary>
/// <see cref="DecutConformMatch.Follow"/> の 1 コマの対応（<c>specs/decut.tex</c> §14.1）。
/// </summary>
public readonly record struct FollowResult(long Frame, bool Oob, bool Coasting);
