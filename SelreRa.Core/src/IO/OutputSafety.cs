namespace SelreRa.Core.IO;

/// <summary>A package folder's format.</summary>
public enum PackageKind { Dcp, Imf }

/// <summary>Why a requested output location is refused, if it is.</summary>
public enum OutputRefusal
{
    /// <summary>
    /// None means the location is accepted; every other member names the single refusal reason.
    /// </summary>
    None,
    EmptyPath,
    InvalidPath,
    OutsideSandbox,
    InsidePackage,
    IsDirectory,
    InsideAppBundle,
    InsideAppSupport,
    SystemFolder,
    AlreadyExists,
}
