/*
 * Contract for converting an object of one type into another type.
 */
namespace JitCut.PackageXmlService.Mapping
{
    public interface IPackageMapper
    {
        TDestination Map<TSource, TDestination>(TSource source);
    }
}
