using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace SelreRa.Avalonia.Common.Agent;

/// <summary>
/// The toolbar chip that shows Agent Control is on: a dot (lit while the agent works, hollow while paused) and a
/// summary, with the detail and the recent activity as its tooltip. A click opens its menu: pause or resume, and
/// disconnect.
/// </summary>
public sealed class AgentStatusChip : Border
{
	private readonly Ellipse _dot = new() { Width = 8, Height = 8, StrokeThickness = 1.5, VerticalAlignment = VerticalAlignment.Center };
	private readonly TextBlock _summary = new() { VerticalAlignment = VerticalAlignment.Center };
	private bool _paused, _working;
	private string _detail = "", _activity = "";

	private readonly MenuItem _pause = new() { Header = "Pause" };
	private readonly MenuItem _disconnect = new() { Header = "Disconnect" };

	public event EventHandler? PauseClicked;
	public event EventHandler? DisconnectClicked;

	public AgentStatusChip()
	{
		_pause.Click += (_, _) => PauseClicked?.Invoke(this, EventArgs.Empty);
		_disconnect.Click += (_, _) => DisconnectClicked?.Invoke(this, EventArgs.Empty);
		var menu = new MenuFlyout { Items = { _pause, _disconnect } };
		Cursor = new Cursor(StandardCursorType.Hand);
		PointerPressed += (_, e) => { menu.ShowAt(this); e.Handled = true; };
		Classes.Add("statustag");
		Padding = new Thickness(8, 2);
		Child = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { _dot, _summary } };
		IsVisible = false;
		Show();
	}

	public bool IsPaused { get => _paused; set { _paused = value; Show(); } }
	public bool IsWorking { get => _working; set { _working = value; Show(); } }
	public string Summary { get => _summary.Text ?? ""; set => _summary.Text = value; }
	public string Detail { get => _detail; set { _detail = value; ShowTip(); } }
	public string ActivityText { get => _activity; set { _activity = value; ShowTip(); } }

	private void Show()
	{
		var accent = Tok.Brush(_working ? "Raldenix.AccentBrush" : "Raldenix.OkBrush") ?? Brushes.Gray;
		_dot.Stroke = accent;
		_dot.Fill = _paused ? Brushes.Transparent : accent;
		_pause.Header = _paused ? "Resume" : "Pause";
	}

	private void ShowTip() =>
		ToolTip.SetTip(this, _activity.Length > 0 ? _detail.TrimEnd() + "\n\n" + _activity : _detail.TrimEnd());
}
