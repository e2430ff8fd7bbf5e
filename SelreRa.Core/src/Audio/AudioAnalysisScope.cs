/*
 * Decides whether an analysis recorded for one package and CPL index matches the package and CPL
 * index now in use.
 */
namespace SelreRa.Core.Audio;

public static class AudioAnalysisScope
{
    public static bool Belongs(string analysedPackage, int analysedCplIndex,
        string currentPackage, int currentCplIndex)
    {
        if (string.IsNullOrWhiteSpace(analysedPackage) || string.IsNullOrWhiteSpace(currentPackage))
        {
            return false;
        }

        // Packages match trimmed, ordinally and case-sensitively; negative indexes count as 0, so
        // -1 matches 0.
        return string.Equals(analysedPackage.Trim(), currentPackage.Trim(), StringComparison.Ordinal) &&
               Math.Max(0, analysedCplIndex) == Math.Max(0, currentCplIndex);
    }
}
