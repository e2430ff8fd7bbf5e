namespace SelreRa.Core.Common
{
    /// <summary>
    /// Policy for which ffmpeg input protocols this app permits, passed to
    /// ffmpeg as `-protocol_whitelist &lt;list&gt;`. The default allows local
    /// files only; pipe is added only where a caller opts in.
    /// </summary>
    public static class FfmpegInputPolicy
    {
        /// <summary>Concat listfile + assets — the only protocols IMF needs.</summary>
        public const string FileOnly = "file";

        /// <summary>Adds pipe — opt in per process only.</summary>
        public const string FileAndPipe = "file,pipe";

        /// <summary>`-protocol_whitelist &lt;list&gt;` as separate argv arguments.</summary>
        public static string[] Args(string whitelist) =>
            new[] { "-protocol_whitelist", whitelist };

        /// <summary>`-protocol_whitelist &lt;list&gt; ` as one inline snippet with a trailing space, for launchers that build an args string.</summary>
        public static string Inline(string whitelist) =>
            "-protocol_whitelist " + whitelist + " ";
    }
}
