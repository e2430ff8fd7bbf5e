using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using SelreRa.Agent;
using SelreRa.Avalonia.Common.Shell;
using SelreRa.Core.Imaging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace SelreRa.Avalonia.Common.Agent;

/// <summary>
/// Wires an app's <see cref="IAgentServer"/> into the UI: the status chip, the Connecting an
/// Agent sheet, the Agent Control menu, the agent log. The transport lives in
/// <see cref="AgentSocketListener"/>; this owns what the person sees and the shutdown.
/// One per app; must be constructed on the UI thread.
/// </summary>
public sealed class AgentHost
{
	/// <summary>All policy and the listening state (transport-free).</summary>
	public AgentControlController Controller { get; }

	/// <summary>
	/// At most this many tool lines are kept for the Activity text; the newest is first and the
	/// oldest is dropped past the cap.
	/// </summary>
	private const int RecentMax = 10;
	/// <summary>
	/// RefreshChip matches this prefix to replace a stale "on" status with OffStatus once the tier
	/// drops to Off; keep it in step with the status text SetTierAsync writes.
	/// </summary>
	private const string OnStatusPrefix = "Agent Control is on (";
	private const string OffStatus = "Agent Control is off. No agent can connect.";

	private readonly IAgentServer _server;
	private readonly IAgentHostApp _app;
	private readonly AgentStatusChip _chip;
	private readonly LinkedList<string> _recent = new();
	private string? _last;
	private DispatcherTimer? _tick;

	/// <summary>Where the endpoint lives. A development build resolves it; every other build
	/// uses the well-known default path every shim knows.</summary>
	public string Directory { get; }
	public IAgentServer Service => _server;
	public AgentProduct Product => _server.Product;

	public AgentHost(IAgentServer server, IAgentHostApp app, AgentStatusChip chip, Func<bool> licenceOk)
	{
		_server = server;
		_app = app;
		_chip = chip;
		Directory = app.DevBuild
			? AgentWire.ResolveDirectory(server.Product)
			: AgentWire.DefaultDirectory(server.Product);
		// The listener is made through a factory, so each time the tier comes up a fresh listener
		// is bound to the same directory.
		Controller = new AgentControlController(server, () => new AgentSocketListener(server, Directory), licenceOk);
		// Any change (tier, pause, connection, switch) refreshes the chip, on the UI thread.
		Controller.Changed += () => Dispatcher.UIThread.Post(RefreshChip);
		// Audit lines land on a background thread; make them visible on the UI thread.
		server.Audit.Written += e => Dispatcher.UIThread.Post(() => OnAudit(e));
		// Another agent asked while this one works: ask the person where to, exactly once per
		// request, and name the switch in the log so neither agent is left wondering.
		Controller.SwitchRequested += (newcomer, holder) => Dispatcher.UIThread.Post(() => AskSwitch(newcomer, holder));
		Controller.HandedOver += (from, to) => Dispatcher.UIThread.Post(() =>
		{
			var msg = $"{Product.DisplayName} is now working with {AgentClientName.Friendly(to) ?? to} " +
					  $"({AgentClientName.Friendly(from) ?? from} let go of it).";
			Note("[agent] " + msg);
			_app.Status = msg;
		});

		chip.PauseClicked += (_, _) => Controller.SetPaused(!Controller.Paused);
		chip.DisconnectClicked += async (_, _) => await DisconnectAsync();

		// Never leave the socket or token behind on quit.
		((TopLevel)_app.Window).Closed += (_, _) => ShutdownNow(TimeSpan.FromSeconds(2));
		// Quitting can skip the window's Closed event, so process exit also shuts down, with a
		// shorter wait; ShutdownNow may therefore run twice, and each step in it tolerates that.
		AppDomain.CurrentDomain.ProcessExit += (_, _) => ShutdownNow(TimeSpan.FromSeconds(1));

		RefreshChip();

		// DEVELOPMENT BUILD ONLY, and read nowhere else: turn the socket on at a chosen tier at
		// launch. This is what lets the automated agent tests run unattended; a shipped build
		// reads no such variable and always starts off.
		if (_app.DevBuild)
		{
			var preset = Environment.GetEnvironmentVariable("SELRERA_DEV_AGENT_TIER");
			if (!string.IsNullOrEmpty(preset) && Enum.TryParse<AgentTier>(preset, true, out var t) && t != AgentTier.Off)
			{
				// Fire and forget: the constructor cannot await, and a failure is reported through
				// the status and log by SetTierAsync itself.
				_ = SetTierAsync(t, "SELRERA_DEV_AGENT_TIER");
			}
		}
	}

