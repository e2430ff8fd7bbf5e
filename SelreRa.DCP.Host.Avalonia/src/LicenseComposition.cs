using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using SelreRa.Avalonia.Common;
using SelreRa.Avalonia.Common.Licensing;
using SelreRa.Core.Licensing;

namespace SelreRa.DCP.Host.Avalonia;

/// <summary>
/// Keygen licensing composition for the DCP host.
/// </summary>
internal static class LicenseComposition
{
  /// <summary>The Keygen product this host verifies.</summary>
  internal const string KeygenDcpProductId = "<keygen-product-id>";

  /// <summary>
  /// True enforces the field build's gate.
  /// </summary>
  public const bool EnforceLicensing = true;

  /// <summary>
  /// The native gate's arm.
  /// </summary>
  public const bool EnforceNativeGate = true;

  // Keygen HTTP plumbing, machine naming and all verdicts live in
  // SelreRa.Avalonia.Common.Licensing.LicenseRuntime.
  public static readonly LicenseRuntime Runtime =
      new(new LicenseProduct("SelreRa DCP", KeygenDcpProductId, true, true, true));
  /// <summary>
  /// Runs once on first use of this class, so LicenseRuntime.Current is set before any member here
  /// returns.
  /// </summary>
  static LicenseComposition() => LicenseRuntime.Current = Runtime;

  public static bool EnforcementActive() => Runtime.EnforcementActive();

  /// <summary>Blocking evaluation at the launch gate.</summary>
  public static LicenseSnapshot EvaluateBlocking() => Runtime.EvaluateBlocking();

  /// <summary>Path of the offline License.lic file.</summary>
  public static string? OfflineLicensePath => Runtime.OfflineLicensePath;

  public static Task<LicenseSnapshot> EvaluateAsync(CancellationToken ct = default) => Runtime.EvaluateAsync(ct);

  /// <summary>The licence's core secret, used to seal reports.</summary>
  public static bool TryGetCoreSecret(out byte[] secret) => Runtime.TryGetCoreSecret(out secret);

  /// <summary>Activation (the modal's entry).</summary>
  public static Task<(LicenseSnapshot Snapshot, string Message)> ActivateAsync(string key) => Runtime.ActivateAsync(key);

  /// <summary>Deactivation (About / manage).</summary>
  public static Task<(bool Ok, string Message)> DeactivateAsync() => Runtime.DeactivateAsync();

  /// <summary>Export-for-offline inside the app.</summary>
  public static Task<(string? Path, string Message)> ExportOfflineLicenseFileAsync(int ttlDays = 90) => Runtime.ExportOfflineLicenseFileAsync(ttlDays);

  /// <summary>Writes certificate content as the offline licence file.</summary>
  public static string? WriteOfflineLicenseFile(string certificate) => Runtime.WriteOfflineLicenseFile(certificate);

  /// <summary>Opens the shared License panel for this product.</summary>
  public static void ShowLicenseWindow(Window? owner) => LicenseWindow.Show(Runtime, owner, new LicenseWindowOptions
  {
    BusyScope = PersonModal.Enter,
    StartFolder = () => MainWindow.StartFolderForSave(null, false),
    RememberFolder = dir => UserPrefs.Set("save.lastFolder", dir),
    OfflineExport = true
  });
}
