/*
 * Generic helpers that load or store any XmlSerializer-compatible object at a file path. They back
 * the Raw and versioned saves in PackageXmlService.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace JitCut.PackageXmlService.Service {
	public static class XmlSerialization {
		/// <summary>
		/// A missing file yields default(T), which is null for reference types instead of an
		/// exception.
		/// </summary>
		public static T Get<T>(string uri) {
			var obj = default(T);
			if(File.Exists(uri)) {
				var xmlSer = new XmlSerializer(typeof(T));
				using(var reader = XmlReader.Create(uri))
					obj = (T)xmlSer.Deserialize(reader);
			}

			return obj;
		}

		/// <summary>
		/// Passing null deletes any existing file rather than writing an empty document.
		/// </summary>
		public static void Save<T>(T obj, string uri) where T : class {
			if(obj == null) {
				if(File.Exists(uri))
					File.Delete(uri);

				return;
			}

			var xmlSerializer = new XmlSerializer(typeof(T));
			using(var xmlTextWriter = new XmlTextWriter(uri, Encoding.Default)) {
				xmlTextWriter.Formatting = Formatting.Indented;
				xmlSerializer.Serialize(xmlTextWriter, obj);
			}
		}
	}
}
