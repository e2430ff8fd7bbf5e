using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

using SelreRa.Core.Updates;

#nullable enable

namespace SelreRa.Avalonia.Common.Shell
{

/// <summary>
/// The reusable update user interface: the standard update sheet.
/// It is owned by the coordinator, not by any one screen, so there is a
/// single way an update looks and works. The coordinator feeds it the
/// engine's view through <see cref="Apply"/>; a button press is raised
/// back to the coordinator through <see cref="Action"/>, and nothing
/// here touches the network or the installed build.
/// </summary>
public sealed class UpdateSheet
{
	#region Fields
	private readonly Window _win;
	private readonly TextBlock _heading, _message, _bannerText;
	private readonly Border _banner;
	private readonly RunMonitor _monitor;
	private readonly SelectableTextBlock _file;
	private readonly CheckBox _check;
	private readonly StackPanel _footer;
	/// <summary>
	/// Raised while Apply writes the check-box, so that IsCheckedChanged is not reported back as
	/// the person's own toggle.
	/// </summary>
	private bool _applying;
	#endregion

	/// <summary>The sheet's window, for callers that need to show it over a specific parent.</summary>
	public Window Window => _win;

	/// <summary>A button was pressed; the coordinator reacts.</summary>
	public event Action<UpdateAction>? Action;

	/// <summary>The check-box was toggled by the person (not by <see cref="Apply"/>).</summary>
	public event Action<bool>? CheckBoxChanged;

	/// <summary>Whether the sheet is currently open.</summary>
	public bool IsOpen { get; private set; }

	/// <summary>Creates the sheet, hidden; it fills in on the first apply.</summary>
	public UpdateSheet(string title)
	{
		_heading = new TextBlock
		{
			FontSize = Tok.Size("Raldenix.FontSizeTitle"), FontWeight = FontWeight.SemiBold,
			TextWrapping = TextWrapping.Wrap
		};
		_message = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeBody"), TextWrapping = TextWrapping.Wrap };
		_bannerText = new TextBlock { FontSize = Tok.Size("Raldenix.FontSizeBody"), TextWrapping = TextWrapping.Wrap };
		_banner = new Border { Child = _bannerText, IsVisible = false };
		_banner.Classes.Add("banner");
		_monitor = new RunMonitor { IsVisible = false };
		ToolTip.SetTip(_monitor,
			"Bytes received of the size DorsaDex signed for this version. The time left is an estimate.");
		_file = new SelectableTextBlock
		{
			FontSize = Tok.Size("Raldenix.FontSizeSmall"), TextWrapping = TextWrapping.Wrap, IsVisible = false
		};
		if (Tok.Brush("Raldenix.TextDimBrush") is { } fg) _file.Foreground = fg;
		if (Res("Raldenix.FontMono") is FontFamily mono) _file.FontFamily = mono;
		ToolTip.SetTip(_file, "The full path of the downloaded disk image.");
		_check = new CheckBox
		{
			Content = "Check for updates at startup",
			FontSize = Tok.Size("Raldenix.FontSizeBody"), Margin = new Thickness(0, 4, 0, 0), IsVisible = false
		};
		AutomationProperties.SetName(_check, "Check for updates at startup");
		// Apply sets IsChecked as well, so this handler fires for both; only a change with
		// _applying false counts as the person's.
		_check.IsCheckedChanged += (_, _) =>
		{
			if (!_applying) CheckBoxChanged?.Invoke(_check.IsChecked == true);
		};
		var body = new StackPanel
		{
			Spacing = Tok.Double("Raldenix.Space.Related", 12),
			Margin = SheetChrome.BodyMargin,
			Children = { _heading, _message, _banner, _monitor, _file, _check }
		};
		_footer = SheetChrome.Footer();
		var root = new DockPanel();
		DockPanel.SetDock(_footer, Dock.Bottom);
		root.Children.Add(_footer);
		root.Children.Add(body);
		_win = SheetChrome.NewWindow(title, 560, root);
		// The only place IsOpen turns false, so closing by the title bar is tracked as well as
		// Close.
		_win.Closed += (_, _) => IsOpen = false;
	}

	/// <summary>
	/// Opens the sheet over the owner, if one is given; if it is already
	/// open it is brought to the front instead.
	/// </summary>
	public void Show(Window? owner)
	{
		// A second Show while open only activates, so one sheet window is never shown twice.
		if (IsOpen)
		{
			_win.Activate();
			return;
		}

		// Set before Show, so a re-entrant call during showing takes the activate path.
		IsOpen = true;
		if (owner != null) _win.Show(owner);
		else _win.Show();
	}

