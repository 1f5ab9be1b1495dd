/*
 * Settable record describing a storage location: credentials for several cloud providers, local
 * and remote paths, and a modification stamp. Kind and Region start with defaults, and BackingList
 * can nest further instances of the same type.
 */
using System.Collections.Generic;

namespace JitCut.PackageXmlService.Model {
	public class DiskShadow {
		public string AwsAccessKey { get; set; }

		public string AwsSecretKey { get; set; }

		public string AzureBlobContainerName { get; set; }

		public string AzureCredential { get; set; }

		public string BucketName { get; set; }

		public string GoogleCredentialJson { get; set; }

		public string Kind { get; set; } = "s3";

		public long LastModifiedTicks { get; set; }

		public string LocalPath { get; set; }

		public string RemotePath { get; set; }

		public string Region { get; set; } = "us-east-1";

		public List<DiskShadow> BackingList { get; set; }
	}
}
