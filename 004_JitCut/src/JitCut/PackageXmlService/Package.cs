/*
 * Defines the in-memory package record that the XML service reads and writes, together with its
 * observable collection and a datastore description. Package keeps descriptive fields next to
 * Temp-prefixed working state: ClearTemp resets that state, and Clone copies a package under a new
 * identity. The path properties branch on PackageType to build the disk, XML sidecar and icon
 * locations from FilePath and FileName, and they throw for types they do not handle.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;

namespace JitCut.PackageXmlService {
	/// <summary>
	/// Observable list of packages, so bound views see additions and removals. The second
	/// constructor lets PackageXmlService wrap mapped lists directly.
	/// </summary>
	public class Packages : System.Collections.ObjectModel.ObservableCollection<Package> {
		public Packages() { }

		public Packages(IEnumerable<Package> collection) : base(collection) { }
	}

	public class DatastoreModel {
		public string Name { get; set; }

		public ulong Capacity { get; set; }

		public ulong FreeSpace { get; set; }

		/// <summary>
		/// 1073741824 is 2^30 bytes, and integer division truncates. For example, 5,000,000,000
		/// bytes yields 4.
		/// </summary>
		public ulong FreeSpaceInGb => FreeSpace / 1073741824;

		public string MoRef { get; set; }

		public string DcMoRef { get; set; }

		public string Url { get; set; }

		public string Type { get; set; }

		public string VirtualCenterHost { get; set; }

		public string VirtualCenterId { get; set; }

		/// <summary>
		/// Name is HTML-decoded before display. For example, Name "ds&amp;amp;1" with 5,000,000,000
		/// free bytes shows as "ds&amp;1 (4 GB)".
		/// </summary>
		public string Display => RestSharp.Extensions.MonoHttp.HttpUtility.HtmlDecode(Name) + " (" + FreeSpaceInGb + " GB)";
	}

	public class Package {
		public const string PackageXmlFileNameExtention = ".package.xml";

		public const string PackageIcoFileNameExtention = ".package.ico";

		internal const int FileAndDirectoryVerificationTimeoutInMilliseconds = 15000;

		/// <summary>
		/// Defaults describe a new 20 GB expandable, compressed Vhd package with a fresh Uuid.
		/// Every list starts empty rather than null, so the copying in Clone and the path logic can
		/// rely on them. CapMetadataId alone stays null.
		/// </summary>
		public Package() {
			Uuid = Guid.NewGuid();
			DateCreated = DateTime.Now;
			DateModified = DateTime.Now;
			History = new List<string>();
			Installers = new List<string>();
			PackageType = PackageType.Vhd;
			SizeInGb = 20;
			Compression = true;
			VirtualDiskType = VirtualDiskType.Expandable;
			Icon = new byte[0];
			FlexDiskId = string.Empty;
			CapMetadataId = null;
			DependencyIdList = new List<string>();
			DependencyNameList = new List<string>();
			Links = new List<Link>();
			TempIconBytes = new List<byte[]>();
			TempPackageScripts = new List<PackageScript>();
			TempIcons = new List<System.Drawing.Icon>();
		}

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

		public int UseCount { get; set; }

		public bool Disabled { get; set; }

		public DatastoreModel TempFlexDiskDatastore { get; set; }

		public string TempInstallerNameAndPath { get; set; }

		public string TempInstallerAdditionalParameters { get; set; }

		public string TempIconNameAndPath { get; set; }

		public string TempExecutableNameAndPath { get; set; }

		public bool TempIsClone { get; set; }

		public bool TempDeleteFiles { get; set; }

		public List<byte[]> TempIconBytes { get; set; }

		public string TempDiskModelId { get; set; }

		public string TempMountModelId { get; set; }

		public bool TempIsInCreateWorkflow { get; set; }

		public bool TempAddingScript { get; set; }

		public string TempPackageScriptAppToAdd { get; set; }

		public int TempPackageScriptWhenToAdd { get; set; }

		public string TempPackageScriptFileNameAndPathToAdd { get; set; }

		public List<PackageScript> TempPackageScripts { get; set; }

		public List<System.Drawing.Icon> TempIcons { get; set; }

		public bool TempIsInRebootWorkflow { get; set; }

		/// <summary>
		/// A LocalDisk package is already a directory, so its FilePath serves as the mount. Every
		/// other type reports MountPath, which is null until something sets it.
		/// </summary>
		public string ActiveMountPath {
			get {
				if(PackageType == PackageType.LocalDisk)
					return FilePath;

				return MountPath;
			}
		}

		/// <summary>
		/// The separator depends on the type. FlexDisk always joins with "/". Vhd and LocalDisk use
		/// Path.Combine. Cloud and LwCloud strip trailing backslashes and add exactly one, so
		/// FilePath "C:\\x\\" with FileName "a.vhd" gives "C:\\x\\a.vhd". Any other type throws.
		/// </summary>
		public string FileNameAndPath {
			get {
				if(PackageType == PackageType.FlexDisk)
					return FilePath + "/" + FileName;

				if(PackageType == PackageType.Vhd)
					return Path.Combine(FilePath, FileName);

				if(PackageType == PackageType.LocalDisk)
					return Path.Combine(FilePath, FileName);

				if(PackageType == PackageType.Cloud)
					return FilePath.TrimEnd('\\') + "\\" + FileName;

				if(PackageType == PackageType.LwCloud)
					return FilePath.TrimEnd('\\') + "\\" + FileName;

				throw new Exception("unexpected PackageFormatType " + PackageType);
			}
		}

		/// <summary>
		/// Child disk sits beside the parent with a "child_" prefix. For example, "D:\\pk" and
		/// "app.vhd" give "D:\\pk\\child_app.vhd".
		/// </summary>
		public string ChildFileNameAndPath => Path.Combine(FilePath, "child_" + FileName);

		/// <summary>
		/// Vhd drops a fixed 4 characters ("app.vhd" becomes "app"), and FlexDisk drops 5. Both
		/// require FileName to be at least that long, or Remove throws ArgumentOutOfRangeException.
		/// Cloud types cut at the last dot, so "a.b.vhdx" becomes "a.b", and a name without a dot
		/// comes back whole.
		/// </summary>
		public string FileNameMinusExtention {
			get {
				if(PackageType == PackageType.FlexDisk)
					return FileName.Remove((FileName.Length - 5), 5);

				if(PackageType == PackageType.Vhd)
					return FileName.Remove((FileName.Length - 4), 4);

				if(PackageType == PackageType.LocalDisk)
					return FileName;

				if(PackageType == PackageType.Cloud || PackageType == PackageType.LwCloud) {
					var i = FileName.LastIndexOf(".", StringComparison.Ordinal);
					if(i == -1)
						return FileName;

					return FileName.Substring(0, i);
				}

				throw new Exception("unexpected PackageFormatType " + PackageType);
			}
		}

		/// <summary>
		/// FlexDisk keeps a fixed-name "flexdisk.package.xml" inside its mounted volume, so it
		/// needs ActiveMountPath to be set. Vhd and LocalDisk put the sidecar next to the disk, so
		/// "D:\\pk" plus "app.vhd" gives "D:\\pk\\app.package.xml". Cloud types throw here.
		/// </summary>
		public string PackageXmlFileNameAndPath {
			get {
				if(PackageType == PackageType.FlexDisk)
					return Path.Combine(ActiveMountPath, "flexdisk" + PackageXmlFileNameExtention);

				if(PackageType == PackageType.Vhd)
					return Path.Combine(FilePath, FileNameMinusExtention + PackageXmlFileNameExtention);

				if(PackageType == PackageType.LocalDisk)
					return Path.Combine(FilePath, FileNameMinusExtention + PackageXmlFileNameExtention);

				throw new Exception("unexpected PackageFormatType " + PackageType);
			}
		}

		/// <summary>
		/// Same placement rules as the XML sidecar, with the ".package.ico" extension.
		/// </summary>
		public string PackageIcoFileNameAndPath {
			get {
				if(PackageType == PackageType.FlexDisk)
					return Path.Combine(ActiveMountPath, "flexdisk" + PackageIcoFileNameExtention);

				if(PackageType == PackageType.Vhd)
					return Path.Combine(FilePath, FileNameMinusExtention + PackageIcoFileNameExtention);

				if(PackageType == PackageType.LocalDisk)
					return Path.Combine(FilePath, FileNameMinusExtention + PackageIcoFileNameExtention);

				throw new Exception("unexpected PackageFormatType " + PackageType);
			}
		}

		/// <summary>
		/// Produces a copy that the caller can save as a separate package. It gets an empty Id, a
		/// new Uuid, no display name or mount, and is marked TempIsClone.
		/// </summary>
		public Package Clone() {
			// MemberwiseClone is shallow, so each list is replaced with a new one to keep edits on
			// the copy from reaching the original. Items inside the lists (Link, PackageScript,
			// byte arrays) remain shared, as do Icon and TempIcons. TempDiskModelId and
			// TempMountModelId carry over unchanged.
			var package = (Package)MemberwiseClone();
			package.Id = "";
			package.Uuid = Guid.NewGuid();
			package.DisplayName = null;
			package.Installers = new List<string>(Installers);
			package.History = new List<string>(History);
			package.MountPath = null;
			package.IsChildMount = false;
			package.TempFlexDiskDatastore = null;
			package.TempInstallerNameAndPath = null;
			package.TempInstallerAdditionalParameters = null;
			package.TempIconNameAndPath = null;
			package.TempExecutableNameAndPath = null;
			package.TempIsClone = true;
			package.TempDeleteFiles = false;
			package.TempIconBytes = new List<byte[]>();
			package.TempIsInCreateWorkflow = false;
			package.TempAddingScript = false;
			package.TempPackageScriptAppToAdd = null;
			package.TempPackageScriptWhenToAdd = 0;
			package.TempPackageScriptFileNameAndPathToAdd = null;
			package.TempPackageScripts = new List<PackageScript>(TempPackageScripts);
			package.DependencyIdList = new List<string>(DependencyIdList);
			package.DependencyNameList = new List<string>(DependencyNameList);
			package.Links = new List<Link>(Links);
			return package;
		}

		/// <summary>
		/// By default, icons picked so far survive the reset; iconsToo also discards the icon path,
		/// bytes and loaded Icon objects. Lists are replaced rather than cleared, so a reference
		/// taken earlier keeps its old contents. TempPackageScriptWhenToAdd returns to 0, a value
		/// no PackageWhen member uses.
		/// </summary>
		public void ClearTemp(bool iconsToo = false) {
			TempFlexDiskDatastore = null;
			TempInstallerNameAndPath = null;
			TempInstallerAdditionalParameters = null;
			if(iconsToo)
				TempIconNameAndPath = null;

			TempExecutableNameAndPath = null;
			TempIsClone = false;
			TempDeleteFiles = false;
			if(iconsToo)
				TempIconBytes = new List<byte[]>();

			TempDiskModelId = null;
			TempMountModelId = null;
			TempIsInCreateWorkflow = false;
			TempAddingScript = false;
			TempPackageScriptAppToAdd = null;
			TempPackageScriptWhenToAdd = 0;
			TempPackageScriptFileNameAndPathToAdd = null;
			TempPackageScripts = new List<PackageScript>();
			if(iconsToo)
				TempIcons = new List<System.Drawing.Icon>();

			TempIsInRebootWorkflow = false;
		}

		/// <summary>
		/// Script attached to a package. When holds the stage as text, and WhenAsInt holds it as a
		/// number matching PackageWhen.
		/// </summary>
		public class PackageScript {
			public string App { get; set; }

			public string FileName { get; set; }

			public string PathInVhd { get; set; }

			public string PathTemp { get; set; }

			public string When { get; set; }

			public int WhenAsInt { get; set; }
		}

		/// <summary>
		/// Nested type used by Package.Links, distinct from Model.Link. Converting between the two
		/// is left to the package mapper.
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

		/// <summary>
		/// Numbering starts at 1, around activation and deactivation.
		/// </summary>
		public enum PackageWhen {
			PreActivation = 1,

			PostActivation = 2,

			PreDeactivation = 3,

			PostDeactivation = 4
		}
	}
}
