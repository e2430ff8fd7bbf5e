using System.Collections.Generic;
namespace SelreRa.Core.Agent.Dto;

/// <summary>The product + protocol identity (the About overlay and the app-state
/// handshake). Notes is the freeform list of text lines.</summary>
public sealed record AppAboutDto(
    int DtoVersion,
    string Product,
    string AppVersion,
    string AgentProtocol,
    string EngineName,
    string EngineVersion,
    IReadOnlyList<string> Notes);
