/*
 * Reads the video start times from a Horizon video YAML file. The file must load as exactly one
 * YAML document whose root is a mapping. That mapping must hold exactly one key for each time tag.
 * The values are parsed with the invariant culture and, unlike the diagnostics reader, are not
 * scaled. YamlExtensions supplies the helper chain that goes from document to root mapping to
 * named child to converted scalar value.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GarviTor.Utilities.FileHandling;
using YamlDotNet.RepresentationModel;

namespace GarviTor.Zeb.FileHandling
{
    public class HorizonVideoYamlHandler
    {
        public static string HorizonVideoFileExtension { get; } = GarviTor.General.FileHandling.FileTypeUtilities.YamlFileExtension;

        // The video's correlation file is a *.yaml file
        private const string s_SHBStartTimeTag = @"t_vid_start_shb";
        private const string s_UnixStartTimeTag = @"t_horizon_video_start_unix";

        /// <summary>
        /// A file counts as a Horizon video file only if both times can be fully parsed. This makes
        /// the check as costly as GetVideoTimes itself.
        /// </summary>
        public static bool IsHorizonVideoFile(string filePath, out string errorMessage)
        {
            if (!FileUtilities.ValidateFileForReading(filePath, "Horizon Video", out errorMessage))
                return false;

            return GetVideoTimes(filePath, out var _, out var _, out errorMessage);
        }

        public static bool GetVideoTimes(string filePath, out double sHBStartTime, out double unixStartTime, out string errorMessage)
        {
            sHBStartTime = 0.0;
            unixStartTime = 0.0;
            errorMessage = "";
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    errorMessage = "No video data file provided.";
                    return false;
                }
                if (!File.Exists(filePath))
                {
                    errorMessage = "Specified video data file does not exist.";
                    return false;
                }

                using var reader = new StreamReader(filePath);
                var yaml = new YamlStream();
                yaml.Load(reader);
                // Zero documents or several documents both throw here. The catch below turns that
                // into a false result.
                if (yaml.Documents.Count() != 1) // Should be exactly one doc.
                    throw new Exception();

                // The invariant culture means "1.5" parses the same on every locale. A missing
                // key, a duplicate key, a non-mapping root or a non-numeric value all throw, and
                // each is reported through the catch.
                sHBStartTime = yaml.Documents.SingleMappingDocument().UniqueNamedChildValue(s_SHBStartTimeTag, s => double.Parse(s, CultureInfo.InvariantCulture));
                unixStartTime = yaml.Documents.SingleMappingDocument().UniqueNamedChildValue(s_UnixStartTimeTag, s => double.Parse(s, CultureInfo.InvariantCulture));
            }
            catch (Exception ex)
            {
                errorMessage = $"Error reading video time data from file ({ex.Message}).";
                return false;
            }

            return true;
        }
    }

    public static class YamlExtensions
    {
        public static YamlMappingNode SingleMappingDocument(this IList<YamlDocument> yamlDocuments)
        {
            return (YamlMappingNode)yamlDocuments[0].RootNode;
        }
        public static KeyValuePair<YamlNode, YamlNode> UniqueNamedChild(this YamlMappingNode parentNode, string childName)
        {
            return parentNode.Children.UniqueNamedChild(childName);
        }
        public static KeyValuePair<YamlNode, YamlNode> UniqueNamedChild(this IDictionary<YamlNode, YamlNode> children, string childName)
        {
            // Single throws when no key matches or when more than one key matches. Each key is
            // cast to a scalar, so a non-scalar key throws an InvalidCastException.
            return children.Single(n => ((YamlScalarNode)n.Key).Value == childName);
        }
        public static T UniqueNamedChildValue<T>(this YamlMappingNode parentNode, string childName, Func<string, T> convert)
        {
            return parentNode.UniqueNamedChild(childName).NodeValue(convert);
        }
        public static T NodeValue<T>(this KeyValuePair<YamlNode, YamlNode> childNode, Func<string, T> convert)
        {
            // A child whose value is a sequence or a mapping throws here instead of being
            // converted.
            var value = ((YamlScalarNode)childNode.Value).Value;
            return convert(value);
        }
    }
}
