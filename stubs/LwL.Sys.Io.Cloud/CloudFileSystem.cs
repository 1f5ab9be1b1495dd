// Replacement for the maker's cloud file-system library (LwL.Sys.Io.Cloud, not served), with only the members
// JitCut calls. Cloud storage (S3, Azure blob, Google) is stood in for by a folder on this machine that holds
// buckets and keys: s3://bucket/key, gs://bucket/key and https://account.blob.core.windows.net/bucket/key are
// the file <bucket>/<key> under the folder that CLOUD_STORAGE_ROOT names (else ~/cloud-storage).
using System;
using System.IO;
using LwL.Sys.Io.Cloud.AmazonS3;
using LwL.Sys.Io.Cloud.Azure;
using LwL.Sys.Io.Cloud.Google;
using IoDirectory = System.IO.Directory;
using IoFile = System.IO.File;
using IoPath = System.IO.Path;

namespace LwL.Sys.Io.Cloud
{
    /// <summary>
    /// Paths, files and directories that may be local, cifs/UNC or in a cloud (s3://bucket/key,
    /// https://account.blob.core.windows.net/container/key, gs://bucket/key).
    /// </summary>
    public interface ICloudFileSystem
    {
        ICloudPath Path { get; }
        ICloudFile File { get; }
        ICloudDirectory Directory { get; }
    }

    public interface ICloudPath
    {
        bool IsCloud(string path);
        bool IsS3(string path);
        bool IsAzure(string path);
        bool IsGoogle(string path);
        void Parse(string path, out string scheme, out string bucket, out string key);
        string GetFileName(string path);
        string Combine(string path1, string path2);
        string GetDirectoryName(string path);
    }

    public interface ICloudFile
    {
        void Download(string source, string target, bool overwrite);
        bool Exists(string path);
    }

    public interface ICloudDirectory
    {
        string GetRegion(string path);
    }
}

namespace LwL.Sys.Io.Cloud.AmazonS3
{
    public static class S3Scheme
    {
        public const string Prefix = "s3://";
    }
}

namespace LwL.Sys.Io.Cloud.Azure
{
    public static class AzureScheme
    {
        public const string HostSuffix = ".blob.core.windows.net";
    }
}

namespace LwL.Sys.Io.Cloud.Google
{
    public static class GoogleScheme
    {
        public const string Prefix = "gs://";
    }
}

namespace LwL.Sys.Io.Cloud.Cloud
{
    /// <summary>
    /// The file system the program uses: local and cifs/UNC paths go to this machine's file system,
    /// cloud paths to the storage folder.
    /// </summary>
    public class CloudFileSystem : ICloudFileSystem, ICloudPath, ICloudFile, ICloudDirectory
    {
        /// <summary>
        /// The file of a key in a bucket of the storage folder.
        /// </summary>
        public static string StorageFile(string bucket, string key) =>
            IoPath.Combine(Environment.GetEnvironmentVariable("CLOUD_STORAGE_ROOT") ??
                           IoPath.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "cloud-storage"), bucket, key);

        /// <summary>
        /// The file on this machine: a local or cifs path with this machine's separators, or the storage file.
        /// </summary>
        public string LocalFile(string path)
        {
            if (!IsCloud(path)) return path.Replace('\\', IoPath.DirectorySeparatorChar);
            Parse(path, out _, out var bucket, out var key);
            return StorageFile(bucket, key);
        }

        public ICloudPath Path => this;
        public ICloudFile File => this;
        public ICloudDirectory Directory => this;

        public bool IsCloud(string path) => IsS3(path) || IsAzure(path) || IsGoogle(path);
        public bool IsS3(string path) => path.StartsWith(S3Scheme.Prefix, StringComparison.OrdinalIgnoreCase);
        public bool IsGoogle(string path) => path.StartsWith(GoogleScheme.Prefix, StringComparison.OrdinalIgnoreCase);

        public bool IsAzure(string path)
        {
            Uri uri;
            return Uri.TryCreate(path, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase) &&
                   uri.Host.EndsWith(AzureScheme.HostSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// "s3://bucket/a/b.vhd" gives scheme "s3", bucket "bucket" and key "a/b.vhd"; for Azure the
        /// bucket is the container. A path that is not a cloud path gives no scheme or bucket, and
        /// itself as key.
        /// </summary>
        public void Parse(string path, out string scheme, out string bucket, out string key)
        {
            scheme = null;
            bucket = null;
            key = path;
            if (!IsCloud(path)) return;
            var separator = path.IndexOf("://", StringComparison.Ordinal);
            var rest = path.Substring(separator + 3);
            scheme = path.Substring(0, separator).ToLowerInvariant();
            if (IsAzure(path))
            {
                scheme = "azure";
                rest = rest.Substring(rest.IndexOf('/') + 1);
            }
            var slash = rest.IndexOf('/');
            bucket = slash < 0 ? rest : rest.Substring(0, slash);
            key = slash < 0 ? string.Empty : rest.Substring(slash + 1);
        }

        public string GetFileName(string path)
        {
            var cut = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            return path.Substring(cut + 1);
        }

        public string Combine(string path1, string path2)
        {
            if (IsCloud(path1)) return path1.TrimEnd('/') + "/" + path2.TrimStart('/');
            return LocalFile(IoPath.Combine(path1, path2));
        }

        public string GetDirectoryName(string path)
        {
            if (!IsCloud(path)) return IoPath.GetDirectoryName(path);
            var cut = path.LastIndexOf('/');
            return cut < path.IndexOf("://", StringComparison.Ordinal) + 3 ? path : path.Substring(0, cut);
        }

        public void Download(string source, string target, bool overwrite)
        {
            var directory = IoPath.GetDirectoryName(target);
            if (!string.IsNullOrEmpty(directory)) IoDirectory.CreateDirectory(directory);
            IoFile.Copy(LocalFile(source), target, overwrite);
        }

        public bool Exists(string path) => IoFile.Exists(LocalFile(path));

        /// <summary>
        /// The region of an S3 path: AWS_REGION from this machine's environment, else us-east-1.
        /// Other paths have none.
        /// </summary>
        public string GetRegion(string path)
        {
            if (!IsS3(path)) return string.Empty;
            return Environment.GetEnvironmentVariable("AWS_REGION") ?? "us-east-1";
        }
    }
}
