/*
 * Reports whether a path is a folder and how many image files sit directly in it, always returning
 * a record instead of throwing.
 */
using System.IO;
using System.Text.RegularExpressions;

namespace SelreRa.Core.Prep;

public record PrepFolderInspection(string Path, bool Exists, bool IsDir, int? FileCount, string? Error);

public static class PrepFolderInspector
{
    /// <summary>
    /// Tested against the whole enumerated path, so only the trailing extension matters and case is
    /// ignored: "shot.PNG" counts, "png.txt" does not.
    /// </summary>
    private static readonly Regex ImageRegex = new(@"\.(png|jpg|jpeg|bmp|webp)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Inspects a folder path for validity.
    /// </summary>
    /// <param name="path">The path to inspect.</param>
    /// <returns>The inspection result.</returns>
    public static PrepFolderInspection Inspect(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return new PrepFolderInspection("", false, false, null, "No folder set.");

        try
        {
            if (File.Exists(path))
                return new PrepFolderInspection(path, true, false, null, "Path points at a file, not a folder.");
            
            // A folder that does not exist yet is not treated as an error: Error stays null.
            if (!Directory.Exists(path))
                return new PrepFolderInspection(path, false, false, null, null);
            
            int count = 0;
            try
            {
                var entries = Directory.EnumerateFiles(path);
                foreach (var entry in entries)
                {
                    if (ImageRegex.IsMatch(entry))
                        count++;
                }
            }
            catch (Exception ex)
            {
                // If enumeration fails partway, the folder still counts as existing, with a count
                // of 0 and the message.
                return new PrepFolderInspection(path, true, true, 0, ex.Message);
            }

            return new PrepFolderInspection(path, true, true, count, null);
        }
        catch (Exception ex)
        {
            // Any other failure reports the path as not existing.
            return new PrepFolderInspection(path, false, false, null, ex.Message);
        }
    }
}
