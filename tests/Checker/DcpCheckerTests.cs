using System.Reflection;
using SelreRa.Core.DCP;
using Xunit;

namespace SelreRa.Tests.Checker;

public sealed class DcpCheckerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-checker-").FullName;
    private readonly string? _pythonPath = Environment.GetEnvironmentVariable("PYTHONPATH");

    public DcpCheckerTests()
    {
        // Run from source, the clairmeta stand-in is found through PYTHONPATH by whichever
        // interpreter DcpPythonFinder picks.
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "SelreRa.sln"))) root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        Environment.SetEnvironmentVariable("PYTHONPATH", Path.Combine(root, "stubs", "clairmeta"));
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("PYTHONPATH", _pythonPath);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public async Task AnAlteredPklHashFailsTheHashCheckWhileTheIntactCopyPassesIt()
    {
        var good = await MiniDcp.WriteAsync(Path.Combine(_dir, "good"));
        var bad = MiniDcp.CopyWithAlteredHash(good, Path.Combine(_dir, "bad"));
        var host = Assembly.Load("SelreRa.DCP.Host.Avalonia");
        CheckCategoryService.Initialize(host);
        GuidanceService.Initialize(host);

        var dep = await new DcpDependencyChecker(new DcpScriptExtractor(host, Path.Combine(_dir, "checker"))).CheckAsync();
        Assert.True(dep.Status == DcpDependencyStatus.Ready, dep.Message);
        var goodReport = await new DcpCheckerProcess(dep.PythonExe!, dep.ScriptPath!).RunAsync(good);
        var badReport = await new DcpCheckerProcess(dep.PythonExe!, dep.ScriptPath!).RunAsync(bad);

        Assert.True(goodReport.DependenciesOk, goodReport.DependencyError);
        Assert.Equal("pass", goodReport.PerCheck!["check_assets_pkl_hash"].Status);
        Assert.DoesNotContain(goodReport.Results, r => r.CheckName == "check_assets_pkl_hash");
        var finding = Assert.Single(badReport.Results, r => r.CheckName == "check_assets_pkl_hash");
        Assert.Equal(("error", "pic.mxf"), (finding.Severity, finding.Asset));
        Assert.Equal(CheckCategoryService.FindCategoryKey(finding.CheckName), finding.CategoryKey);
        Assert.Equal(PlaybackImpact.WillNotPlay, GuidanceService.GetCheckGuidance(finding.CheckName, finding.Description).Impact);
    }
}
