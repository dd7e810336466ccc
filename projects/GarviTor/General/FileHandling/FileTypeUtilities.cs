/*
 * Holds the file extensions the tools recognise, each with its leading dot, and builds regular
 * expressions that match paths ending in them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace GarviTor.General.FileHandling
{
    public static class FileTypeUtilities
    {
        public static string TextFileExtension { get; } = ".txt";
        public static string GsTrajFileExtension { get; } = ".gs-traj";
        public static string JsonFileExtension { get; } = ".json";
        public static string DotGarviTorFileExtension { get; } = ".garvitor";
        public static string GsVisionFileExtension { get; } = ".gs-vision";
        public static string GsStaticFileExtension { get; } = ".gs-static";
        public static string GsRefFileExtension { get; } = ".gs-ref";
        public static string TiePointsFileExtension { get; } = ".gs-tiepoints";
        public static string YamlFileExtension { get; } = ".yaml";
        public static string MP4FileExtension { get; } = ".mp4";
        public static string INSVFileExtension { get; } = ".insv";
        public static string E57FileExtension { get; } = ".e57";
        public static string CSVFileExtension { get; } = ".csv";

        /// <summary>
        /// A pattern matching a path that ends in the extension, all lower or all upper case,
        /// e.g. ".txt" gives ".*\.(txt|TXT)$".
        /// </summary>
        public static string RegexFromExtension(string extension) => RegexFromExtensions(new List<string>() { extension });

        /// <summary>
        /// Each extension loses its leading dots, is escaped, and appears once in lower and once in
        /// upper case; the pattern adds one literal dot back. Mixed case such as ".Txt" does not
        /// match.
        /// </summary>
        public static string RegexFromExtensions(List<string> extensions)
        {
            // Example: ".txt" and ".gs-traj" give "txt", "TXT", "gs-traj" and "GS-TRAJ", so the
            // pattern is ".*\.(txt|TXT|gs-traj|GS-TRAJ)$".
            var names = extensions.Select(e => Regex.Escape(e.TrimStart('.')))
                                  .SelectMany(e => new[] { e.ToLowerInvariant(), e.ToUpperInvariant() });
            // An empty list gives the group "()", which matches any path that ends in a dot.
            return $@".*\.({string.Join("|", names)})$";
        }
    }
}
