/*
 * Loads dependency assemblies embedded as resources of this executable, once Attach has hooked
 * AppDomain.AssemblyResolve. A request is checked in this order: names already found missing, then
 * assemblies loaded in the domain, then a table of lowercase simple names mapped to resource
 * names. Matching resources are inflated when named .zip and loaded from bytes, with symbols when
 * a pdb resource is listed. Names that fail are cached, so repeat requests return null at once.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.IO.Compression;

namespace Costura
{
    internal static class AssemblyLoader
    {
        /// <summary>
        /// Keyed by the full requested name string, so the same simple name with another version is
        /// searched again. It is concurrent because resolve events may arrive on any thread.
        /// </summary>
        private static readonly ConcurrentDictionary<string, bool> nullCache = new ConcurrentDictionary<string, bool>();

        /// <summary>
        /// Filled only in the static constructor and only read afterwards; keys are lowercase
        /// simple names.
        /// </summary>
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Only two assemblies carry embedded symbols; the others load without a pdb.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        static AssemblyLoader()
        {
            assemblyNames.Add("commandline", "costura.commandline.dll.zip");
            assemblyNames.Add("easynetq", "costura.easynetq.dll.zip");
            assemblyNames.Add("flexdisk.common", "costura.flexdisk.common.dll.zip");
            symbolNames.Add("flexdisk.common", "costura.flexdisk.common.pdb.zip");
            assemblyNames.Add("flexdiskmessages", "costura.flexdiskmessages.dll.zip");
            symbolNames.Add("flexdiskmessages", "costura.flexdiskmessages.pdb.zip");
            assemblyNames.Add("log4net", "costura.log4net.dll.zip");
            assemblyNames.Add("microsoft.diagnostics.tracing.eventsource", "costura.microsoft.diagnostics.tracing.eventsource.dll.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("ninject", "costura.ninject.dll.zip");
            assemblyNames.Add("ninject.extensions.logging", "costura.ninject.extensions.logging.dll.zip");
            assemblyNames.Add("ninject.extensions.logging.log4net", "costura.ninject.extensions.logging.log4net.dll.zip");
            assemblyNames.Add("rabbitmq.client", "costura.rabbitmq.client.dll.zip");
        }

        public static Assembly ResolveAssembly(string assemblyName)
        {
            // If we previously could not find this assembly, return null without doing more work
            if (nullCache.ContainsKey(assemblyName))
            {
                return null;
            }

            var requestedAssemblyName = new AssemblyName(assemblyName);

            // Check if we already loaded this assembly
            var assembly = ReadExistingAssembly(requestedAssemblyName);
            // A match by simple name and culture is returned whatever its version.
            if (assembly != null)
            {
                return assembly;
            }

            // Load from embedded resources
            assembly = ReadFromEmbeddedResources(assemblyNames, symbolNames, requestedAssemblyName);
            
            // Cache that we didn't find this assembly
            if (assembly == null)
            {
                nullCache.TryAdd(assemblyName, true);

                // Uses an equality test, so this applies only when Retargetable is the sole flag;
                // the name is already cached as missing.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    // This is needed for loading assemblies compiled against .NETCore
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }

        static string CultureToString(CultureInfo culture)
        {
            if (culture == null)
            {
                // An empty string lets an invariant culture and a missing culture compare equal.
                return "";
            }
            return culture.Name;
        }

        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var currentDomain = AppDomain.CurrentDomain;
            var loadedAssemblies = currentDomain.GetAssemblies();
            
            foreach (var assembly in loadedAssemblies)
            {
                var existingAssemblyName = assembly.GetName();
                var inRequestedCulture = string.Equals(CultureToString(existingAssemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase);

                if (string.Equals(existingAssemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase)
                    && inRequestedCulture)
                {
                    return assembly;
                }
            }

            return null;
        }

        private static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            // Copies in fixed chunks until Read returns 0, the end of the stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var assembly = Assembly.GetExecutingAssembly();

            // A .zip suffix marks raw deflate data rather than a zip archive; it is inflated fully
            // into memory.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = assembly.GetManifestResourceStream(fullname))
                using (var deflateStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(deflateStream, memStream);
                    // Rewinds so ReadStream starts at byte 0. The memory stream is returned
                    // undisposed, and the caller's using block owns it.
                    memStream.Position = 0;

                    return memStream;
                }
            }

            return assembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;

            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            // Null tells ReadFromEmbeddedResources that the name is not embedded.
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // Relies on the stream reporting Length; the buffer is sized from it and filled by a
            // single Read call.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);

            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
            if (requestedAssemblyName.CultureInfo != null && !String.IsNullOrEmpty(requestedAssemblyName.CultureInfo.Name))
            {
                // Satellite requests get a culture prefix, e.g. culture de with log4net gives
                // 'de.log4net'. That key has no table entry, so the request resolves to null.
                assemblyName = $"{requestedAssemblyName.CultureInfo.Name}.{assemblyName}";
            }
                
            byte[] assemblyData;

            using (var assemblyStream = LoadStream(assemblyNames, assemblyName))
            {
                // Will return null if we did not find it in our resource list
                if (assemblyStream == null)
                {
                    return null;
                }

                assemblyData = ReadStream(assemblyStream);
            }
            using (var symbolsStream = LoadStream(symbolNames, assemblyName))
            {
                // Loading from bytes gives an assembly with no file location; pdb bytes, when
                // present, add debug symbols.
                return symbolsStream == null ? Assembly.Load(assemblyData) : Assembly.Load(assemblyData, ReadStream(symbolsStream));
            }
        }

        public static void Attach()
        {
            var currentDomain = AppDomain.CurrentDomain;

            // From here on, every failed resolve in the domain goes through ResolveAssembly.
            // Attach must run before the first embedded type is needed, and a second call adds a
            // second handler.
            currentDomain.AssemblyResolve += (sender, e) => ResolveAssembly(e.Name);
        }
    }
}
