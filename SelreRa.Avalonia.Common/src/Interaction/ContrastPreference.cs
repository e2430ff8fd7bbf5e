using Avalonia.Platform;

namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>Whether the system asks for high contrast, from the platform's colour settings.</summary>
public static class ContrastPreference
{
    public static bool High =>
        global::Avalonia.Application.Current?.PlatformSettings?.GetColorValues().ContrastPreference == ColorContrastPreference.High;
}
