/*
 * Immutable records that carry a decoded DCNC result and a grouped list of checks. DcncDto holds a
 * list of DcncFieldDto, and CheckListDto nests CheckCategoryDto groups that each hold CheckDto
 * entries. Text from decoded content is wrapped as UntrustedText, while check metadata stays plain
 * string.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto
{
    /// <summary>
    /// One decoded DCNC field. Its value, meaning, detail and error are held as
    /// <see cref="UntrustedText"/>.
    /// </summary>
    public sealed record DcncFieldDto(
        string Name,
        string FriendlyName,
        UntrustedText Value,
        UntrustedText? Meaning,
        string? Correlation,
        UntrustedText? Detail,
        UntrustedText? Error,
        bool Missing);

    /// <summary>
    /// MissingFieldCount is stored on its own, so nothing here keeps it equal to the number of
    /// fields flagged Missing.
    /// </summary>
    public sealed record DcncDto(
        int DtoVersion,
        UntrustedText ContentTitle,
        bool Parsed,
        bool ConformsToConvention,
        int MissingFieldCount,
        IReadOnlyList<DcncFieldDto> Fields,
        IReadOnlyList<UntrustedText> Errors,
        IReadOnlyList<UntrustedText> Advisories);

    public sealed record CheckDto(
        string Name,
        string Description,
        bool Slow,
        bool Toggleable);

    /// <summary>
    /// SlowWarning may be null.
    /// </summary>
    public sealed record CheckCategoryDto(
        string Key,
        string Label,
        string? SlowWarning,
        IReadOnlyList<CheckDto> Checks);

    /// <summary>
    /// CheckCount is stored apart from Categories, so it is not derived from the nested Checks
    /// lists.
    /// </summary>
    public sealed record CheckListDto(
        int DtoVersion,
        int CheckCount,
        IReadOnlyList<CheckCategoryDto> Categories,
        string Note);
}
