namespace SelreRa.Core.DCP;

/// <summary>How far one check category got: checks finished, passed, with errors, and seconds spent.</summary>
public record DcpCategoryProgress(int Total, int Passed, int Errors, double Elapsed);

/// <summary>One check's ledger entry: its status, seconds run, and the worst severity it found.</summary>
public record DcpPerCheckRecord(string Status, double Elapsed, string? Worst);

/// <summary>A check withheld because it cannot fail this package, with why and what it applies to.</summary>
public record DcpSkippedCheck(string CheckName, string Category, string CategoryKey, string Reason, string? RanFor, string AppliesTo);

/// <summary>A version file (VF) judged together with the original versions (OVs) it draws on.</summary>
public record DcpDelivery(
    bool IsDelivery, string Role, string VfName, int OvCount, bool OvsAllSound,
    bool ExternalRefsResolved, string Headline, List<DcpDeliveryOv>? Ovs = null);

/// <summary>One OV of a delivery and how its own checks came out.</summary>
public record DcpDeliveryOv(string Name, string Path, int Passed, int Total, int Errors, int Warnings, string Verdict);
