namespace SelreRa.Core.Common;

/// <summary>Whether an estimated cost fits beside a volume's observable free space.</summary>
public enum SpaceVerdict { Fits, Tight, Refuse, Unknown }

/// <summary>The tool's operating system.</summary>
public enum ToolOs { Windows, MacOs, Linux }
