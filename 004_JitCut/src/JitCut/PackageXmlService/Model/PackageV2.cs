/*
 * Version 2 layout of a package record, the only format PackageXmlService writes. Reads map it or
 * PackageV1 into Package, and Package maps back into it before saving. Compared with V1 it uses
 * enums for package and disk type, and it adds dependency lists, shortcut links and model ids.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JitCut.PackageXmlService.Model {
	[XmlType("Package")]
	public class PackageV2 {
		private readonly int _version;

		public PackageV2() {
			_version = 2;
		}

		/// <summary>
		/// The empty setter keeps the property serializable while pinning the value to 2 regardless
		/// of the attribute read.
		/// </summary>
		[XmlAttribute]
		public int Version { get { return _version; } set { } }

		public string Id { get; set; }

		public Guid Uuid { get; set; }

		public string DisplayName { get; set; }

		public PackageType PackageType { get; set; }

		public List<string> History { get; set; }

		public List<string> Installers { get; set; }

		public string FilePath { get; set; }

		public string FileName { get; set; }

		public bool Compression { get; set; }

		public VirtualDiskType VirtualDiskType { get; set; }

		public int SizeInGb { get; set; }

		public long ActualSizeInBytes { get; set; }

		public byte[] Icon { get; set; }

		public DateTime DateCreated { get; set; }

		public DateTime DateModified { get; set; }

		public string MountPath { get; set; }

		public bool IsChildMount { get; set; }

		public string FlexDiskId { get; set; }

		public string CapMetadataId { get; set; }

		public List<string> DependencyIdList { get; set; }

		public List<string> DependencyNameList { get; set; }

		public List<Link> Links { get; set; }

		public string TempDiskModelId { get; set; }

		public string TempMountModelId { get; set; }
	}

	/// <summary>
	/// Shortcut description stored inside PackageV2. It is a separate type from the nested
	/// Package.Link even though both have the same properties.
	/// </summary>
	public class Link {
		public string Location { get; set; }

		public int IconIndex { get; set; }

		public string IconLocation { get; set; }

		public string Arguments { get; set; }

		public string Description { get; set; }

		public int Hotkey { get; set; }

		public string Target { get; set; }

		public int ShowCommand { get; set; }

		public string WorkingDirectory { get; set; }
	}
}
