// Stand-in for the container service that JitCut's ApiClient calls (a server that commands other machines),
// with only those routes. Its JITCuts, disk shadows, active cap files and granted cap files live in a JSON file
// ({"JitCuts":[],"DiskShadows":[],"ActiveCapFiles":[],"CapFiles":[]}) that it reads at start and keeps current.
// A disk shadow is made by copying the remote disk it names (a cifs path, or a key in the cloud storage folder of
// JitCut's LwL.Sys.Io.Cloud replacement) to its LocalPath, relative paths taken from the working folder.
// Usage: mono ContainerService.exe <url prefix, such as http://localhost:8080/api/> <state.json>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using LwL.Sys.Io.Cloud.Cloud;
using Newtonsoft.Json.Linq;

namespace ContainerService
{
    internal static class Program
    {
        private static JObject _state;

        private static void Main(string[] args)
        {
            _state = File.Exists(args[1]) ? JObject.Parse(File.ReadAllText(args[1])) : new JObject();
            foreach (var name in new[] { "JitCuts", "DiskShadows", "ActiveCapFiles", "CapFiles" })
                _state[name] = _state[name] ?? new JArray();
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            var root = new Uri(args[0]).AbsolutePath;
            while (true)
            {
                var context = listener.GetContext();
                var request = context.Request;
                var body = new StreamReader(request.InputStream).ReadToEnd();
                JToken answer;
                var status = 200;
                try
                {
                    answer = Handle(request.HttpMethod + " " + request.Url.AbsolutePath.Substring(root.Length).Trim('/'),
                        body.Trim() == "" ? new JObject() : JToken.Parse(body));
                    if (answer == null) status = 404;
                    if (request.HttpMethod != "GET") File.WriteAllText(args[1], _state.ToString());
                }
                catch (Exception e)
                {
                    answer = e.Message;
                    status = 500;
                }
                var bytes = Encoding.UTF8.GetBytes((answer ?? "not found").ToString());
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        /// <summary>
        /// The answer to "METHOD route" with its JSON body; null when nothing is found there.
        /// </summary>
        private static JToken Handle(string call, JToken body)
        {
            var jitCuts = (JArray)_state["JitCuts"];
            var shadows = (JArray)_state["DiskShadows"];
            var parts = call.Split('/');
            var model = jitCuts.FirstOrDefault(m => Same(m["Id"], parts.Last()));
            switch (parts.Length == 2 ? parts[0] + "/{id}" : call)
            {
                case "GET jitcuts":
                    return jitCuts;
                case "GET jitcuts/{id}":
                    return model;
                case "DELETE jitcuts/{id}":
                    model?.Remove();
                    return model;
                case "POST jitcutcleanrequests":
                    jitCuts.Where(m => Same(m["PackagePath"], (string)body["PackagePath"])).ToList().ForEach(m => m.Remove());
                    return body;
                case "GET diskshadows":
                    return shadows;
                case "POST diskshadows":
                    var backing = Same(body["Kind"], "Composite") ? body["BackingList"].ToArray() : new[] { body };
                    var source = backing.Select(Source).FirstOrDefault(File.Exists) ??
                                 throw new FileNotFoundException("No remote disk for the shadow at " + body["LocalPath"]);
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath((string)body["LocalPath"])));
                    File.Copy(source, (string)body["LocalPath"], true);
                    shadows.Add(body);
                    return body;
                case "DELETE diskshadows":
                    var shadow = shadows.FirstOrDefault(s => Same(s["LocalPath"], (string)body["LocalPath"]));
                    shadow?.Remove();
                    File.Delete((string)body["LocalPath"]);
                    return shadow;
                case "GET activecapfiles":
                    return _state["ActiveCapFiles"];
                case "POST capfiles":
                    ((JArray)_state["CapFiles"]).Add(body);
                    return body;
            }
            return null;
        }

        private static bool Same(JToken value, string text) => string.Equals((string)value, text, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The file of a shadow's remote disk: its cifs path, or its key in the bucket or Azure container.
        /// </summary>
        private static string Source(JToken shadow)
        {
            if (Same(shadow["Kind"], "CIFS")) return new CloudFileSystem().LocalFile((string)shadow["RemotePath"]);
            var bucket = Same(shadow["Kind"], "azureBlob") ? shadow["AzureBlobContainerName"] : shadow["BucketName"];
            return CloudFileSystem.StorageFile((string)bucket, (string)shadow["RemotePath"]);
        }
    }
}
