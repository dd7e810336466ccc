/*
 * Serves assemblies the runtime cannot find from deflate-compressed manifest resources inside the
 * executing assembly. Attach hooks ResolveAssembly into the current AppDomain's AssemblyResolve
 * event once. Each request first reuses an already loaded assembly with the same name and culture.
 * Failing that, it looks up a lower-case key in the tables the static constructor fills and loads
 * the bytes, adding symbols when a symbol entry exists. Names that still fail go into a
 * lock-guarded negative cache, so later requests for them return null straight away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;

namespace Costura
{
    [ExcludeFromCodeCoverage]
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache only; the two name tables are filled in the static constructor and
        /// afterwards only read.
        /// </summary>
        private static object nullCacheLock = new object();

        /// <summary>
        /// Keyed by the full requested display name from e.Name, so each distinct name string is
        /// cached separately; only key presence matters, the bool is never read.
        /// </summary>
        private static Dictionary<string, bool> nullCache = new Dictionary<string, bool>();

        private static Dictionary<string, string> assemblyNames = new Dictionary<string, string>();

        /// <summary>
        /// Uses the same keys as assemblyNames; a key absent here means the assembly is loaded
        /// without symbols.
        /// </summary>
        private static Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Null culture maps to "", the same as the invariant culture's Name, so a neutral assembly
        /// matches a request with no culture.
        /// </summary>
        private static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                return "";
            }

            return culture.Name;
        }

        private static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var assemblies = currentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                // Only the simple name and culture are compared, case-insensitively; version and
                // public key are ignored, so whichever loaded version matches first is returned.
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.OrdinalIgnoreCase) && string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.OrdinalIgnoreCase))
                {
                    return assembly;
                }
            }
            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int count;
            while ((count = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, count);
            }
        }

        private static Stream LoadStream(string fullName)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();

            // DeflateStream cannot report Length, which ReadStream needs, so compressed resources
            // are inflated fully into a seekable MemoryStream first.
            if (fullName.EndsWith(".compressed"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullName))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memoryStream = new MemoryStream();
                    CopyTo(deflateStream, memoryStream);
                    // Rewinds after the copy; without it the later read would start at the end and
                    // fill nothing.
                    memoryStream.Position = 0;

                    return memoryStream;
                }
            }

            return executingAssembly.GetManifestResourceStream(fullName);
        }

        private static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            // A missing key yields null, which callers read as "not embedded" for assemblies and
            // "no symbols" for symbol tables.
            if (resourceNames.TryGetValue(name, out var resourceName))
            {
                return LoadStream(resourceName);
            }
            return null;
        }

        private static byte[] ReadStream(Stream stream)
        {
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        private static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Keys are lower case, with a culture prefix for satellites. "GarviTor.WPF" becomes
            // "garvitor.wpf", which maps to resource "costura.garvitor.wpf.dll.compressed".
            // Culture "de" gives "de.garvitor.wpf".
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            // An empty culture name, as for the invariant culture, gets no prefix.
            if (requestedAssemblyName.CultureInfo != null && !string.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                assemblyName = requestedAssemblyName.CultureInfo.Name + "." + assemblyName;
            }
            byte[] assemblyData;
            using (var stream = LoadStream(assemblyNames, assemblyName))
            {
                if (stream == null)
                {
                    return null;
                }
                assemblyData = ReadStream(stream);
            }
            using (var stream = LoadStream(symbolNames, assemblyName))
            {
                if (stream != null)
                {
                    var symbolData = ReadStream(stream);
                    return Assembly.Load(assemblyData, symbolData);
                }
            }
            return Assembly.Load(assemblyData);
        }

        public static Assembly ResolveAssembly(object sender, ResolveEventArgs e)
        {
            // Names that failed before return null immediately, without scanning loaded assemblies
            // or resources again.
            lock (nullCacheLock)
            {
                if (nullCache.ContainsKey(e.Name))
                {
                    return null;
                }
            }
            var requestedAssemblyName = new AssemblyName(e.Name);
            var assembly = ReadExistingAssembly(requestedAssemblyName);
            if (assembly != null)
            {
                return assembly;
            }
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            if (assembly == null)
            {
                lock (nullCacheLock)
                {
                    // Recorded before the fallback Load below, so a nested resolve for the same
                    // name during that Load returns null instead of recursing.
                    nullCache[e.Name] = true;
                }
                // Only retargetable references that are not embedded fall back to a load by name,
                // and that result is returned.
                if ((requestedAssemblyName.Flags & AssemblyNameFlags.Retargetable) != 0)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        /// <summary>
        /// No key carries a culture prefix, so requests with a non-empty culture never find a
        /// resource here.
        /// </summary>
        static AssemblyLoader() {

            // Maps lower-case names to resource names. Only the GarviTor libraries have symbol
            // entries.
            assemblyNames.Add("costura", "costura.costura.dll.compressed");
            assemblyNames.Add("garvitor.general", "costura.garvitor.general.dll.compressed");
            symbolNames.Add("garvitor.general", "costura.garvitor.general.pdb.compressed");
            assemblyNames.Add("garvitor.maths", "costura.garvitor.maths.dll.compressed");
            symbolNames.Add("garvitor.maths", "costura.garvitor.maths.pdb.compressed");
            assemblyNames.Add("garvitor.wpf", "costura.garvitor.wpf.dll.compressed");
            symbolNames.Add("garvitor.wpf", "costura.garvitor.wpf.pdb.compressed");
            assemblyNames.Add("mathnet.numerics", "costura.mathnet.numerics.dll.compressed");
            assemblyNames.Add("mathnet.spatial", "costura.mathnet.spatial.dll.compressed");
            assemblyNames.Add("mcmaster.extensions.commandlineutils", "costura.mcmaster.extensions.commandlineutils.dll.compressed");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.compressed");
            assemblyNames.Add("system.runtime.interopservices.runtimeinformation", "costura.system.runtime.interopservices.runtimeinformation.dll.compressed");
            assemblyNames.Add("system.valuetuple", "costura.system.valuetuple.dll.compressed");
            assemblyNames.Add("xceed.wpf.toolkit", "costura.xceed.wpf.toolkit.dll.compressed");

        }

        /// <summary>
        /// 0 until Attach runs, then 1; an Int32 so Interlocked.Exchange can set it.
        /// </summary>
        private static Int32 isAttached;

        public static void Attach()
        {
            // Exchange stores 1 and returns the previous value, so only the first caller
            // subscribes, even under concurrent calls; a second subscription would add a duplicate
            // handler.
            if (Interlocked.Exchange(ref isAttached, 1) == 1)
            {
                return;
            }

            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }
    }
}