	/// <summary>The entitlements changed; drop connections the new grant no longer covers.</summary>
	public void LicenceChanged() => _ = Controller.LicenceChangedAsync();

	public AgentTier TierNow => Controller.Tier;

	/// <summary>Apply a tier. The socket comes up/down; Off stops serving at once.</summary>
	public async Task SetTierAsync(AgentTier tier, string? why = null)
	{
		var result = await Controller.SetTierAsync(tier);
		// A non-null result is the controller's refusal or error text; the tier did not change as
		// asked, so the status shows that text instead of the connect line.
		if (result is not null) { _app.Status = result; Note("[agent] " + result); }
		else
		{
			Note($"[agent] Agent Control {(tier == AgentTier.Off ? "turned off" : "on at the " + tier + " tier")}{(why is null ? "" : " (" + why + ")")}{(tier == AgentTier.Off ? "" : "; endpoint " + Directory)}");
			if (tier != AgentTier.Off) _app.Status = $"Agent Control is on ({tier}). An agent can connect with: {ShimCommand(true)}";
		}
		RefreshChip();
	}

	/// <summary>Stop serving now and turn Agent Control off. The person at the Mac does this, not
	/// the agent.</summary>
	public async Task DisconnectAsync()
	{
		await Controller.DisconnectAsync();
		Note("[agent] disconnected by the person at the Mac; Agent Control is off");
	}

	/// <summary>Write a line to the in-app log (and, in a development build, to the console).</summary>
	public void Note(string line)
	{
		_app.Log(line);
		// A GUI launch may have no usable console; writing there must never break logging into the
		// app.
		if (_app.DevBuild) { try { Console.Out.WriteLine(line); Console.Out.Flush(); } catch { /* no console */ } }
	}

	private void OnAudit(AuditEntry e)
	{
		var view = AgentActivity.Describe(e, _server.Tools, Product.DisplayName);
		if (view.LogLine is { } log)
		{
			Note(log);
			// The "[agent] " tag is stripped because the Activity list already shows only agent
			// lines; a timestamp of 14:03:07 gives "14:03:07  tool text".
			_recent.AddFirst(e.Utc.ToLocalTime().ToString("HH:mm:ss", CultureInfo.InvariantCulture) + "  " + log.Replace("[agent] ", ""));
			while (_recent.Count > RecentMax) _recent.RemoveLast();
		}
		// The connect moment belongs in the session line, not the tool line.
		if (e.Tool == "session.initialize" && e.Outcome == "ok")
			_app.Status = $"{AgentClientName.Friendly(e.Client) ?? "An assistant"} connected to Agent Control ({Controller.Tier}).";
		// Only an entry with a chip line replaces the "Last:" text; other entries leave the
		// previous one showing.
		if (view.ChipLast is { } last) { _last = last; RefreshChip(); }
	}

