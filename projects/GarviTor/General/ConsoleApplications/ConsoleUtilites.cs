/*
 * Shared helpers for command-line tools: regex patterns for matching input file names by
 * extension, a required trusted-storage folder option, renaming long switches with a prefix, and
 * reading an assembly's version text with a fallback to its numeric version.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using GarviTor.General.FileHandling;
using McMaster.Extensions.CommandLineUtils;
using System.Reflection;

namespace GarviTor.General.ConsoleApplications
{
    public static class ConsoleUtilites
    {
        /// <summary>
        /// Properties declared with =&gt; rebuild their pattern on every read, while those with {
        /// get; } = are built once when the class is first used.
        /// </summary>
        public static string TextFileExtensionRegex => FileTypeUtilities.RegexFromExtension(FileTypeUtilities.TextFileExtension);
        public static string TrajFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtensions(new List<string>() { FileTypeUtilities.TextFileExtension, FileTypeUtilities.GsTrajFileExtension });
        /// <summary>
        /// This pattern is written out by hand and accepts only all-lowercase or all-uppercase
        /// extensions at the end of the name: scan.laz and scan.LAZ match, scan.Laz does not.
        /// </summary>
        public static string LasLazFileExtensionRegex => @".*\.(las|LAS|laz|LAZ)$";

        public static string JsonFileExtension => FileTypeUtilities.JsonFileExtension;
        public static string JsonFileExtensionRegex => FileTypeUtilities.RegexFromExtension(JsonFileExtension);

        public static string DotGarviTorFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.DotGarviTorFileExtension);

        public static string GSVisionFileExtensionRegex => FileTypeUtilities.RegexFromExtension(FileTypeUtilities.GsVisionFileExtension);

        public static string GSStaticFileExtensionRegex => FileTypeUtilities.RegexFromExtension(FileTypeUtilities.GsStaticFileExtension);
        public static string YamlFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.YamlFileExtension);
        public static string MP4FileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.MP4FileExtension);
        public static string INSVFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.INSVFileExtension);


        public static string TiePointFileExtensionRegex => FileTypeUtilities.RegexFromExtension(FileTypeUtilities.TiePointsFileExtension);

        public static string PlyFileExtensionRegex => @".*\.(ply|PLY)$";
        public static string E57FileExtensionRegex => FileTypeUtilities.RegexFromExtension(FileTypeUtilities.E57FileExtension);

        public static string GSRefFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.GsRefFileExtension);

        public static string CSVFileExtensionRegex { get; } = FileTypeUtilities.RegexFromExtension(FileTypeUtilities.CSVFileExtension);

        public static CommandOption CreateTrustedStorageFolderOption(CommandLineApplication commandLineParser)
        {
            // The option takes one value, fails parsing with the given message when it is absent,
            // and rejects a path that is not an existing directory.
            return commandLineParser.Option("-n|--trustedStorage <TrustedStorageLocation>", "The location of the licensing trusted storage.", CommandOptionType.SingleValue).IsRequired(errorMessage: "You must provide a trusted storage location.").Accepts(x => x.ExistingDirectory());
        }

        public static string PrefixLongSwitch(string prefix, string originalSwitch)
        {
            if (string.IsNullOrEmpty(prefix))
                return originalSwitch;
            // The switch must start with two dashes and have at least one letter after them, else
            // Substring throws; prefix out and --file give --outFile.
            return "--" + prefix + originalSwitch.Substring(2, 1).ToUpper() + originalSwitch.Substring(3);
        }

        public static string FormatVersion(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";
        public static string GetInformationalVersion(Assembly assembly) => assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;


        public static string TryGetInformationalVersion(Assembly assembly)
        {
            var version = GetInformationalVersion(assembly);

            if (string.IsNullOrEmpty(version))
            {
                // Falls back to the assembly name version when the informational version attribute
                // is absent or empty; a null assembly gets past GetInformationalVersion but throws
                // here.
                version = FormatVersion(assembly.GetName().Version);
            }

            return version;
        }
    }
}
