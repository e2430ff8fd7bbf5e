using CommunityToolkit.Mvvm.ComponentModel;
using SelreRa.Core.DCP;
using Debug = System.Diagnostics.Debug;
using AvaloniaDispatcher = global::Avalonia.Threading.Dispatcher;

namespace SelreRa.DCP.Host.Avalonia;

public partial class MainWindowViewModel : ObservableObject
{
    /// Locate a Chromium-family browser (Chrome/Edge/Chromium/Brave) for headless PDF printing.
    /// Override with a RALDENIX_CHROMIUM env var.
    private static string? FindChromium()
    {
        var overridePath = Environment.GetEnvironmentVariable("RALDENIX_CHROMIUM");
        // An override that is set but points at a missing file is ignored, and the fixed locations
        // are tried instead.
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(overridePath)) return overridePath;
        string[] candidates =
        {
            "/Applications/Google Chrome.app/Contents/MacOS/Google Chrome",
            "/Applications/Microsoft Edge.app/Contents/MacOS/Microsoft Edge",
            "/Applications/Chromium.app/Contents/MacOS/Chromium",
            "/Applications/Brave Browser.app/Contents/MacOS/Brave Browser"
        };
        // The first existing path wins, so the order of the list is the order of preference.
        foreach (var c in candidates) if (File.Exists(c)) return c;
        return null;
    }

    // Preferred path for the PDF (v1.7.4): the fp-pdf helper, which renders the report with a page footer.
    // Returns false (after logging) when the helper is missing or fails, so the caller can fall through below.
    private async Task<bool> TryWebKitPdfAsync(string html, string pdfPath)
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "fp-pdf");
        if (!File.Exists(helper)) return false;
        // A unique name per export keeps concurrent or leftover print files from colliding. The
        // finally block removes the file on every path.
        var tmpHtml = Path.Combine(Path.GetTempPath(), "selrera-print-" + Guid.NewGuid().ToString("N") + ".html");
        try
        {
            // The HTML is written as UTF-8 without a BOM, the same as the other HTML writes here.
            await File.WriteAllTextAsync(tmpHtml, html, new System.Text.UTF8Encoding(false));
            var psi = new System.Diagnostics.ProcessStartInfo(helper)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.ArgumentList.Add(tmpHtml);
            psi.ArgumentList.Add(pdfPath);
            psi.ArgumentList.Add("--paper"); psi.ArgumentList.Add(DcpReportExport.PaperSize);
            psi.ArgumentList.Add("--footer");
            psi.ArgumentList.Add(DcpReportExport.ProductName + " · " + (_lastMeta?.Title ?? "DCP Validation Report"));
            // v1.7.12: when a cover sheet is included, tell the helper where it ends.
            if (CurrentReportOptions().Cover != null) { psi.ArgumentList.Add("--cover-until"); psi.ArgumentList.Add("The validation report follows"); }
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return false;
            using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
            try { await proc.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { /* noop */ } return false; }
            var f = new FileInfo(pdfPath);
            // Exit code 0 alone is not trusted: the PDF must exist and be non-empty, otherwise the
            // caller falls through to the browser route.
            if (proc.ExitCode == 0 && f.Exists && f.Length > 0) return true;
            // Stderr is read only after exit and only for the log. A helper that fills the stderr
            // pipe could block before exiting and hit the 90s timeout.
            Log("[pdf] WebKit render failed: " + (await proc.StandardError.ReadToEndAsync()).Trim());
            return false;
        }
        catch (Exception ex) { Log("[pdf] WebKit render failed: " + ex.Message); return false; }
        finally { try { File.Delete(tmpHtml); } catch { /* noop */ } }
    }

    public async Task ExportPrintAsync(string path)
    {
        // Nothing is written, and no status is set, when no report exists yet.
        if (_lastReport == null) return;
        try
        {
            // Render the report's self-contained HTML to PDF: first with the fp-pdf helper, then through a
            // Chromium-family browser's print engine (as a file:// URL with `--headless`), reusing the same
            // report content as the CSV / JSON exports.
            await EnsureLoudnessForReportAsync(_lastReport);
            var html = DcpReportExport.BuildPrintHtml(_lastReport, _lastMeta,
                ReportContextFor(_lastReport));
            // Preferred: the WebKit fp-pdf helper (v1.7.4).
            if (await TryWebKitPdfAsync(html, path))
            {
                LastExportedPath = path;
                ExportOk = true;
                ExportStatusMessage = "Saved PDF report to " + path;
                AgentReportExported();
                Status = "Wrote " + path;
                return;
            }
            var chromium = FindChromium();
            if (chromium != null)
            {
                var tmpHtml = Path.Combine(Path.GetTempPath(), "selrera-print-" + Guid.NewGuid().ToString("N") + ".html");
                await File.WriteAllTextAsync(tmpHtml, html, new System.Text.UTF8Encoding(false));
                try
                {
                    var psi = new System.Diagnostics.ProcessStartInfo(chromium)
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true
                    };
                    psi.ArgumentList.Add("--headless");
                    psi.ArgumentList.Add("--disable-gpu");
                    // Suppresses the browser's own header and footer, so only the report's content
                    // is printed.
                    psi.ArgumentList.Add("--no-pdf-header-footer");
                    psi.ArgumentList.Add("--print-to-pdf=" + path);
                    psi.ArgumentList.Add(new Uri(tmpHtml).AbsoluteUri);
                    using var proc = System.Diagnostics.Process.Start(psi);
                    if (proc != null)
                    {
                        using var timeout = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(90));
                        try { await proc.WaitForExitAsync(timeout.Token); }
                        catch (OperationCanceledException) { try { proc.Kill(entireProcessTree: true); } catch { /* noop */ } }
                        var f = new FileInfo(path);
                        // HasExited is checked because a timed-out browser may still be running
                        // after Kill, and reading ExitCode on a live process throws. Because that
                        // throw would land in the outer catch, this check keeps the timeout case
                        // falling through to the HTML fallback.
                        if (proc.HasExited && proc.ExitCode == 0 && f.Exists && f.Length > 0)
                        {
                            LastExportedPath = path;
                            ExportOk = true;
                            ExportStatusMessage = "Saved PDF report to " + path;
                            AgentReportExported();
                            Status = "Wrote " + path;
                            return;
                        }
                    }
                }
                finally { try { File.Delete(tmpHtml); } catch { /* noop */ } }
            }
            // No PDF renderer succeeded: last resort, save a printable HTML report.
            var htmlPath = DcpReportExport.PrintableFallbackPath(path);
            await File.WriteAllTextAsync(htmlPath, html, new System.Text.UTF8Encoding(false));
            LastExportedPath = htmlPath;
            ExportOk = true;
            // The export still counts as a success even if opening the file fails below; only the
            // message changes.
            AgentReportExported();
            ExportStatusMessage = "Couldn't render the PDF directly, so a printable HTML report was saved to " + htmlPath
                + " — it's opening now; use File › Print › Save as PDF.";
            Status = "Wrote " + htmlPath;
            // Open the fallback automatically (v1.7.6) — the user chooses File › Print › Save as PDF themselves.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(htmlPath) { UseShellExecute = true }); }
            catch (Exception openEx) { ExportStatusMessage = "Saved a printable HTML report to " + htmlPath + " — open it, then use File › Print › Save as PDF. (It could not be opened automatically: " + openEx.Message + ")"; }
        }
        catch (Exception ex)
        {
            ExportOk = false;
            ExportStatusMessage = "PDF export failed: " + ex.Message;
        }
    }

    /// Write the full validation report as CSV. Reuses the same report content as PDF/JSON.
    public async Task ExportCsvAsync(string path)
    {
        if (_lastReport == null) return;
        try
        {
            await EnsureLoudnessForReportAsync(_lastReport);
            var csv = DcpReportExport.BuildCsvReportFull(_lastReport, _lastMeta, ReportContextFor(_lastReport));
            // The CSV is written with a BOM, unlike the JSON and HTML.
            await File.WriteAllTextAsync(path, csv, new System.Text.UTF8Encoding(true));
            LastExportedPath = path;
            ExportOk = true;
            AgentReportExported();
            ExportStatusMessage = "Saved CSV report to " + path;
            Status = "Wrote " + path;
        }
        catch (Exception ex)
        {
            ExportOk = false;
            ExportStatusMessage = "CSV export failed: " + ex.Message;
        }
    }

    /// Save the running / last check's log lines to a text file (useful for support).
    public async Task ExportLogAsync(string path)
    {
        try
        {
            // Log export does not need a report and does not call AgentReportExported, unlike the
            // report exports.
            await File.WriteAllTextAsync(path, LogBuffer.Text() + "\n");
            LastExportedPath = path;
            ExportOk = true;
            ExportStatusMessage = "Saved log to " + path;
            Status = "Wrote " + path;
        }
        catch (Exception ex)
        {
            ExportOk = false;
            ExportStatusMessage = "Log export failed: " + ex.Message;
        }
    }

    /// Write the full validation report as machine-readable JSON (v1.4.32) for automation / QC pipelines.
    /// Includes the same per-check detail text as the CSV and PDF reports.
    public async Task ExportJsonAsync(string path)
    {
        if (_lastReport == null) return;
        try
        {
            await EnsureLoudnessForReportAsync(_lastReport);
            var json = DcpReportExport.BuildJsonReport(_lastReport, _lastMeta, ReportContextFor(_lastReport));
            await File.WriteAllTextAsync(path, json, new System.Text.UTF8Encoding(false));
            LastExportedPath = path;
            ExportOk = true;
            AgentReportExported();
            ExportStatusMessage = "Saved JSON report to " + path;
            Status = "Wrote " + path;
        }
        catch (Exception ex)
        {
            ExportOk = false;
            ExportStatusMessage = "JSON export failed: " + ex.Message;
            // Only the JSON failure also copies the message into Status.
            Status = ExportStatusMessage;
        }
    }

    /// v1.7.9: resolve the VF OV for the report's automatic context: candidate folders are discovered from
    /// the source, the seeds and the configured OV search roots. Returns the OV folder and a note for the
    /// report context; non-VF or pairing failure → no context OV.
    private static (string? OvFolder, string Note) ComputeOvPairing(
        string source, string cplPath, List<string> seeds)
    {
        try
        {
            var discovered = OvResolverIo.DiscoverCandidateFolders(
                source, seeds, OvSearchRoots(), 6);
            var res = OvResolverIo.ResolveAcross(
                source, cplPath, discovered);
            // A package that is not VF gets no OV and an empty note, so the report context shows
            // nothing about OV.
            if (!res.IsVf)
                return (null, "");
            if (res.State == OvPairingState.VfResolved && res.ChosenOvFolders.Count > 0)
                return (res.ChosenOvFolders[0], "VF: checked against OV \"" + Path.GetFileName(res.ChosenOvFolders[0]) + "\"");
            // When several OVs match, the first is still used, but the note asks the user to
            // confirm it.
            if (res.State == OvPairingState.VfAmbiguous && res.ChosenOvFolders.Count > 0)
                return (res.ChosenOvFolders[0],
                    "VF: multiple OVs match; using \"" + Path.GetFileName(res.ChosenOvFolders[0]) + "\" — confirm this is the intended OV");
            // Any other state, or an empty result, skips the OV-linkage checks and tells the user
            // where to put the OV.
            return (null, "VF: OV not found — OV-linkage checks skipped (place the OV beside this package, "
                + "add it to the playlist, or add its folder in Settings › Validation › OV locations)");
        }
        catch (Exception ex) { return (null, "VF: OV discovery failed — " + ex.Message); }
    }

    // --- v1.7.7: Checking-dependencies banner flicker fix -----------------------------------

    /// Show the centred "Checking dependencies…" banner only once a check has been running for ~2s (so a
    /// fast check never shows it); once shown, EndDepCheckBanner keeps it visible for at least ~700ms.
    private void BeginDepCheckBanner()
    {
        // Each begin or end bumps the ticket, so a delayed callback from an earlier check sees a
        // newer ticket and does nothing. A quick end-then-begin therefore cannot have a stale
        // timer show or hide the banner for the new check.
        var ticket = ++_depBannerTicket;
        _depCheckRunning = true;
        IsDepChecking = false;
        Task.Delay(2000).ContinueWith(_ => AvaloniaDispatcher.UIThread.Post(() =>
        {
            // Both tests are needed. The ticket catches a newer begin or end, and _depCheckRunning
            // catches a check that ended before the 2s elapsed, so a check under 2s never shows
            // the banner.
            if (ticket != _depBannerTicket || !_depCheckRunning) return;
            _depBannerShownAt = DateTime.UtcNow;
            IsDepChecking = true;
        }));
    }

    private void EndDepCheckBanner()
    {
        var ticket = ++_depBannerTicket;
        _depCheckRunning = false;
        if (!IsDepChecking) return; // never revealed — nothing left to do
        // Minimum visible time is 700ms. For example, if the banner was shown 250ms ago, it hides
        // after another 450ms; if it was shown 900ms ago, remaining is -200 and it hides at once.
        var remaining = 700 - (DateTime.UtcNow - _depBannerShownAt).TotalMilliseconds;
        if (remaining <= 0) { IsDepChecking = false; return; }
        Task.Delay((int)remaining).ContinueWith(_ => AvaloniaDispatcher.UIThread.Post(() =>
        {
            // Hides only if no begin or end has happened since. A new check started during the
            // wait keeps its own banner state.
            if (ticket == _depBannerTicket) IsDepChecking = false;
        }));
    }
}
