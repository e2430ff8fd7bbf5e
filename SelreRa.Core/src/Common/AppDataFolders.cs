namespace SelreRa.Core.Common;

/// <summary>
/// Where the apps keep their data. Per-app folders keep each tool's data out of
/// the others.
/// </summary>
public static class AppDataFolders
{
    /// <summary>Under the user profile: ~/DorsaDex.</summary>
    public const string Company = "DorsaDex";
    public const string Dcp = "SelreRa DCP";
    public const string Deliver = "SelreRa Deliver";
    public const string Decut = "SelreRa Decut";
    public const string Lab = "SelreRa Lab";
    public const string Suite = "SelreRa Suite";

    /// <summary>The pre-V2 DCP folder under Application Support.</summary>
    public const string PreviousDcp = "SelreRaDCP";

    public const string ModelsFolder = "SelreRa_Models";

    public const string LabFolder = "SelreRa_Lab";

    public const string DecutFolder = "SelreRa_Decut";

    /// <summary>
    /// The per-user folder outside Application Support, holding libraries and proxies.
    /// </summary>
    public static string Home => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), Company);
    public static string DecutLibraries => Path.Combine(Home, DecutFolder, "Libraries");

    /// <summary>
    /// Conform hashes live under Application Support, not under Home, unlike the Decut libraries.
    /// </summary>
    public static string DecutConformCache => Path.Combine(Root(ApplicationSupport, Decut), "conform-hashes");

    /// <summary>
    /// On macOS ApplicationData resolves differently from ApplicationSupport above, so this old
    /// path may not sit beside the new roots.
    /// </summary>
    public static string PreviousDecutHidden =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "SelreRa");

    /// <summary>Application Support on this platform.</summary>
    public static string ApplicationSupport =>
        OperatingSystem.IsMacOS()
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support")
            : Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);

    /// <summary>The data folder for one app under an Application Support root.</summary>
    public static string Root(string applicationSupport, string app) => Path.Combine(applicationSupport, Company, app);

    /// <summary>This machine's Lab data folder.</summary>
    public static string LabRoot => Root(ApplicationSupport, Lab);

    /// <summary>This machine's DCP data folder.</summary>
    public static string DcpRoot => Root(ApplicationSupport, Dcp);

    /// <summary>
    /// The old data folder to migrate from: the pre-V2 DCP folder when it exists,
    /// otherwise the host's folder under the legacy shared folder.
    /// </summary>
    public static string PreviousRoot(string applicationSupport, string legacySharedDir, string hostAssembly)
    {
        // The pre-V2 folder wins even when the shared folder also holds data; only one source is
        // ever migrated.
        string previous = Path.Combine(applicationSupport, PreviousDcp);
        return Directory.Exists(previous) ? previous : Path.Combine(legacySharedDir, hostAssembly);
    }
}
