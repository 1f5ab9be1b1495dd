/*
 * Version 1 layout of a package record, used only as a deserialization target. PackageXmlService
 * reads it with XmlSerializer and maps it into Package. It is never written back, because saves
 * always produce PackageV2.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace JitCut.PackageXmlService.Model {
	/// <summary>
	/// The shared XML name "Package" on both versions is what DetermineVersion looks for when it
	/// reads the Version attribute.
	/// </summary>
	[XmlType("Package")]
	public class PackageV1 {
		private readonly int _version;

		public PackageV1() {
			_version = 1;
		}

		/// <summary>
		/// The setter does nothing, but its presence makes XmlSerializer write the attribute. On
		/// read, any stored value is ignored and the version stays 1.
		/// </summary>
		[XmlAttribute]
		public int Version { get { return _version; } set { } }

		public string Id { get; set; }

		public Guid Uuid { get; set; }

		public string Name { get; set; }

		public bool BasicPackageCreationMode { get; set; }

		public List<string> History { get; set; }

		public List<string> InstallerNamesAndPaths { get; set; }

		public string VhdPath { get; set; }

		public string VhdName { get; set; }

		public bool VhdCompression { get; set; }

		public int VhdFormat { get; set; }

		public int VhdSizeInGb { get; set; }

		public long SizeOfPackageInBytes { get; set; }

		public byte[] IconBitmapAsBytes { get; set; }

		public DateTime DateCreated { get; set; }

		public DateTime DateModified { get; set; }

		public string TempVhdMountPath { get; set; }

		public bool TempIsChildMount { get; set; }

		public Guid VhdVolumnId { get; set; }
	}
}
