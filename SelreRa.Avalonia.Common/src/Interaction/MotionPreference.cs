namespace SelreRa.Avalonia.Common.Interaction;

/// <summary>Whether motion is reduced: animations then jump to their end. The host sets it from the reader's choice.</summary>
public static class MotionPreference
{
    public static bool ReduceMotion { get; set; }
}
