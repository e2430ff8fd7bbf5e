namespace SelreRa.Tests.Common;

/// <summary>Application data for these tests goes to a folder of their own, not the user's; the checker script
/// finds the clairmeta stand-in as it does from source, through PYTHONPATH.</summary>
internal static class CommonTestData
{
    /// <summary>The repository's folder (the one holding SelreRa.sln).</summary>
    public static readonly string Repo = FindRepo();

    static CommonTestData()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selrera-tests-config")).FullName);
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(Repo, "stubs", "clairmeta"));
    }

    private static string FindRepo()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SelreRa.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        return root;
    }

    public static void Use() { }
}
