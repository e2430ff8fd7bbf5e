using System;

using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;

using SelreRa.Core.Updates;

#nullable enable

namespace SelreRa.Avalonia.Common.Shell
{

/// <summary>
/// The reusable update status chip: one low-key reveal link at the end
/// of a screen's header that appears only when an update is found. Its
/// state and label come from the update engine; a click is raised
/// through <see cref="ShowClicked"/> for the host to open the shared
/// update sheet.
/// </summary>
public partial class UpdateStatusChip : UserControl
{
	private readonly Button _root;
	private readonly TextBlock _line;

	/// <summary>The link was pressed; the host opens the update sheet.</summary>
	public event EventHandler? ShowClicked;

	/// <summary>
	/// Creates the chip, hidden until an update is found.
	/// </summary>
	public UpdateStatusChip()
	{
		AvaloniaXamlLoader.Load(this);
		_root = this.FindControl<Button>("Root")!;
		_line = this.FindControl<TextBlock>("LineText")!;
		// FindControl can return null despite the null-forgiving operator, so each use is guarded.
		if (_root != null)
			_root.Click += (_, e) =>
			{
				// Marked handled so the click does not also bubble to the header that hosts the
				// chip.
				e.Handled = true;
				ShowClicked?.Invoke(this, EventArgs.Empty);
			};
		IsVisible = false;
	}

	/// <summary>Shows or hides the chip and swaps its label and tips to match the update engine's state.</summary>
	public void SetState(UpdateChipState state, string? version)
	{
		// A blank or null version drops out; otherwise a leading space joins it, e.g. " 2.1 "
		// gives "Update 2.1 available".
		string ver = string.IsNullOrWhiteSpace(version) ? "" : $" {version!.Trim()}";
		(string text, string tip) = state switch
		{
			UpdateChipState.Found => ("Update" + ver + " available",
				"A new build of this app is available. Click to show the update window, where you can install it, skip it or be reminded later."),
			UpdateChipState.Downloading => ("Downloading update" + ver,
				"The update is downloading. Click to show the update window and its progress."),
			UpdateChipState.Ready => ("Update" + ver + " ready to install",
				"The update is downloaded and its signature checked. Click to show the update window and choose Install and Relaunch."),
			UpdateChipState.Installing => ("Installing update" + ver,
				"The update is installing; the app will quit and reopen in a moment."),
			UpdateChipState.Held => ("Update" + ver + " waits for the current work",
				"The update is ready. It installs by itself once the current work is done (a show, a run, an export or unsaved changes); the app will then quit and reopen. Click to see what it is waiting for."),
			_ => ("", "")
		};
		// Hidden and any unlisted state give empty text; only Hidden hides the chip, so another
		// unlisted state shows an empty link.
		IsVisible = state != UpdateChipState.Hidden;
		if (_line != null) _line.Text = text;
		if (_root != null)
		{
			// The accessible name follows the visible label, so screen readers hear the current
			// state.
			AutomationProperties.SetName(_root, text);
			ToolTip.SetTip(_root, tip);
		}
	}
}
}
