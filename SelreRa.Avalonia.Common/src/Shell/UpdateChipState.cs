namespace SelreRa.Avalonia.Common.Shell
{
	/// <summary>What the update chip shows: nothing, or where an update stands.</summary>
	public enum UpdateChipState { Hidden, Found, Downloading, Ready, Installing, Held }
}
