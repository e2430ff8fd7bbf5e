namespace SelreRa.Tests.Common;

/// <summary>Application data for these tests goes to a folder of their own, not the user's.</summary>
internal static class CommonTestData
{
    static CommonTestData()
    {
        if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME")))
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME",
                Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "selrera-tests-config")).FullName);
    }

    public static void Use() { }
}
