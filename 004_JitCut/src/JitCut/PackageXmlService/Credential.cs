/*
 * Holds one credential shape per cloud and fills the shape that matches a path, using environment
 * variables only. Assign tests S3 first, then Azure, then Google, so at most one output is set; a
 * path that matches none of them leaves all three null.
 */
using System;
using System.IO;
using LwL.Sys.Io.Cloud;

namespace JitCut.PackageXmlService.Credential
{
    public class S3Credential
    {
        public string AccessKey { get; set; }
        public string SecretKey { get; set; }
    }

    public class AzureCredential
    {
        public string AccountName { get; set; }
        public string AccountKey { get; set; }
    }

    public class GoogleCredential
    {
        public string CredentialsJson { get; set; }
    }

    public static class CloudCredentials
    {
        /// <summary>
        /// Gives the credentials configured in this machine's environment for the path's cloud
        /// (AWS_ACCESS_KEY_ID and AWS_SECRET_ACCESS_KEY, AZURE_STORAGE_ACCOUNT and AZURE_STORAGE_KEY,
        /// the JSON file GOOGLE_APPLICATION_CREDENTIALS names); the others stay null.
        /// </summary>
        public static void Assign(string path, ICloudFileSystem fileSystem, out S3Credential s3, out AzureCredential azure, out GoogleCredential google)
        {
            s3 = null;
            azure = null;
            google = null;
            // The order of the tests decides which cloud wins if more than one test matches a
            // path.
            if (fileSystem.Path.IsS3(path))
                s3 = new S3Credential { AccessKey = Environment.GetEnvironmentVariable("AWS_ACCESS_KEY_ID"), SecretKey = Environment.GetEnvironmentVariable("AWS_SECRET_ACCESS_KEY") };
            else if (fileSystem.Path.IsAzure(path))
                azure = new AzureCredential { AccountName = Environment.GetEnvironmentVariable("AZURE_STORAGE_ACCOUNT"), AccountKey = Environment.GetEnvironmentVariable("AZURE_STORAGE_KEY") };
            else if (fileSystem.Path.IsGoogle(path))
            {
                var file = Environment.GetEnvironmentVariable("GOOGLE_APPLICATION_CREDENTIALS");
                // A variable that is unset or names no existing file gives CredentialsJson null;
                // the file is read as text and not parsed.
                google = new GoogleCredential { CredentialsJson = file != null && File.Exists(file) ? File.ReadAllText(file) : null };
            }
        }
    }
}
