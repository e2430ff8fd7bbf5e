/*
 * Declares a record pairing package-wide counts and sizes with read-only lists of CompositionDto
 * values and note strings.
 */
using System.Collections.Generic;

namespace SelreRa.Core.Agent.Dto
{
    /// <summary>
    /// Record equality compares both lists by reference, not by their contents.
    /// </summary>
    public sealed record PackageSummaryDto(
        int DtoVersion,
        UntrustedText Path,
        string PackageType,
        int CompositionCount,
        long PackageSizeBytes,
        int FileCount,
        IReadOnlyList<CompositionDto> Compositions,
        IReadOnlyList<string> Notes);
}
