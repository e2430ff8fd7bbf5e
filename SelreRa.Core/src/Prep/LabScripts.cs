using SelreRa.Core.Common;

namespace SelreRa.Core.Prep;

/// <summary>Where the lab's Python and its scripts (train.py, export_onnx.py, probe_env.py,
/// model_registry.py) are found.</summary>
public static class LabScripts
{
    /// <summary>The lab's virtualenv, relative to the user profile.</summary>
    public static readonly string VenvRelativePath = Path.Combine(AppDataFolders.Company, AppDataFolders.LabFolder, "venv");

    /// <summary>An explicit setting wins, then the lab's virtualenv, then python3 from PATH.</summary>
    public static (string Command, string Source) ResolvePython(string? explicitSetting)
    {
        if (!string.IsNullOrWhiteSpace(explicitSetting)) return (explicitSetting, "setting");
        var venv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), VenvRelativePath);
        var python = OperatingSystem.IsWindows()
            ? Path.Combine(venv, "Scripts", "python.exe")
            : Path.Combine(venv, "bin", "python3");
        if (File.Exists(python)) return (python, "venv");
        return (OperatingSystem.IsWindows() ? "python" : "python3", "path");
    }

    /// <summary>The first scripts folder holding train.py: beside the app, then in the lab's home
    /// folder; null when there is none.</summary>
    public static string? ResolveScriptsDir()
    {
        string[] candidates =
        [
            Path.Combine(AppContext.BaseDirectory, "scripts"),
            Path.Combine(AppDataFolders.Home, AppDataFolders.LabFolder, "scripts"),
        ];
        return candidates.FirstOrDefault(d => File.Exists(Path.Combine(d, "train.py")));
    }
}

/// <summary>The lab's shared data files on this machine.</summary>
public static class LabStorage
{
    public static string RegistryFile => Path.Combine(AppDataFolders.LabRoot, "class-registry.json");

    public static string WeightsDir => Path.Combine(AppDataFolders.LabRoot, "weights");
}
