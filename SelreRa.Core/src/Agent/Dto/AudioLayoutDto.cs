/*
 * Immutable record, compared by value, holding a layout name and three boolean flags.
 */
namespace SelreRa.Core.Agent.Dto;

public sealed record AudioLayoutDto(
    string Name,
    bool Labelled,
    bool Beyond51,
    bool VerdictReliable);
