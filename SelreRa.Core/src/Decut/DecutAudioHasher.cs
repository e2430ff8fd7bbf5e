using System.Numerics;

namespace SelreRa.Core.Decut;

/// <summary>Distance between two per-frame 32-bit audio fingerprints.</summary>
public static class DecutAudioHasher
{
    public static int HammingDistance(uint a, uint b) => BitOperations.PopCount(a ^ b);
}
