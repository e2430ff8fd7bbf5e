/*
 * Tests the session log's file location and header, and the evaluation guard's reading of an
 * Info.plist expiry, under Avalonia's headless runner. The constructor's call to
 * CommonTestData.Use runs that class's static constructor, which sets the config folder and
 * PYTHONPATH before any test body runs.
 */
using Avalonia.Headless.XUnit;
using SelreRa.Avalonia.Common;
using Xunit;

namespace SelreRa.Tests.Common;

public class AppDataTests
{
    public AppDataTests() => CommonTestData.Use();

    [AvaloniaFact]
    public void SessionLog_writes_its_lines_under_AppDataPaths()
    {
        SessionLog.Configure("selrera-tests", "SelreRa Tests", () => "tests");
        // A fresh GUID makes the line unique, so the match below cannot come from an earlier run's
        // log.
        var line = "a line " + Guid.NewGuid().ToString("N");
        SessionLog.Write(line);

        Assert.StartsWith(AppDataPaths.Logs, SessionLog.Path);
        var text = File.ReadAllText(SessionLog.Path);
        Assert.Contains("SELRERA TESTS -- session started", text);
        Assert.Contains(line, text);
    }

    [AvaloniaFact]
    public void EvalGuard_reports_an_evaluation_past_its_plist_expiry_as_expired()
    {
        var plist = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Info.plist"));
        // The plist goes one folder above the test binaries; this check keeps the test from
        // overwriting, and then deleting, a file it did not create.
        Assert.False(File.Exists(plist), "an Info.plist is already beside the test folder");
        File.WriteAllText(plist,
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\"><dict>\n"
            + "<key>RaldenixEvalExpires</key><string>2020-01-31</string>\n</dict></plist>\n");
        try
        {
            var status = EvalGuard.Check();
            Assert.Equal(EvalState.Expired, status.State);
            Assert.Equal(new DateTime(2020, 1, 31, 0, 0, 0, DateTimeKind.Utc), status.ExpiresUtc);
        }
        finally { File.Delete(plist); }
    }
}
