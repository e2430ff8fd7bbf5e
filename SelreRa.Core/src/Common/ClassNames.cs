/*
 * Maps each classifier output index to its snake_case name and back, with a constant per index and
 * the total count.
 */
using System;

namespace SelreRa.Core.Common
{
    /// <summary>
    /// Class names matching Python YOLO classification training.
    /// Index order matches CLASS_NAMES in both Python scripts.
    /// </summary>
    public static class ClassNames
    {
        public const int CountdownSlate = 0;
        public const int TestSignal = 1;
        public const int OfflineSlug = 2;
        public const int Artifact = 3;
        public const int Normal = 4;
        public const int ShowSlate = 5;
        public const int Count = 6;

        public static readonly string[] All = new[]
        {
            "countdown_slate", "test_signal", "offline_slug", "artifact", "normal", "show_slate"
        };

        /// <summary>
        /// An index outside 0..5, such as -1 or 6, gives "unknown" rather than throwing.
        /// </summary>
        public static string NameOf(int index) =>
            index >= 0 && index < All.Length ? All[index] : "unknown";

        /// <summary>
        /// Exact, case-sensitive linear match, so "Normal", null or any unlisted name returns -1.
        /// </summary>
        public static int IndexOf(string name)
        {
            for (int i = 0; i < All.Length; i++)
                if (All[i] == name) return i;
            return -1;
        }
    }
}
