/*
 * Exercises the program's KDM handling end to end through its main window view model. Each test
 * starts the host with no device certificate and no remembered KDMs. It then builds KDMs with
 * KdmMaker, addressed to the public key the program exports for its device certificate, and feeds
 * them to LoadKdm. Content keys land in the static KdmKeyStore, so the constructor and Dispose
 * clear it and the collection attribute keeps these tests apart. The cases cover key listing and
 * validity, keys remembered across a restart, decrypting MXF made by MxfEncryptor, matching keys
 * against an open encrypted package, and the refusal messages.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Core.DCP;
using SelreRa.DCP.Host.Avalonia;
using SelreRa.Tests.Checker;
using SelreRa.Tests.Common;
using Xunit;

namespace SelreRa.Tests.Job12;

/// <summary>
/// xUnit runs tests of one collection one after another, so tests sharing KdmKeyStore and the app
/// support folder through this collection name do not overlap.
/// </summary>
[Collection("KdmKeyStore")]
public sealed class KdmJobTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("selrera-kdm-").FullName;
    /// <summary>
    /// Read once when the class is first used; every key and KDM window is an offset from it, e.g.
    /// AddDays(-1) to AddDays(60) contains the current time while AddDays(10) to AddDays(40) has
    /// not started.
    /// </summary>
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    public KdmJobTests()
    {
        CommonTestData.Use();
        ForgetDeviceIdentity();
    }

    public void Dispose()
    {
        ForgetDeviceIdentity();
        Directory.Delete(_dir, true);
    }

    /// <summary>The test host's data folder as on a first launch: no device certificate, no remembered KDMs.</summary>
    private static void ForgetDeviceIdentity()
    {
        KdmKeyStore.Clear();
        var root = MainWindowViewModel.ResolveAppSupportDir();
        if (!Directory.Exists(root)) return;
        // The trailing * also matches any folder whose name only starts with
        // DeviceCertChain.DirName, so every stored identity is removed.
        foreach (var dir in Directory.GetDirectories(root, DeviceCertChain.DirName + "*"))
            Directory.Delete(dir, true);
        File.Delete(KdmSessionStore.PathFor(root));
    }

    /// <summary>The program's main window view model, showing Tools ▸ KDM.</summary>
    private static MainWindowViewModel ProgramKdmSection()
    {
        // Each call starts a fresh, hidden program instance, which is how these tests model a
        // restart.
        var vm = ProgramUi.Start(show: false).Vm;
        vm.SelectTabCommand.Execute("Kdm");
        Dispatcher.UIThread.RunJobs();
        Assert.True(vm.DeviceCertReady, vm.DeviceCertError);
        return vm;
    }

    private RSA DevicePublicKey(MainWindowViewModel vm)
    {
        var pem = Path.Combine(_dir, "device.pem");
        Assert.True(vm.ExportDeviceCertChain(pem), vm.KdmStatus);
        // CreateFromPem loads the first certificate in the text, so the chain export has to put
        // the leaf first.
        return KdmMaker.PublicKey(File.ReadAllText(pem));
    }

    private static KdmMaker.Key NewKey(string type, DateTimeOffset from, DateTimeOffset to) =>
        new(type, Guid.NewGuid(), RandomNumberGenerator.GetBytes(16), from, to);

    [AvaloniaFact]
    public void A_KDM_for_the_device_certificate_lists_its_keys_with_their_validity_and_they_are_remembered()
    {
        var vm = ProgramKdmSection();
        // Past ended 10 days ago, present runs from yesterday to 60 days ahead, future starts in
        // 10 days; the rows must report Expired, Valid and NotYetValid in that same order.
        var past = NewKey("MDIK", Now.AddDays(-40), Now.AddDays(-10));
        var present = NewKey("MDAK", Now.AddDays(-1), Now.AddDays(60));
        var future = NewKey("MDSK", Now.AddDays(10), Now.AddDays(40));
        var path = KdmMaker.Write(Path.Combine(_dir, "kdm.xml"), DevicePublicKey(vm), vm.DeviceCertSubject,
            Guid.NewGuid(), Now.AddDays(-1), Now.AddDays(60), past, present, future);

        vm.LoadKdm(path);

        Assert.StartsWith("Loaded 3 content keys from kdm.xml", vm.KdmStatus);
        Assert.Equal(
            new[] { ("MDIK", past.Id.ToString(), KdmValidity.Expired), ("MDAK", present.Id.ToString(), KdmValidity.Valid),
                    ("MDSK", future.Id.ToString(), KdmValidity.NotYetValid) },
            vm.KdmKeyRows.Select(r => (r.KeyType, r.KeyId, r.ValidityState)));
        Assert.All(vm.KdmKeyRows, r => Assert.False(r.MatchesOpenPackage));
        Assert.True(KdmKeyStore.Contains(present.Id.ToString()));

        // Restarted: the same device identity, and the remembered KDM's keys come back.
        var thumbprint = vm.DeviceCertThumbprint;
        // Emptying the in-memory store before the second start makes the later Contains check
        // prove the keys were loaded back from the remembered session rather than left over.
        KdmKeyStore.Clear();
        var again = ProgramKdmSection();
        Assert.Equal(thumbprint, again.DeviceCertThumbprint);
        Assert.Equal(3, again.KdmKeyRows.Count);
        Assert.True(KdmKeyStore.Contains(future.Id.ToString()));

        // ReleaseKdmKeys has to forget both the held keys and the remembered session, because the
        // fresh start on the last line must find no rows.
        again.ReleaseKdmKeys();
        Assert.Equal(0, KdmKeyStore.Count);
        Assert.Empty(again.KdmKeyRows);
        Assert.Empty(ProgramKdmSection().KdmKeyRows);
    }

    [AvaloniaFact]
    public void The_device_certificate_keeps_its_key_after_a_start_that_moves_the_legacy_licence_files()
    {
        var before = ProgramKdmSection().DeviceCertThumbprint;
        // Deleting this file and then asking LicenseRuntime for its offline licence path is the
        // start the test name describes; the device certificate's thumbprint must be unchanged
        // afterwards.
        File.Delete(Path.Combine(MainWindowViewModel.ResolveAppSupportDir(), "device.salt"));
        _ = new LicenseRuntime(new LicenseProduct("SelreRa DCP", "<keygen-product-id>", true, true, true)).OfflineLicensePath;

        Assert.Equal(before, ProgramKdmSection().DeviceCertThumbprint);
    }

    [AvaloniaFact]
    public void An_encrypted_picture_track_reads_its_first_frame_only_after_the_KDM_is_loaded()
    {
        var plain = Path.Combine(_dir, "plain.mxf");
        // ffmpeg must be on the PATH; 0.125 s at 24 frames per second gives 3 frames of 64x32 JPEG
        // 2000 picture, the FrameCount checked after decryption.
        var psi = new ProcessStartInfo("ffmpeg", "-v error -nostdin -y -f lavfi -i testsrc=s=64x32:r=24 -t 0.125 " +
                                                 $"-c:v libopenjpeg -f mxf \"{plain}\"") { RedirectStandardError = true };
        using (var p = Process.Start(psi)!)
        {
            // Standard error is read to its end before WaitForExit, so a full pipe cannot stall
            // ffmpeg; the text becomes the failure message.
            var err = p.StandardError.ReadToEnd();
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, err);
        }
        var vm = ProgramKdmSection();
        var key = NewKey("MDIK", Now.AddDays(-1), Now.AddDays(30));
        var encrypted = Path.Combine(_dir, "encrypted.mxf");
        MxfEncryptor.Encrypt(plain, encrypted, key.Aes, key.Id);
        byte[] expected;
        using (var reader = vm.MxfReaderFactory!(plain)) expected = reader.ReadFrame(0);

        using (var locked = vm.MxfReaderFactory!(encrypted))
            Assert.Contains("no key is set", Assert.ThrowsAny<Exception>(() => locked.ReadFrame(0)).Message);

        vm.LoadKdm(KdmMaker.Write(Path.Combine(_dir, "kdm.xml"), DevicePublicKey(vm), vm.DeviceCertSubject,
            Guid.NewGuid(), key.NotBefore, key.NotAfter, key));
        using var opened = vm.MxfReaderFactory!(encrypted);
        Assert.Equal(3, opened.FrameCount);
        Assert.Equal(expected, opened.ReadFrame(0));
    }

    [AvaloniaFact]
    public async Task An_open_encrypted_package_matches_the_KDMs_keys_and_its_sound_is_measured_once_loaded()
    {
        var vm = ProgramKdmSection();
        var dcp = await MiniDcp.WriteAsync(Path.Combine(_dir, "dcp"));
        var picture = NewKey("MDIK", Now.AddDays(-1), Now.AddDays(30));
        var sound = NewKey("MDAK", Now.AddDays(-1), Now.AddDays(30));
        var other = NewKey("MDSK", Now.AddDays(-1), Now.AddDays(30));
        var cpl = Path.Combine(dcp, "cpl.xml");
        // Each picture and sound file of the mini package is encrypted in place, and its CPL track
        // gains a KeyId element just before its closing tag, so the package asks for exactly two
        // keys.
        foreach (var (file, key, track) in new[] { ("pic.mxf", picture, "MainPicture"), ("snd.mxf", sound, "MainSound") })
        {
            var mxf = Path.Combine(dcp, file);
            MxfEncryptor.Encrypt(mxf, mxf + ".enc", key.Aes, key.Id);
            File.Move(mxf + ".enc", mxf, true);
            File.WriteAllText(cpl, File.ReadAllText(cpl).Replace($"</{track}>", $"<KeyId>urn:uuid:{key.Id}</KeyId></{track}>"));
        }
        // The first <Id>urn:uuid:…</Id> in the CPL text is taken as its id, and the KDM below is
        // written for that CPL.
        var cplId = Guid.Parse(System.Text.RegularExpressions.Regex.Match(File.ReadAllText(cpl), "<Id>urn:uuid:([^<]+)</Id>").Groups[1].Value);

        vm.SourcePath = dcp;
        await vm.RunCommand.ExecuteAsync(null);
        // At most 100 polls 50 ms apart, about five seconds, running UI jobs each time, until the
        // essence is open.
        for (int i = 0; i < 100 && !vm.HasEssence; i++) { Dispatcher.UIThread.RunJobs(); await Task.Delay(50); }
        vm.SelectTabCommand.Execute("Kdm");
        Assert.StartsWith("Encrypted package needs 2 keys; 0 held.", vm.KdmPackageStatus);
        await vm.AnalyzeAudioCommand.ExecuteAsync(null);
        Assert.Null(vm.AudioAnalysis);
        Assert.EndsWith("the essence is encrypted and no key is set", vm.AudioAnalysisStatus);

        // The third key, other, is in the KDM but not in the CPL, so the match flags read true,
        // true, false in KDM order.
        vm.LoadKdm(KdmMaker.Write(Path.Combine(_dir, "kdm.xml"), DevicePublicKey(vm), vm.DeviceCertSubject,
            cplId, Now.AddDays(-1), Now.AddDays(30), picture, sound, other));

        Assert.Equal(new[] { true, true, false }, vm.KdmKeyRows.Select(r => r.MatchesOpenPackage));
        Assert.Equal("Encrypted package: all 2 content keys held — essence decodes on playback.", vm.KdmPackageStatus);
        Assert.Empty(vm.MissingKeyRows);
        await vm.AnalyzeAudioCommand.ExecuteAsync(null);
        Assert.NotNull(vm.AudioAnalysis);
        Assert.InRange(vm.AudioAnalysis!.TruePeakDbtp, -19.0, -17.0);
    }

    [AvaloniaFact]
    public void KDMs_that_cannot_open_here_get_the_programs_own_message()
    {
        var vm = ProgramKdmSection();
        var key = NewKey("MDIK", Now.AddDays(-1), Now.AddDays(30));
        string Kdm(string name, RSA to, DateTimeOffset from, DateTimeOffset until) =>
            KdmMaker.Write(Path.Combine(_dir, name), to, vm.DeviceCertSubject, Guid.NewGuid(), from, until, key);

        // A new 2048-bit key plays another machine: the subject still names this device but the
        // wrapping key differs, and the refusal must leave the key out of the store.
        using (var other = RSA.Create(2048))
            vm.LoadKdm(Kdm("other.xml", other, key.NotBefore, key.NotAfter));
        Assert.StartsWith("This KDM is not addressed to this machine's device certificate", vm.KdmStatus);
        Assert.False(KdmKeyStore.Contains(key.Id.ToString()));

        File.WriteAllText(Path.Combine(_dir, "cpl.xml"), "<CompositionPlaylist><Id>urn:uuid:1</Id></CompositionPlaylist>");
        vm.LoadKdm(Path.Combine(_dir, "cpl.xml"));
        Assert.Equal("cpl.xml contains no EncryptedKey blocks — it does not look like a KDM (is it the CPL or PKL by mistake?).",
            vm.KdmStatus);

        vm.LoadKdm(Kdm("expired.xml", DevicePublicKey(vm), Now.AddDays(-30), Now.AddDays(-2)));
        Assert.EndsWith("(OUTSIDE its validity window right now).", vm.KdmStatus);

        // A new device identity: the KDM made for the old one no longer opens.
        var old = vm.DeviceCertThumbprint;
        // Written before regeneration, while DevicePublicKey still exports the old certificate.
        var forOld = Kdm("old.xml", DevicePublicKey(vm), key.NotBefore, key.NotAfter);
        vm.RegenerateDeviceCert();
        Assert.NotEqual(old, vm.DeviceCertThumbprint);
        // Regenerating the certificate also drops every held key.
        Assert.Equal(0, KdmKeyStore.Count);
        vm.LoadKdm(forOld);
        Assert.StartsWith("This KDM is not addressed to this machine's device certificate", vm.KdmStatus);
        Assert.Empty(vm.KdmKeyRows);
    }
}
