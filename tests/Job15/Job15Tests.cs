/*
 * Runs four end-to-end checks against the real UI and service types. The first toggles a setting
 * and reads it back through a second, freshly loaded copy of the same assembly. The second checks
 * the About line against the build metadata. The third checks that enforced licensing, with its
 * server address pointing at a closed local port, opens on a gate and refuses activation. The
 * fourth checks that an update check rejects a local feed signed with a newly generated Ed25519
 * key. Environment variables are process-wide, so each test that changes them restores them
 * afterwards.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Loader;
using System.Text;
using System.Text.Json.Nodes;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Licensing;
using SelreRa.Core.Updates;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Job15;

public class Job15Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so this runs before each one.
    /// </summary>
    public Job15Tests() => CommonTestData.Use();

    /// <summary>A second copy of the Common assembly, so its UserPrefs loads the file afresh as a new start does.</summary>
    private sealed class FreshStart : AssemblyLoadContext
    {
        /// <summary>
        /// Returning null sends every dependency to default resolution, so only the assembly loaded
        /// by path is duplicated, with its static state starting empty.
        /// </summary>
        protected override Assembly? Load(AssemblyName name) => null;
    }

    [AvaloniaFact]
    public void A_settings_change_is_read_back_by_a_new_UserPrefs()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();
        window.OpenSettings("general");
        // Drains queued dispatcher work so whatever OpenSettings posted has run before
        // OwnedWindows is read.
        Dispatcher.UIThread.RunJobs();
        var settings = Assert.Single(window.OwnedWindows.OfType<SettingsWindow>());

        // Inverting the current value ensures the click causes a real change, whatever state
        // earlier runs left on disk.
        bool wanted = !UserPrefs.Get("log.verbose", false);
        settings.VerboseCheck.IsChecked = wanted;
        // Setting IsChecked does not raise Click, so the event is raised by hand to reach the
        // handler that updates the preference and SessionLog.
        settings.VerboseCheck.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // The fallback is !wanted, so a missing key fails the assertion instead of passing by
        // default.
        Assert.Equal(wanted, UserPrefs.Get("log.verbose", !wanted));
        Assert.Equal(wanted, SessionLog.Verbose);
        // The fresh copy reads the file rather than this copy's memory, so pending values must be
        // written first.
        UserPrefs.Flush();

        // The new copy finds its folder as a new start would; the folder is the one this start uses.
        var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // Setting the grandparent of Root makes the fresh copy resolve the same folder, and the
        // next assertion confirms that it did.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.GetDirectoryName(Path.GetDirectoryName(AppDataPaths.Root)));
        try
        {
            var common = new FreshStart().LoadFromAssemblyPath(typeof(UserPrefs).Assembly.Location);
            Assert.Equal(AppDataPaths.Root, common.GetType(typeof(AppDataPaths).FullName!)!.GetProperty("Root")!.GetValue(null));
            // The fresh copy's types differ from the compile-time ones, so reflection is needed,
            // and the generic Get is closed over bool.
            var get = common.GetType(typeof(UserPrefs).FullName!)!.GetMethod("Get")!.MakeGenericMethod(typeof(bool));
            Assert.Equal(wanted, (bool)get.Invoke(null, new object[] { "log.verbose", !wanted })!);
        }
        finally { Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg); }
        settings.AllowClose = true;
        window.Close();
    }

    [Fact]
    public void About_VersionLine_carries_what_the_build_wrote()
    {
        // Null metadata values become empty strings, and a missing key throws, which fails the
        // test.
        var meta = typeof(AboutWindow).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .ToDictionary(m => m.Key, m => m.Value ?? "");
        // The sha must be at least seven lowercase hex characters.
        Assert.Matches("^[0-9a-f]{7,}$", meta["GitSha"]);
        Assert.True(DateTime.TryParse(meta["BuildTime"], out _), meta["BuildTime"]);
        // Only the prefix is fixed, so anything may follow the build time.
        Assert.StartsWith("v" + meta["RaldenixVersion"] + " (" + meta["GitSha"] + ") · built " + meta["BuildTime"],
            AboutWindow.VersionLine);
    }

    [AvaloniaFact]
    public async Task Enforced_licence_without_a_licence_starts_on_the_gate_and_refuses_any_key()
    {
        // Port 0 gets an OS-assigned free loopback port, and stopping the listener at once leaves
        // that port with no listener.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var closed = ((IPEndPoint)port.LocalEndpoint).Port;
        port.Stop();
        // The prior values are kept for the finally block.
        var before = (Environment.GetEnvironmentVariable(LicenseOverrides.Enforce), Environment.GetEnvironmentVariable(LicenseOverrides.ApiBase));
        Environment.SetEnvironmentVariable(LicenseOverrides.Enforce, "1");
        Environment.SetEnvironmentVariable(LicenseOverrides.ApiBase, "http://127.0.0.1:" + closed);
        try
        {
            var rt = new LicenseRuntime(new LicenseProduct("SelreRa DCP", "<keygen-product-id>", true, true, true));
            // With no offline licence file present, the runtime starts unactivated.
            Assert.False(File.Exists(rt.OfflineLicensePath));
            bool built = false;
            var lifetime = new ClassicDesktopStyleApplicationLifetime { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // The factory only sets a flag, so the test can tell whether the main window was built
            // instead of the gate.
            var gate = LicenseStartup.FirstWindow(rt, () => { built = true; return new Window(); }, lifetime);

            Assert.NotNull(gate);
            Assert.False(built);
            Assert.Equal(LicenseState.NotActivated, LicenseVerdict.Last!.State);

            // The licence server is unreachable, so the key is expected to give a non-entitled
            // snapshot and a non-empty error.
            var (snap, error) = await rt.ActivateAsync("ABCDEF-123456-ANYKEY");
            Assert.False(snap.IsEntitled);
            Assert.False(string.IsNullOrEmpty(error));
            Assert.True(LicenseEnforcement.ShouldBlock(await rt.EvaluateAsync()));

            bool closedGate = false;
            gate!.Closed += (_, _) => closedGate = true;
            gate.Show();
            // The button is found by its text, and Single throws if there are none or several.
            var quit = gate.GetLogicalDescendants().OfType<Button>().Single(b => (b.Content as string) == "Quit");
            quit.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // Lets the close that the click queued run before the flag is checked.
            Dispatcher.UIThread.RunJobs();
            Assert.True(closedGate);
        }
        finally
        {
            Environment.SetEnvironmentVariable(LicenseOverrides.Enforce, before.Item1);
            Environment.SetEnvironmentVariable(LicenseOverrides.ApiBase, before.Item2);
        }
    }

    [AvaloniaFact]
    public void Update_check_on_a_local_feed_signed_by_another_key_reports_it_untrusted()
    {
        // A new random pair each run, so the signature is valid but made by a key other than the
        // one the client checks against.
        var keys = new Ed25519KeyPairGenerator();
        keys.Init(new Ed25519KeyGenerationParameters(new SecureRandom()));
        var pair = keys.GenerateKeyPair();
        // The variant follows the running build and is used in both the feed and the Source below.
        string variant = SelreRa.DCP.Host.Avalonia.BuildVariant.IsMarkedAgentBuild ? "agent" : "";
        var json = new JsonObject
        {
            ["product"] = "dcp", ["variant"] = variant, ["version"] = "99.0.0",
            ["url"] = "https://downloads.example/downloads/SelreRa-DCP-99.0.0.dmg",
            ["sha256"] = new string('0', 64), ["size"] = 1000, ["published"] = "2026-12-01", ["notes"] = "",
        };
        var signer = new Ed25519Signer();
        signer.Init(true, (Ed25519PrivateKeyParameters)pair.Private);
        // Signing the canonical text that the parser itself derives leaves the key as the only
        // mismatch.
        var text = Encoding.UTF8.GetBytes(UpdateFeed.Parse(json.ToJsonString())!.CanonicalText2);
        signer.BlockUpdate(text, 0, text.Length);
        // The signature is added after the signed text was taken.
        json["signature2"] = Convert.ToBase64String(signer.GenerateSignature());
        var feed = Path.Combine(Directory.CreateTempSubdirectory("job15-feed").FullName, "latest.json");
        File.WriteAllText(feed, json.ToJsonString());

        var log = new List<string>();
        var owner = new Window();
        owner.Show();
        // The variable is set only while the controller is built and cleared right after, so later
        // tests don't see it.
        Environment.SetEnvironmentVariable(UpdateFeedClient.DevFeedVar, feed);
        UpdateController updates;
        try
        {
            updates = new UpdateController(new UpdateHostConfig
            {
                ProductName = "SelreRa DCP",
                Source = new UpdateSource("dcp", variant, "http://127.0.0.1:9/latest.json", "https://downloads.example/downloads/SelreRa-DCP.dmg"),
                RunningVersion = AboutWindow.Version,
                Owner = () => owner,
                Log = log.Add,
            });
        }
        finally { Environment.SetEnvironmentVariable(UpdateFeedClient.DevFeedVar, null); }

        updates.CheckForUpdates();
        // Polls for up to 250 × 20 ms, about five seconds, pumping the dispatcher, until the state
        // leaves Checking.
        for (int i = 0; i < 250 && updates.State == UpdateState.Checking; i++)
        {
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(20);
        }
        Assert.Equal(UpdateState.FeedNotTrusted, updates.State);
        // The log must record both the verdict and the reason for it.
        Assert.Contains(log, l => l.Contains("NotTrusted") && l.Contains("signature does not match"));
        owner.Close();
    }
}
