/*
 * Wraps a REST service whose base URL comes from the ApiUrlBase setting. Each method builds a
 * fresh RestClient and sends one synchronous request to a fixed resource path, with the payload
 * either serialized as a JSON body or given as a GUID appended to the path. It then logs the
 * status code. The write methods return nothing and, apart from CleanJitCut's warning, ignore
 * failures; the read methods return what RestSharp deserialized without checking the status.
 * CreateFromInfo turns flat cloud storage credentials into the DiskShadow payload that
 * CreateShadowVhd posts.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using System.Text;
using JitCut.PackageXmlService.Model;
using log4net;
using RestSharp;
using RestSharp.Serializers;

namespace JitCut.Api
{
    public class ApiClient
    {
        /// <summary>
        /// In a static field initializer the current method is the type initializer, so
        /// DeclaringType gives ApiClient as the logger name.
        /// </summary>
        private static readonly ILog Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public void CleanJitCut(JitCutModel jitCut)
        {
            // A null setting becomes an empty base URL instead of a null argument.
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            var request = new RestRequest("jitcutcleanrequests", Method.POST);
            request.AddJsonBody(jitCut);

            Logger.Debug($"Issuing request to clean JITCut: {jitCut.PackagePath}");
            var response = restClient.Execute(request);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");

            // Only the status code is checked: anything but 200 OK, including a request that got
            // no response, is logged as a warning with exception, body and message, and the method
            // still returns normally.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                Logger.Warn($"Error in cleaning JITCut. Error information: {response.ErrorException} {response.Content} {response.ErrorMessage}");
            }
        }

        /// <summary>
        /// Request body for PostCap; its property names become the JSON keys.
        /// </summary>
        public class CapDescriptor
        {
            public bool IgnoreDependencies { get; set; }
            public List<string> Paths { get; set; }
            public int Session { get; set; }
            public String UserSid { get; set; }
        }

        /// <summary>
        /// Posts a DiskShadow of Kind "Composite" whose BackingList names the shadows it is layered
        /// over; the response is only logged.
        /// </summary>
        public void CreateCompositeShadowVhd(string localPath, List<DiskShadow> backingList, int sessionId, long lastModifiedTicks)
        {
            var request = new DiskShadow();
            request.Kind = "Composite";
            request.LocalPath = localPath;
            request.LastModifiedTicks = lastModifiedTicks;
            request.BackingList = backingList;

            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            var job = new RestRequest("diskshadows", Method.POST);
            job.AddJsonBody(request);

            Logger.Debug($"Issuing API request to create composite disk shadow at path: {request.LocalPath}");
            var response = restClient.Execute(job);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");
        }

        /// <summary>
        /// Builds, without sending, the DiskShadow payload for one cloud-backed disk. Common fields
        /// are set first, then the lowercased cloudType picks which credential fields to fill. Kind
        /// keeps the caller's casing, so "S3" gives Kind "S3" and takes the s3 branch. An
        /// unrecognized type yields a shadow with only the common fields.
        /// </summary>
        public DiskShadow CreateFromInfo(string region, string accessName,
            string secretCredential, string containerName, string cloudPath,
            string cloudType, string localPath, int sessionid, long lastModifiedTicks)
        {
            DiskShadow result = new DiskShadow
            {
                Kind = cloudType,
                LocalPath = localPath,
                RemotePath = cloudPath,
                Region = region,
                LastModifiedTicks = lastModifiedTicks
            };

            switch (cloudType.ToLowerInvariant())
            {
                case "s3":
                    result.AwsAccessKey = accessName;
                    result.AwsSecretKey = secretCredential;
                    result.BucketName = containerName;
                    break;
                case "azureblob":
                    result.AzureBlobContainerName = containerName;
                    // Azure credentials travel as a storage connection string, e.g. account "acct"
                    // with key "k" gives
                    // DefaultEndpointsProtocol=https;AccountName=acct;AccountKey=k.
                    result.AzureCredential = "DefaultEndpointsProtocol=https;AccountName=" + accessName + ";AccountKey=" + secretCredential;
                    break;
                case "googlecloud":
                    result.BucketName = containerName;
                    // The secret text is encoded as UTF-8 and then Base64, so the JSON carries it
                    // as one opaque string.
                    result.GoogleCredentialJson = Convert.ToBase64String(Encoding.UTF8.GetBytes(secretCredential));
                    break;
            }

            return result;
        }

        public void CreateShadowVhd(string region, string accessName,
            string secretCredential, string containerName, string cloudPath,
            string cloudType, string localPath, int sessionid, long lastModifiedTicks)
        {
            // Same endpoint and verb as CreateCompositeShadowVhd; only the payload differs.
            var request = CreateFromInfo(region, accessName, secretCredential, containerName, cloudPath, cloudType, localPath, sessionid, lastModifiedTicks);

            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            var job = new RestRequest("diskshadows", Method.POST);
            job.AddJsonBody(request);

            Logger.Debug($"Issuing API request to create disk shadow at path: {request.LocalPath}");
            var response = restClient.Execute(job);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");
        }

        /// <summary>
        /// Virtual so a subclass can replace it; the shadow to remove travels in the DELETE body,
        /// not the URL.
        /// </summary>
        public virtual void DeleteDiskShadow(DiskShadow diskShadow)
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            var job = new RestRequest("diskshadows", Method.DELETE);
            job.AddJsonBody(diskShadow);

            Logger.Debug($"Issuing request to DELETE disk shadow path: {diskShadow.LocalPath}");
            var response = restClient.Execute(job);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");
        }

        public void DeleteModel(string jitGuid)
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            // The GUID is appended as-is, e.g. "abc" targets jitcuts/abc.
            var job = new RestRequest("jitcuts/" + jitGuid, Method.DELETE);

            Logger.Debug($"Issuing request to DELETE JITCut GUID: {jitGuid}");
            var response = restClient.Execute(job);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");
        }

        public List<ActiveCapInfo> GetActiveCapInfo()
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");
            // Registers the JSON deserializer for text/plain so a JSON body served with that
            // content type still fills the typed result.
            restClient.AddHandler("text/plain", new RestSharp.Deserializers.JsonDeserializer());

            var request = new RestRequest("activecapfiles", Method.GET);
            Logger.Debug("Issuing API request to retrieve all active cap files.");

            var result = restClient.Execute<List<ActiveCapInfo>>(request);
            Logger.Debug($"Request completed. Status Code: {result.StatusCode}");

            // Data is returned regardless of StatusCode.
            return result.Data;
        }

        public List<JitCutModel> GetAllModels()
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");
            restClient.AddHandler("text/plain", new RestSharp.Deserializers.JsonDeserializer());

            var request = new RestRequest("jitcuts", Method.GET);
            Logger.Debug("Issuing API request to retrieve all JitCut information.");

            var result = restClient.Execute<List<JitCutModel>>(request);
            Logger.Debug($"Request completed. Status Code: {result.StatusCode}");

            return result.Data;
        }

        public List<DiskShadow> GetDiskShadows()
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");
            restClient.AddHandler("text/plain", new RestSharp.Deserializers.JsonDeserializer());

            var request = new RestRequest("diskshadows", Method.GET);
            Logger.Debug("Issuing API request to retrieve all disk shadows.");

            var result = restClient.Execute<List<DiskShadow>>(request);
            Logger.Debug($"Request completed. Status Code: {result.StatusCode}");

            return result.Data;
        }

        public JitCutModel GetModel(string jitGuid)
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");
            restClient.AddHandler("text/plain", new RestSharp.Deserializers.JsonDeserializer());

            var request = new RestRequest("jitcuts/" + jitGuid, Method.GET);
            Logger.Debug($"Issuing API request to retrieve JITCut information for {jitGuid}");

            var result = restClient.Execute<JitCutModel>(request);
            Logger.Debug($"Request completed. Status Code: {result.StatusCode}");

            return result.Data;
        }

        public void PostCap(CapDescriptor descriptor)
        {
            var restClient = new RestClient(Properties.Settings.Default.ApiUrlBase ?? "");

            var request = new RestRequest("capfiles", Method.POST);
            request.AddJsonBody(descriptor);

            Logger.Debug($"Issuing API request to post CAP descriptor session: {descriptor.Session}");
            var response = restClient.Execute(request);
            Logger.Debug($"Request completed. Status code: {response.StatusCode}");
        }

        /// <summary>
        /// Element type of the activecapfiles response; the defaults keep both properties non-null
        /// when the JSON omits them.
        /// </summary>
        public class ActiveCapInfo
        {
            public List<int> AllowedSessions { get; set; } = new List<int>();

            public string CapFilePath { get; set; } = "";
        }
    }
}