	public void RefreshChip()
	{
		var c = Controller;
		var on = c.Tier != AgentTier.Off;
		_chip.IsVisible = on;
		// Going Off forgets the last call and the recent list, so the next session starts empty;
		// only an "on" status is overwritten, so any other message stays.
		if (!on) { _last = null; _recent.Clear(); if (_app.Status?.StartsWith(OnStatusPrefix, StringComparison.Ordinal) == true) _app.Status = OffStatus; return; }
		_chip.IsPaused = c.Paused;
		var who = c.Connected ? AgentClientName.Friendly(c.Client) ?? "an unnamed assistant" : "waiting for an assistant";
		_chip.Summary = $"{c.Tier}{(c.Paused ? " (paused)" : "")}  ·  {who}";
		var now = DateTime.UtcNow;
		// Working while a call is in flight or one finished within the last two seconds.
		_chip.IsWorking = c.Connected && c.Activity is { } work && (work.InFlight > 0 || now - work.LastUtc < TimeSpan.FromSeconds(2));
		var act = c.Connected && c.Activity is { } a
			? (a.InFlight > 0 ? AgentSessionActivity.Describe(a, now) : "idle since " + a.LastUtc.ToLocalTime().ToString("HH:mm", CultureInfo.InvariantCulture))
			: "";
		// The blank line is added only when a who-line or Last line came before it, so Detail
		// never starts with an empty gap.
		_chip.Detail = (c.Connected ? $"{who}{(act.Length > 0 ? ": " + act : "")}\n" : "")
			+ (_last is null ? "" : $"Last: {_last}\n")
			+ (c.Connected || _last is not null ? "\n" : "")
			+ Detail();
		_chip.ActivityText = ActivityText();
		// One slow timer ages a long-running call between tool events; it refreshes only
		// while Agent Control is on and an assistant is connected.
		if (_tick is null)
		{
			// Created once and never stopped; the tick checks the state itself, so it costs
			// nothing while off or unconnected.
			_tick = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
			_tick.Tick += (_, _) => { if (Controller.Tier != AgentTier.Off && Controller.Connected) RefreshChip(); };
			_tick.Start();
		}
	}

	/// <summary>The chip menu's Activity entry: who, since when, what is in flight, the recent
	/// tool calls, and any refusals.</summary>
	public string ActivityText()
	{
		var c = Controller;
		var sb = new System.Text.StringBuilder();
		var i = CultureInfo.InvariantCulture;
		if (c.Connected)
		{
			sb.Append("Connected: ").Append(AgentClientName.Friendly(c.Client) ?? "an unnamed assistant");
			if (c.ConnectedSinceUtc is { } since) sb.Append(", since ").Append(since.ToLocalTime().ToString("HH:mm:ss", i));
			sb.AppendLine();
			sb.Append("Names itself: ").AppendLine(c.Client ?? "(no name)").AppendLine("(a name an assistant gives itself; it grants nothing)");
			if (c.Activity is { } act)
			{
				sb.Append("Now: ").Append(act.InFlight > 0
					? AgentSessionActivity.Describe(act, DateTime.UtcNow)
					: "idle since " + act.LastUtc.ToLocalTime().ToString("HH:mm", i)).Append("  ·  requests this session: ").Append(act.Calls).AppendLine();
			}
		}
		else sb.AppendLine("No assistant is connected. One connects on its next request while Agent Control is on.");

		sb.AppendLine().AppendLine("Recent:");
		if (_recent.Count == 0) sb.AppendLine("  (nothing yet)");
		foreach (var line in _recent) sb.Append("  ").AppendLine(line);

		var refusals = c.RecentRefusals;
		if (refusals.Count > 0)
		{
			sb.AppendLine().AppendLine("Refused or waiting:");
			foreach (var r in refusals.Take(5)) sb.Append("  ").Append(r.Utc.ToLocalTime().ToString("HH:mm:ss", i)).Append("  ")
				.Append(AgentClientName.Friendly(r.Who) ?? r.Who).Append(": ").AppendLine(r.Reason);
		}
		// TrimEnd removes the trailing newline left by the last AppendLine.
		return sb.ToString().TrimEnd();
	}

	private string Detail()
	{
		var c = Controller;
		return $"Agent Control is on at the {c.Tier} tier" + (c.Paused ? " and PAUSED: every request is refused" : "") +
			$". A connected agent can {_app.WhatItCanDo(c.Tier)}. Everything it does shows here, in the " +
			$"LOG, and in the agent log (Help > Show Log Files in Finder). Pause Agent refuses its requests; " +
			$"Disconnect ends the session and turns Agent Control off. It is off again at every launch. " +
			$"One assistant works at a time: an idle one is handed over to another that asks, and you are asked when the connected one is working. " +
			$"Activity shows who is connected and what it did.\n\n" +
			$"Connect an MCP client with the stdio command:\n{ShimCommand(true)}";
	}

	/// <summary>Ask the person whether to hand the connection over; they are the one who knows
	/// what the holder is doing. One sheet at a time (a second question on top would stack).</summary>
	private Window? _switchSheet;

