using Avalonia.Controls;
using SelreRa.Agent;

namespace SelreRa.Avalonia.Common.Agent;

/// <summary>What the agent host needs from the app it runs in.</summary>
public interface IAgentHostApp
{
	/// <summary>The app's main window: sheets open over it, and closing it shuts the agent server down.</summary>
	Window Window { get; }

	/// <summary>The status line.</summary>
	string? Status { get; set; }

	/// <summary>A development build: agent lines also go to the console.</summary>
	bool DevBuild { get; }

	/// <summary>Where the agent audit is read from when its own file is missing.</summary>
	string FallbackLogPath { get; }

	void Log(string line);

	/// <summary>What a connected agent may do at <paramref name="tier"/>, as a phrase.</summary>
	string WhatItCanDo(AgentTier tier);
}
