/*
 * Resolves assemblies the runtime cannot find by serving deflate-compressed copies embedded as
 * manifest resources in the executing assembly. Attach hooks ResolveAssembly onto the current
 * AppDomain. Each request is checked against a cache of names already known to be absent, then
 * against assemblies already loaded, then against tables filled by the static constructor. Those
 * tables map lowercase simple names to resource names for binaries and, for some of them, symbol
 * files. The decompressed bytes go to Assembly.Load, with symbols when a symbol resource exists.
 */
namespace Costura
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Reflection;

    internal static class AssemblyLoader
    {
        /// <summary>
        /// Guards nullCache, because resolve events can be raised on whichever thread triggers a
        /// load.
        /// </summary>
        private static readonly object nullCacheLock = new object();
        /// <summary>
        /// Full requested names, as passed in ResolveEventArgs.Name, that no resource could
        /// satisfy; only the key matters and the value stored is always true.
        /// </summary>
        private static readonly Dictionary<string, bool> nullCache = new Dictionary<string, bool>();
        private static readonly Dictionary<string, string> assemblyNames = new Dictionary<string, string>();
        /// <summary>
        /// Same kind of keys as assemblyNames, but only for assemblies shipped with a compressed
        /// symbol file; a missing key means the assembly loads without symbols.
        /// </summary>
        private static readonly Dictionary<string, string> symbolNames = new Dictionary<string, string>();

        /// <summary>
        /// Keys are lowercase because ReadFromEmbeddedResources lowercases the requested name
        /// before lookup. Every resource name here ends in .zip, so each goes through the
        /// decompressing branch of LoadStream. A duplicate key would make Add throw and fail type
        /// initialization.
        /// </summary>
        static AssemblyLoader()
        {
            assemblyNames.Add("automapper", "costura.automapper.dll.zip");
            assemblyNames.Add("automapper.net4", "costura.automapper.net4.dll.zip");
            assemblyNames.Add("awssdk.core", "costura.awssdk.core.dll.zip");
            symbolNames.Add("awssdk.core", "costura.awssdk.core.pdb.zip");
            assemblyNames.Add("awssdk.s3", "costura.awssdk.s3.dll.zip");
            symbolNames.Add("awssdk.s3", "costura.awssdk.s3.pdb.zip");
            assemblyNames.Add("desktoptoast", "costura.desktoptoast.dll.zip");
            symbolNames.Add("desktoptoast", "costura.desktoptoast.pdb.zip");
            assemblyNames.Add("google.api.gax", "costura.google.api.gax.dll.zip");
            symbolNames.Add("google.api.gax", "costura.google.api.gax.pdb.zip");
            assemblyNames.Add("google.api.gax.rest", "costura.google.api.gax.rest.dll.zip");
            symbolNames.Add("google.api.gax.rest", "costura.google.api.gax.rest.pdb.zip");
            assemblyNames.Add("google.apis.auth", "costura.google.apis.auth.dll.zip");
            assemblyNames.Add("google.apis.auth.platformservices", "costura.google.apis.auth.platformservices.dll.zip");
            assemblyNames.Add("google.apis.core", "costura.google.apis.core.dll.zip");
            assemblyNames.Add("google.apis", "costura.google.apis.dll.zip");
            assemblyNames.Add("google.apis.platformservices", "costura.google.apis.platformservices.dll.zip");
            assemblyNames.Add("google.apis.storage.v1", "costura.google.apis.storage.v1.dll.zip");
            assemblyNames.Add("google.cloud.storage.v1", "costura.google.cloud.storage.v1.dll.zip");
            symbolNames.Add("google.cloud.storage.v1", "costura.google.cloud.storage.v1.pdb.zip");
            assemblyNames.Add("log4net", "costura.log4net.dll.zip");
            assemblyNames.Add("lw-cloud-io", "costura.lw-cloud-io.exe.zip");
            assemblyNames.Add("microsoft.azure.keyvault.core", "costura.microsoft.azure.keyvault.core.dll.zip");
            assemblyNames.Add("microsoft.windowsazure.storage", "costura.microsoft.windowsazure.storage.dll.zip");
            symbolNames.Add("microsoft.windowsazure.storage", "costura.microsoft.windowsazure.storage.pdb.zip");
            assemblyNames.Add("newtonsoft.json", "costura.newtonsoft.json.dll.zip");
            assemblyNames.Add("restsharp", "costura.restsharp.dll.zip");
            assemblyNames.Add("system.interactive.async", "costura.system.interactive.async.dll.zip");
            assemblyNames.Add("system.runtime.windowsruntime", "costura.system.runtime.windowsruntime.dll.zip");
        }

        /// <summary>
        /// Must run before the first embedded assembly is needed, since the handler fires only
        /// after normal probing fails; calling it twice subscribes the handler twice.
        /// </summary>
        public static void Attach()
        {
            AppDomain.CurrentDomain.AssemblyResolve += ResolveAssembly;
        }

        static string CultureToString(CultureInfo culture)
        {
            // Maps null to the empty string so a name without culture compares equal to a neutral
            // one, whose Name is also empty.
            if (culture == null)
            {
                return "";
            }
            return culture.Name;
        }

        /// <summary>
        /// Matches on simple name and culture only, ignoring version and public key token, so any
        /// loaded copy satisfies the request, e.g. a request for version 12 returns a loaded
        /// version 11; null when nothing matches.
        /// </summary>
        static Assembly ReadExistingAssembly(AssemblyName name)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                var assemblyName = assembly.GetName();
                if (string.Equals(assemblyName.Name, name.Name, StringComparison.InvariantCultureIgnoreCase) &&
                    string.Equals(CultureToString(assemblyName.CultureInfo), CultureToString(name.CultureInfo), StringComparison.InvariantCultureIgnoreCase))
                {
                    return assembly;
                }
            }

            return null;
        }

        static void CopyTo(Stream source, Stream destination)
        {
            var buffer = new byte[81920];
            int read;
            // Copies in 81920-byte chunks until Read returns 0 at end of stream.
            while ((read = source.Read(buffer, 0, buffer.Length)) != 0)
            {
                destination.Write(buffer, 0, read);
            }
        }

        static Stream LoadStream(string fullname)
        {
            var executingAssembly = Assembly.GetExecutingAssembly();
            // Decompresses fully into a MemoryStream so the result has a Length for ReadStream,
            // and resets Position to 0 so reading starts at the first byte; the resource and
            // deflate streams are disposed on return, the returned MemoryStream belongs to the
            // caller.
            if (fullname.EndsWith(".zip"))
            {
                using (var stream = executingAssembly.GetManifestResourceStream(fullname))
                using (var compressStream = new DeflateStream(stream, CompressionMode.Decompress))
                {
                    var memStream = new MemoryStream();
                    CopyTo(compressStream, memStream);
                    memStream.Position = 0;
                    return memStream;
                }
            }

            // Uncompressed names get the resource stream directly, or null when the executing
            // assembly has no such resource.
            return executingAssembly.GetManifestResourceStream(fullname);
        }

        static Stream LoadStream(Dictionary<string, string> resourceNames, string name)
        {
            string resourceName;
            if (resourceNames.TryGetValue(name, out resourceName))
            {
                return LoadStream(resourceName);
            }

            // No table entry yields null, which the caller treats as not embedded.
            return null;
        }

        static byte[] ReadStream(Stream stream)
        {
            // The buffer is sized from Length, so the stream must be seekable; for .zip names it
            // is a MemoryStream.
            var buffer = new byte[stream.Length];
            stream.Read(buffer, 0, buffer.Length);
            return buffer;
        }

        static Assembly ReadFromEmbeddedResources(Dictionary<string, string> assemblyNames, Dictionary<string, string> symbolNames, AssemblyName requestedAssemblyName)
        {
            // Lowercased to match the table keys. A culture-specific request gets the culture
            // prefixed, e.g. "Foo.Resources" with culture de-DE looks up "de-DE.foo.resources"; no
            // key here carries such a prefix, so those requests return null.
            var assemblyName = requestedAssemblyName.Name.ToLowerInvariant();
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

            // Symbols are optional; when present both byte arrays go to Assembly.Load.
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
            lock (nullCacheLock)
            {
                // A name already recorded as missing returns null at once, skipping even the scan
                // of loaded assemblies.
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
                    // Recorded under the full display name, so the same simple name with a
                    // different version string is tried again.
                    nullCache[e.Name] = true;
                }

                // Only when Flags equals exactly Retargetable is the load handed back to the
                // runtime; otherwise null reports the resolve as failed.
                if (requestedAssemblyName.Flags == AssemblyNameFlags.Retargetable)
                {
                    assembly = Assembly.Load(requestedAssemblyName);
                }
            }

            return assembly;
        }
    }
}