	private void AskSwitch(string newcomer, string holder)
	{
		// A newer request replaces any open sheet, so only the latest question is answered; a
		// close that fails on an already-closed sheet is ignored.
		try { _switchSheet?.Close(); } catch { }
		var p = Product.DisplayName;
		var newName = AgentClientName.Friendly(newcomer) ?? newcomer;
		var holdName = AgentClientName.Friendly(holder) ?? holder;
		var holderDoing = Controller.Activity is { } a ? $" ({AgentSessionActivity.Describe(a, DateTime.UtcNow)})" : "";
		var content = new InfoSheetContent
		{
			Title = "Agent Control",
			Heading = $"{newName} wants to use {p}",
			Message = $"{holdName} is connected and working{holderDoing}. " +
					  $"Only one assistant can work with {p} at a time.\n\n" +
					  $"Switch ends {holdName}'s session (anything it started keeps running until you cancel it) and keeps the " +
					  $"next connection for {newName}. Keep refuses {newName} for a few minutes. " +
					  $"These names are what the assistants call themselves.",
			Width = 520
		};
		content.Buttons.Add(new($"Switch to {newName}", () =>
		{
			// Acts on the newcomer captured when the sheet opened, not on whoever asks later.
			Controller.SwitchTo(newcomer);
			Note($"[agent] the person switched Agent Control from {holdName} to {newName}");
			try { _switchSheet?.Close(); } catch { }
		}));
		content.Buttons.Add(new($"Keep {holdName}", () =>
		{
			Controller.KeepHolder(newcomer);
			Note($"[agent] the person kept {holdName}; {newName} is refused for a few minutes");
			try { _switchSheet?.Close(); } catch { }
		}));
		Note($"[agent] {newName} asked to connect while {holdName} is working; asking the person");
		_switchSheet = InfoSheet.Show(_app.Window, content);
	}

	/// <summary>The stdio shim the MCP client runs; absolute path inside the app bundle. A
	/// DCP-flavour host is the default shim; another gets it named, so the agent names the app.</summary>
	public string ShimCommand(bool forDisplay = false)
	{
		var beside = Path.Combine(AppContext.BaseDirectory, "selrera-mcp");
		// A shim beside the running executable wins; otherwise the standard install path inside
		// the app bundle is used.
		var shim = File.Exists(beside) ? beside : $"/Applications/{Product.DisplayName}.app/Contents/MacOS/selrera-mcp";
		// The Dcp product is the shim's default, so it needs no --app; any other product must name
		// itself, for example "selrera-mcp --app <id>".
		return Product.Id == AgentProducts.Dcp.Id ? shim : $"{shim} --app {Product.Id}";
	}

	/// <summary>One-click Claude Code registration for this host's shim. A second connector id
	/// per tool so two apps never collide.</summary>
	public string ClaudeCodeCommand()
	{
		var beside = Path.Combine(AppContext.BaseDirectory, "selrera-mcp");
		var shim = File.Exists(beside) ? beside : $"/Applications/{Product.DisplayName}.app/Contents/MacOS/selrera-mcp";
		// The path is quoted because the display name in the bundle path may contain spaces.
		return Product.Id == AgentProducts.Dcp.Id
			? $"claude mcp add selrera -- \"{shim}\""
			: $"claude mcp add {Product.Id} -- \"{shim}\" --app {Product.Id}";
	}

	// ---------------- the Connecting an Agent sheet -------------------------

	public void ShowConnectHelp()
	{
		var cmd = ShimCommand();
		var content = new InfoSheetContent
		{
			Title = "Connecting an Agent",
			Heading = "Agent Control",
			Message = $"An AI agent (an MCP client such as Claude Code or Claude Desktop) can work with " +
					  $"{Product.DisplayName} while it is open and Agent Control is on (Agent Control: Read or " +
					  $"Operate). It is off at every launch.\n\n" +
					  (Product.Id == AgentProducts.Dcp.Id
						  ? "Configure the client with this stdio server command (no arguments):"
						  : "Configure the client with this stdio server command:"),
			Preformatted = cmd + "\n\nClaude Code:\n  " + ClaudeCodeCommand(),
			Width = 600
		};
		content.Buttons.Add(new("Copy Command", () =>
			_ = ((TopLevel)_app.Window).Clipboard?.SetTextAsync(cmd)));
		InfoSheet.Show(_app.Window, content);
	}

