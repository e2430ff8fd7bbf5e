/*
 * Runs the main window's validation end to end on small packages written to a temp folder. Open
 * sets the source path and polls until the metadata rows show that folder and the content type,
 * and RunOn then runs the Run command and requires exports to be enabled. The tests compare a
 * package with a copy carrying an altered PKL hash, check which errors a clean package gives,
 * cancel a run, and see report exports refused once the licence is enforced. The constructor
 * clears the licence variable and Dispose restores its saved value.
 */
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Job10;

/// <summary>Open a DCP, validate it from the main window's Run command, and save its report.</summary>
public sealed class ValidateAndExportTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-job10-").FullName;
    /// <summary>
    /// The variable's value before the test, put back in Dispose.
    /// </summary>
    private readonly string? _enforce = Environment.GetEnvironmentVariable("RALDENIX_ENFORCE_LICENSE");

    public ValidateAndExportTests()
    {
        CommonTestData.Use();
        // Cleared so runs and exports are not refused unless a test sets it.
        Environment.SetEnvironmentVariable("RALDENIX_ENFORCE_LICENSE", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("RALDENIX_ENFORCE_LICENSE", _enforce);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>The view model of the main window App builds, as the program starts it.</summary>
    private static MainWindowViewModel ProgramViewModel() => ProgramUi.Start(show: false).Vm;

    /// <summary>Sets the folder as the DCP box does and waits, as a person would, until the package has opened.</summary>
    private static async Task Open(MainWindowViewModel vm, string dcp)
    {
        vm.SourcePath = dcp;
        // Polls up to 500 × 20 ms = 10 s; the assertion after it reports a timeout.
        for (int i = 0; i < 500 && !vm.MetaRows.Any(r => r.Label == "Folder" && r.Value == dcp); i++)
            await Task.Delay(20);
        Assert.Contains(vm.MetaRows, r => r.Label == "Folder" && r.Value == dcp);
        // The content type of the made package, FTR-1, must be shown as well.
        Assert.Contains(vm.DcncRows, r => r.DisplayName == "Content type" && r.Value == "FTR-1");
    }

    private static async Task RunOn(MainWindowViewModel vm, string dcp)
    {
        await Open(vm, dcp);
        // The command must be runnable before it is run, or ExecuteAsync would do nothing.
        Assert.True(vm.RunCommand.CanExecute(null));
        await vm.RunCommand.ExecuteAsync(null);
        Assert.True(vm.CanExport, vm.Status);
    }

    /// <summary>
    /// Single: exactly one check of that name across all groups.
    /// </summary>
    private static CheckItemRow Row(MainWindowViewModel vm, string check) =>
        vm.CheckGroups.SelectMany(g => g.Checks).Single(r => r.Name == check);

    [AvaloniaFact]
    public async Task Run_finds_the_altered_pkl_hash_and_the_json_and_csv_reports_hold_it()
    {
        var good = await MiniDcp.WriteAsync(Path.Combine(_dir, "good"));
        var bad = MiniDcp.CopyWithAlteredHash(good, Path.Combine(_dir, "bad"));
        var vm = ProgramViewModel();

        await RunOn(vm, good);
        Assert.True(Row(vm, "check_assets_pkl_hash").IsPass);
        Assert.DoesNotContain(vm.Findings, f => f.CheckName == "check_assets_pkl_hash");

        // The same view model is run again, so the second run's results replace those of the clean
        // package.
        await RunOn(vm, bad);
        Assert.True(Row(vm, "check_assets_pkl_hash").IsFail);
        var finding = Assert.Single(vm.Findings, f => f.CheckName == "check_assets_pkl_hash");
        // The altered hash is an error on pic.mxf.
        Assert.Equal(("error", "pic.mxf"), (finding.Severity, finding.Asset));

        string json = Path.Combine(_dir, "report.json"), csv = Path.Combine(_dir, "report.csv");
        await vm.ExportJsonAsync(json);
        await vm.ExportCsvAsync(csv);
        using var doc = JsonDocument.Parse(File.ReadAllText(json));
        // In the JSON the findings sit under result.Results, each with CheckName and Asset.
        Assert.Contains(doc.RootElement.GetProperty("result").GetProperty("Results").EnumerateArray(),
            r => r.GetProperty("CheckName").GetString() == "check_assets_pkl_hash"
                 && r.GetProperty("Asset").GetString() == "pic.mxf");
        Assert.Contains(File.ReadAllLines(csv), l => l.Contains("check_assets_pkl_hash") && l.Contains("pic.mxf"));
    }

    [AvaloniaFact]
    public async Task Run_on_a_clean_package_runs_every_applicable_check_and_errs_only_on_what_ffmpeg_made()
    {
        var vm = ProgramViewModel();
        await RunOn(vm, await MiniDcp.WriteAsync(Path.Combine(_dir, "good")));

        Assert.False(vm.GateIncomplete, vm.GateHeadline);
        Assert.Equal("ERRORS", vm.GateVerdict);
        // Ordered by name; only these two checks give errors on a package made this way.
        Assert.Equal(new[] { "check_assets_cpl_metadata", "check_picture_cpl_resolution" },
            vm.Findings.Where(f => f.Severity == "error").Select(f => f.CheckName).Order());
    }

    [AvaloniaFact]
    public async Task Cancel_stops_a_run_with_no_report()
    {
        var vm = ProgramViewModel();
        await Open(vm, await MiniDcp.WriteAsync(Path.Combine(_dir, "good")));
        // The run is started but not awaited, so Cancel arrives while it is running.
        var run = vm.RunCommand.ExecuteAsync(null);
        Assert.True(vm.CancelCommand.CanExecute(null));
        vm.CancelCommand.Execute(null);
        await run;

        Assert.Equal("Canceled.", vm.Status);
        Assert.False(vm.CanExport);
        // A canceled run leaves no findings and nothing to export.
        Assert.Empty(vm.Findings);
    }

    [AvaloniaFact]
    public async Task With_the_licence_enforced_and_no_licence_the_report_exports_refuse_and_the_log_still_saves()
    {
        var bad = MiniDcp.CopyWithAlteredHash(await MiniDcp.WriteAsync(Path.Combine(_dir, "good")), Path.Combine(_dir, "bad"));
        var vm = ProgramViewModel();
        await RunOn(vm, bad);

        // Set after a successful run, so only the exports are affected.
        Environment.SetEnvironmentVariable("RALDENIX_ENFORCE_LICENSE", "1");
        string json = Path.Combine(_dir, "report.json"), csv = Path.Combine(_dir, "report.csv"), log = Path.Combine(_dir, "run.log");
        await vm.ExportJsonAsync(json);
        Assert.Equal("JSON export failed: License invalid — cannot produce report.", vm.ExportStatusMessage);
        await vm.ExportCsvAsync(csv);
        Assert.Equal("CSV export failed: License invalid — cannot produce report.", vm.ExportStatusMessage);
        // Neither refused export leaves a file behind.
        Assert.False(File.Exists(json) || File.Exists(csv));
        await vm.ExportLogAsync(log);
        // The log still saves and carries the failing check.
        Assert.Contains("check_assets_pkl_hash", File.ReadAllText(log));
    }
}