	/// <summary>Closes the sheet if it is open.</summary>
	public void Close()
	{
		if (IsOpen) _win.Close();
	}

	/// <summary>
	/// Redraws the sheet from the engine's view. The banner's class
	/// decides its tint: success, warning or error.
	/// </summary>
	public void Apply(UpdateView v, bool checkBoxChecked)
	{
		// The finally block clears the flag even if a view field throws, so later toggles are
		// still reported.
		_applying = true;
		try
		{
			_win.Title = v.Title;
			_heading.Text = v.Heading;
			_message.Text = v.Message;
			// An empty message is hidden rather than left as a blank row that still takes spacing.
			_message.IsVisible = v.Message.Length > 0;
			_banner.IsVisible = v.Banner != UpdateBanner.None;
			_bannerText.Text = v.BannerText;
			// Every tint class is removed first so a banner never carries two; "info" is only
			// removed here, so an info or None banner keeps the untinted base style.
			foreach (string c in new[] { "success", "warning", "error", "info" }) _banner.Classes.Remove(c);
			if (v.Banner == UpdateBanner.Success) _banner.Classes.Add("success");
			else if (v.Banner == UpdateBanner.Warning) _banner.Classes.Add("warning");
			else if (v.Banner == UpdateBanner.Error) _banner.Classes.Add("error");
			_monitor.IsVisible = v.ShowProgress;
			// A null FileLine becomes empty text and hides the line, so no earlier path shows
			// through.
			_file.Text = v.FileLine ?? "";
			_file.IsVisible = v.FileLine is { Length: > 0 };
			_check.IsVisible = v.CheckBoxLabel is { Length: > 0 };
			// Written even when the box is hidden, so it matches the engine when it shows again.
			_check.IsChecked = checkBoxChecked;
			// A null tip leaves the earlier tip in place; it is not cleared.
			if (v.CheckBoxTip != null) ToolTip.SetTip(_check, v.CheckBoxTip);

			// The buttons are rebuilt on every apply, so handlers from the old set go with the old
			// buttons.
			_footer.Children.Clear();
			foreach (UpdateButton b in v.Buttons)
			{
				var btn = SheetChrome.DialogButton(b.Label, b.Dismiss,
					b.Primary || (b.Dismiss && !HasPrimary(v.Buttons)));
				btn.IsEnabled = b.Enabled;
				ToolTip.SetTip(btn, b.Tip);
				AutomationProperties.SetName(btn, b.Label);
				// Copied to a local so each click handler raises its own button's action.
				UpdateAction action = b.Action;
				btn.Click += (_, _) => Action?.Invoke(action);
				_footer.Children.Add(btn);
			}
		}
		finally
		{
			_applying = false;
		}
	}

	/// <summary>True when any button is a primary one.</summary>
	private static bool HasPrimary(IReadOnlyList<UpdateButton> buttons)
	{
		foreach (UpdateButton b in buttons)
			if (b.Primary) return true;
		return false;
	}

	/// <summary>Shows downloading: the bytes against the signed size, so a changed file cannot look done.</summary>
	public void Progress(UpdateProgress p)
	{
		// The signed size is known, so the fraction is exact rather than an estimate.
		_monitor.PercentIsEstimate = false;
		_monitor.Update(true, RunOutcome.None, "Downloading",
			UpdateText.ProgressHeadline(p), UpdateText.ProgressFraction(p),
			UpdateText.ProgressRemaining(p), UpdateText.ProgressDetail(p), "",
			[new RunPip("Download", RunPipState.Running, "Downloading the disk image"),
				new RunPip("Check", RunPipState.Pending, "Size and fingerprint against the signed feed, after the download")]);
	}

	/// <summary>Shows verifying: the file is in, the size is being confirmed.</summary>
	public void Verifying(long total) =>
		_monitor.Update(true, RunOutcome.None, "Checking",
			"Comparing the file with the signed size and fingerprint", 1, null,
			$"{UpdateText.MbText(total)} received", "",
			[new RunPip("Download", RunPipState.Clean, "Every byte is in"),
				new RunPip("Check", RunPipState.Running, "Comparing size and fingerprint with the signed feed")]);

	/// <summary>
	/// Returns null with no running application or no such key, so the mono font is left at its
	/// default.
	/// </summary>
	private static object? Res(string key) =>
		Application.Current != null && Application.Current.TryGetResource(key, null, out object? v) ? v : null;
}
}