	/// <summary>Agent Control tier choices, for the native menu and the chip flyout alike.
	/// Callers pass a resolver so each use picks up the current host.</summary>
	public static IReadOnlyList<AgentMenuEntry> MenuDescription(Func<AgentHost?> host) =>
	[
		new("Off",
			() => host()?.SetTierAsync(AgentTier.Off),
			null,
			() => host() is not { } h || h.TierNow == AgentTier.Off,
			true, false),
		new("Read",
			() => host()?.SetTierAsync(AgentTier.Read),
			null,
			() => host() is { } h && h.TierNow == AgentTier.Read,
			true, false),
		new("Operate",
			() => host()?.SetTierAsync(AgentTier.Operate),
			null,
			() => host() is { } h && h.TierNow == AgentTier.Operate,
			true, false),
		new("Full (not available yet)", null, () => false, null, false, false),
		new("", null, null, null, false, true),
		new("Pause Agent",
			() => { if (host() is { } h) h.Controller.SetPaused(!h.Controller.Paused); },
			() => host() is { } h && h.TierNow != AgentTier.Off,
			() => host()?.Controller.Paused == true,
			false, false),
		new("Disconnect Agent",
			() => { if (host() is { } h) _ = h.DisconnectAsync(); },
			() => host() is { } h && h.TierNow != AgentTier.Off,
			null,
			false, false),
		new("", null, null, null, false, true),
		new("Connecting an Agent…", () => host()?.ShowConnectHelp(), () => true, null, false, false),
		new("Show Agent Log in Finder", () => host()?.RevealLog(), () => true, null, false, false),
	];

	public IReadOnlyList<AgentMenuEntry> MenuEntries() =>
	[
		new("Off", () => _ = SetTierAsync(AgentTier.Off), null, () => TierNow == AgentTier.Off, true, false),
		new("Read", () => _ = SetTierAsync(AgentTier.Read), null, () => TierNow == AgentTier.Read, true, false),
		new("Operate", () => _ = SetTierAsync(AgentTier.Operate), null, () => TierNow == AgentTier.Operate, true, false),
		new("Full (not available yet)", null, () => false, null, false, false),
		new("", null, null, null, false, true),
		new("Pause Agent",
			() => Controller.SetPaused(!Controller.Paused),
			() => TierNow != AgentTier.Off,
			() => Controller.Paused,
			false, false),
		new("Disconnect Agent",
			() => _ = DisconnectAsync(),
			() => TierNow != AgentTier.Off,
			null,
			false, false),
		new("", null, null, null, false, true),
		new("Connecting an Agent…", ShowConnectHelp, null, null, false, false),
		new("Show Agent Log in Finder", RevealLog, null, null, false, false),
	];

	/// <summary>
	/// Resolved on each call, so it moves to the new day's file after midnight.
	/// </summary>
	public string TodayAuditPath => _server.Audit.PathFor(DateTime.Now);

	/// <summary>Reveal today's agent log, or the retained in-app log before any agent call.</summary>
	public void RevealLog()
	{
		var audit = TodayAuditPath;
		// Before any agent call today there is no audit file, so the app log is revealed instead.
		var path = File.Exists(audit) ? audit : _app.FallbackLogPath;
		try { Process.Start(new ProcessStartInfo("open") { ArgumentList = { "-R", path }, UseShellExecute = false }); }
		catch { /* best effort */ }
	}

	/// <summary>Turn the service off and remove the socket and token (app quit).</summary>
	public void ShutdownNow(TimeSpan wait)
	{
		var wasListening = Controller.Listening;
		// The tier goes Off first, before the listener stops, so no new request is served during
		// the wait.
		_server.Tier.Set(AgentTier.Off);
		// The wait is bounded so quitting never hangs; a timeout or error still goes on to clean
		// up.
		try { Controller.ShutdownAsync().Wait(wait); } catch { /* best effort */ }
		// Files are removed only if this session was listening; otherwise they are left untouched.
		if (!wasListening) return;
		foreach (var name in new[] { "mcp.sock", "token" })
		{
			try { var p = Path.Combine(Directory, name); if (File.Exists(p)) File.Delete(p); }
			catch { /* best effort */ }
		}
	}
}
