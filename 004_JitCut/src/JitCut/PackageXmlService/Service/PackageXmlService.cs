/*
 * Reads and writes package XML files, converting between the versioned file layouts and Package. A
 * read first parses the file with XDocument to find the Version attribute, then deserializes it
 * again as PackageV1 or PackageV2 and maps the result through the injected mapper. Every save maps
 * to PackageV2, so a version 1 file becomes version 2 the next time it is saved. The Raw methods
 * skip versioning and mapping and serialize Package itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using JitCut.PackageXmlService.Interface;
using JitCut.PackageXmlService.Mapping;
using JitCut.PackageXmlService.Model;

namespace JitCut.PackageXmlService.Service {
	internal class PackageXmlService : IPackageXmlService {
		private readonly IPackageMapper _packageMapper;

		public PackageXmlService(IPackageMapper packageMapper) {
			_packageMapper = packageMapper;
		}

		/// <summary>
		/// After mapping, FilePath and FileName are overwritten from the XML path by swapping the
		/// ".package.xml" suffix for ".vhd". For example, "D:\\pk\\app.package.xml" gives FilePath
		/// "D:\\pk" and FileName "app.vhd". Without that suffix, FileName becomes the XML file's
		/// own name.
		/// </summary>
		private Package GetPackage<TSource>(string packageUri) {
			var serializer = new XmlSerializer(typeof(TSource));
			using(var reader = XmlReader.Create(packageUri)) {
				var packageFromXml = (TSource)serializer.Deserialize(reader);
				var package = _packageMapper.Map<TSource, Package>(packageFromXml);

				var tempVhdNameAndPath = Regex.Replace(packageUri, @"\.package\.xml$", ".vhd");
				var fileName = Path.GetFileName(tempVhdNameAndPath);
				var filePath = tempVhdNameAndPath.Substring(0, tempVhdNameAndPath.Length - fileName.Length).TrimEnd('\\');
				package.FilePath = filePath;
				package.FileName = fileName;

				return package;
			}
		}

		/// <summary>
		/// Mapped list items keep whatever FilePath and FileName the mapper produced, since no path
		/// fix-up happens here.
		/// </summary>
		private IEnumerable<Package> GetPackages<TSource>(string packagesUri) {
			var serializer = new XmlSerializer(typeof(List<TSource>));
			using(var reader = XmlReader.Create(packagesUri)) {
				var packagesFromXml = (List<TSource>)serializer.Deserialize(reader);
				return _packageMapper.Map<List<TSource>, List<Package>>(packagesFromXml);
			}
		}

		/// <summary>
		/// Takes the first Package element anywhere in the document, which for a list file is the
		/// first item. A missing element or attribute means version 1, and a non-numeric attribute
		/// makes Convert.ToInt32 throw FormatException.
		/// </summary>
		private static void DetermineVersion(string file, out int version) {
			version = 1;

			var doc = XDocument.Load(file);
			var xmlPackage = doc.Descendants("Package").FirstOrDefault();

			if(xmlPackage != null) {
				var xa = xmlPackage.Attributes("Version").FirstOrDefault();

				version = xa == null ? 1 : Convert.ToInt32(xa.Value);
			}
		}

		/// <summary>
		/// Returns null for a missing file and throws NotSupportedException for any version other
		/// than 1 or 2.
		/// </summary>
		public Package GetPackage(string packageUri) {
			if(!File.Exists(packageUri))
				return null;

			DetermineVersion(packageUri, out var version);

			switch(version) {
				case 1:
					return GetPackage<PackageV1>(packageUri);
				case 2:
					return GetPackage<PackageV2>(packageUri);
				default:
					throw new NotSupportedException("version " + version);
			}
		}

		/// <summary>
		/// Reads Package directly, with no version check or path fix-up, as the counterpart of
		/// SaveRaw.
		/// </summary>
		public Package GetRawPackage(string packageUri) {
			if(!File.Exists(packageUri))
				return null;

			return XmlSerialization.Get<Package>(packageUri);
		}

		/// <summary>
		/// Fields that Package holds but PackageV2 does not, such as UseCount, Disabled and most
		/// Temp state, depend on the mapper and are not guaranteed to be stored.
		/// </summary>
		public void Save(Package package, string packageUri) {
			var packageV2 = _packageMapper.Map<Package, PackageV2>(package);
			XmlSerialization.Save(packageV2, packageUri);
		}

		public void SaveRaw(Package package, string packageUri) {
			XmlSerialization.Save(package, packageUri);
		}

		public Packages GetPackages(string packgesUri) {
			if(!File.Exists(packgesUri))
				return null;

			DetermineVersion(packgesUri, out var version);

			switch(version) {
				case 1:
					return new Packages(GetPackages<PackageV1>(packgesUri));
				case 2:
					return new Packages(GetPackages<PackageV2>(packgesUri));

				default:
					throw new NotSupportedException("version " + version);
			}
		}

		/// <summary>
		/// The whole collection is mapped and written as a single version 2 list, replacing the
		/// file's contents.
		/// </summary>
		public void Save(Packages packages, string packgesUri) {
			var v2 = _packageMapper.Map<List<Package>, List<PackageV2>>(packages.ToList());

			XmlSerialization.Save(v2, packgesUri);
		}
	}
}
