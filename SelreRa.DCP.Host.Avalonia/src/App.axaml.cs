/*
 * Sets up the application at start and builds its first window. Initialize configures the session
 * log identity and loads the XAML. OnFrameworkInitializationCompleted does its setup only under a
 * desktop lifetime: it installs shared UI services, runs the evaluation check, and then either
 * shows a notice window or hands BuildMainWindow to the licence startup flow. BuildMainWindow
 * wires the view model's readers, report export, logging and proxy settings, then sets the title.
 * The menu handlers look up the desktop main window on each click.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using SelreRa.Asdcp;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Interaction;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Avalonia.Common.Manual;
using SelreRa.Core.DCP;

namespace SelreRa.DCP.Host.Avalonia;

public partial class App : Application
{
  public override void Initialize()
  {
    // Own the session log's identity: the banner's version is read
    // through a callback rather than frozen at launch.
    SessionLog.Configure(
        "selrera-dcp",
        "SelreRa DCP",
        () => AboutWindow.VersionLine);
    AvaloniaXamlLoader.Load(this);
  }

  public override void OnFrameworkInitializationCompleted()
  {
    // Under any other lifetime none of this setup runs and no main window is assigned; only the
    // base call below happens.
    if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
    {
      TooltipSwitch.Install();

      SelreRa.Avalonia.Common.Video.ColorManagement.Install();
      MacMenuDefaults.SuppressSystemFullScreenItem();

      // Builds without agent control leave the manual's II.19 section out.
      if (!BuildVariant.AgentControl)
        ManualDrawer.LeaveOut = s => ManualModel.IsInSection(s, "II.19");

      ManualDrawer.AgentText = BuildVariant.DeckLink;

      // Launch licensing gate: an expired or unavailable evaluation gets
      // the notice window instead of the main window.
      EvalStatus eval = EvalGuard.Check();
      AboutWindow.SetEval(eval);
      // Only these two states block; every other state, Unlicensed included, continues to the
      // licence startup flow.
      if (eval.State is EvalState.Expired or EvalState.Unavailable)
      {
        desktop.MainWindow = EvalGuard.BuildNoticeWindow(eval, "SelreRa DCP");
        base.OnFrameworkInitializationCompleted();
        // Returning here keeps the base call from running twice.
        return;
      }

      // BuildMainWindow is passed as a callback with the evaluation captured, so the main window
      // is not built here.
      desktop.MainWindow = LicenseStartup.FirstWindow(
          LicenseComposition.Runtime, () => BuildMainWindow(eval), desktop);
    }

    base.OnFrameworkInitializationCompleted();
  }

  private static MainWindow BuildMainWindow(EvalStatus eval)
  {
    var viewModel = new MainWindowViewModel
    {
      MxfReaderFactory = NativeJp2kReader.Open,
      PcmReaderFactory = NativePcmReader.Open
    };
    DcpReportExport.ProductName = "SelreRa DCP";
    // Example: Version "1.2" with Sha "ab12" gives "v1.2 (ab12)"; an empty Sha gives just "v1.2".
    DcpReportExport.AppVersion = "v" + AboutWindow.Version + (AboutWindow.Sha.Length > 0 ? " (" + AboutWindow.Sha + ")" : "");
    // Signed reports: the licence's core secret, or none while unlicensed.
    DcpReportExport.CoreSecretProvider = () =>
        LicenseComposition.TryGetCoreSecret(out byte[] secret) ? secret : null;
    // Routes the native loader's messages into the same log as the notes below.
    AsdcpNativeLoader.Log = viewModel.Log;
    SubtitleUnwrapper.Register();
    foreach (var note in AppDataPaths.MigrationNotes)
      viewModel.Log("[app-data] " + note);
    viewModel.Log("[app-data] folder " + AppDataPaths.Root);
    viewModel.Log("[app-data] proxy folder " + MainWindowViewModel.ResolveProxyDir());
    foreach (var note in MainWindowViewModel.ProxyMoveNotes)
      viewModel.Log("[app-data] " + note);

    // ffmpeg resolves to the copy beside the app.
    viewModel.ProxyFFmpegPath = System.IO.Path.Combine(
        AppContext.BaseDirectory, "ffmpeg");
    viewModel.ProxyRecipe = EncodeRecipe.Review;

    var window = new MainWindow { DataContext = viewModel };
    // The evaluation notice rides the window title ("… — EVALUATION
    // (expires …)").
    if (eval.State != EvalState.Unlicensed && eval.ExpiresUtc is { } evalExpires)
    {
      // The suffix is set only when the state is not Unlicensed and an expiry exists; the
      // invariant culture keeps the date format the same on every locale.
      window.TitleSuffix = " — EVALUATION (expires "
          + evalExpires.ToString("yyyy-MM-dd",
              System.Globalization.CultureInfo.InvariantCulture) + ")";
    }
    // Called after the suffix is set so the title picks it up.
    window.UpdateWindowTitle();
    return window;
  }

  private void OnAboutClicked(object? sender, System.EventArgs e)
  {
    var owner = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    AboutWindow.Show(owner);
  }

  /// <summary>
  /// When there is no desktop main window, or it is not a MainWindow, the update check is skipped.
  /// </summary>
  private void OnUpdatesClicked(object? sender, System.EventArgs e)
  {
    (((ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow) as MainWindow)?.CheckForUpdates();
  }

  private void OnLicenseClicked(object? sender, System.EventArgs e)
  {
    var owner = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
    LicenseComposition.ShowLicenseWindow(owner);
  }

  private void OnSettingsClicked(object? sender, System.EventArgs e)
  {
    (((ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow) as MainWindow)?.OpenSettings("validation");
  }
}
