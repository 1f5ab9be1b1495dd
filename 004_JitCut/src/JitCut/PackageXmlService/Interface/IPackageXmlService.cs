/*
 * Contract for reading and saving one Package or a Packages collection at a URI, with separate raw
 * read and save methods.
 */
using JitCut.PackageXmlService.Model;

namespace JitCut.PackageXmlService.Interface
{
    public interface IPackageXmlService
    {
        Package GetPackage(string packageUri);

        void Save(Package package, string packageUri);

        Packages GetPackages(string packgesUri);
        void Save(Packages packages, string packgesUri);
        Package GetRawPackage(string packageUri);
        void SaveRaw(Package package, string packageUri);
    }
}
