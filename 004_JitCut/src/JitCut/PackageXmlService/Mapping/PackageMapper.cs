/*
 * Converts package descriptions between the internal Package model, two stored forms (PackageV1
 * and PackageV2), two shortcut types and the API-facing JitCutModel, using the static AutoMapper
 * configuration. The static constructor registers every type pair once, and Map then forwards any
 * requested pair to that shared configuration. Because the maps live in global AutoMapper state,
 * other code using the static Mapper sees them too. The JitCutModel map also works out a per-VHD
 * mount folder from a hash of the VHD path, and rewrites each shortcut's icon path to point beside
 * the VHD.
 */
#region

using System;
using System.IO;
using AutoMapper;
using JitCut.Api;
using JitCut.Common;
using JitCut.Crypto;
using JitCut.PackageXmlService.Model;

#endregion

namespace JitCut.PackageXmlService.Mapping
{
    /// <summary>
    ///   Mapper of XmlPackage to Package
    /// </summary>
    internal class PackageMapper : IPackageMapper
    {
        /// <summary>
        /// Base folder for the VhdMountDir value built in the JitCutModel map below; a hash of the
        /// VHD's full path is appended to it.
        /// </summary>
        private const string vhdMountDir = @"c:\FADIA-T\VHDM";
        private const string vhdMountWriteDir = @"c:\FADIA-T\VHDW";
        /// <summary>
        /// The runtime runs a static constructor once, before the first instance is created, so
        /// every map is registered before any instance can call Map.
        /// </summary>
        static PackageMapper()
        {
            // PackageV1 uses Vhd-prefixed and Temp-prefixed names for the same data, so each
            // member is paired by hand. PackageType comes from the BasicPackageCreationMode flag:
            // true gives Vhd and false gives Appv. No source is configured here for the flex disk,
            // metadata, dependency, link or disk/mount model members that the V2 map carries.
            AutoMapper.Mapper.CreateMap<PackageV1, Package>()
                         .ForMember(d => d.Id, m => m.MapFrom(s => s.Id))
                         .ForMember(d => d.Uuid, m => m.MapFrom(s => s.Uuid))
                         .ForMember(d => d.DisplayName, m => m.MapFrom(s => s.Name))
                         .ForMember(d => d.PackageType, m => m.MapFrom(s => s.BasicPackageCreationMode ? PackageType.Vhd : PackageType.Appv))
                         .ForMember(d => d.History, m => m.MapFrom(s => s.History))
                         .ForMember(d => d.Installers, m => m.MapFrom(s => s.InstallerNamesAndPaths))
                         .ForMember(d => d.FilePath, m => m.MapFrom(s => s.VhdPath))
                         .ForMember(d => d.FileName, m => m.MapFrom(s => s.VhdName))
                         .ForMember(d => d.Compression, m => m.MapFrom(s => s.VhdCompression))
                         .ForMember(d => d.VirtualDiskType, m => m.MapFrom(s => s.VhdFormat))
                         .ForMember(d => d.SizeInGb, m => m.MapFrom(s => s.VhdSizeInGb))
                         .ForMember(d => d.ActualSizeInBytes, m => m.MapFrom(s => s.SizeOfPackageInBytes))
                         .ForMember(d => d.Icon, m => m.MapFrom(s => s.IconBitmapAsBytes))
                         .ForMember(d => d.DateCreated, m => m.MapFrom(s => s.DateCreated))
                         .ForMember(d => d.DateModified, m => m.MapFrom(s => s.DateModified))
                         .ForMember(d => d.MountPath, m => m.MapFrom(s => s.TempVhdMountPath))
                         .ForMember(d => d.IsChildMount, m => m.MapFrom(s => s.TempIsChildMount));
            // This is the inverse of the V1 map. BasicPackageCreationMode is true only when
            // PackageType is Vhd, so any other package type is written as false and reads back as
            // Appv.
            AutoMapper.Mapper.CreateMap<Package, PackageV1>()
                         .ForMember(d => d.Id, m => m.MapFrom(s => s.Id))
                         .ForMember(d => d.Uuid, m => m.MapFrom(s => s.Uuid))
                         .ForMember(d => d.Name, m => m.MapFrom(s => s.DisplayName))
                         .ForMember(d => d.BasicPackageCreationMode, m => m.MapFrom(s => s.PackageType == PackageType.Vhd))
                         .ForMember(d => d.History, m => m.MapFrom(s => s.History))
                         .ForMember(d => d.InstallerNamesAndPaths, m => m.MapFrom(s => s.Installers))
                         .ForMember(d => d.VhdPath, m => m.MapFrom(s => s.FilePath))
                         .ForMember(d => d.VhdName, m => m.MapFrom(s => s.FileName))
                         .ForMember(d => d.VhdCompression, m => m.MapFrom(s => s.Compression))
                         .ForMember(d => d.VhdFormat, m => m.MapFrom(s => s.VirtualDiskType))
                         .ForMember(d => d.VhdSizeInGb, m => m.MapFrom(s => s.SizeInGb))
                         .ForMember(d => d.SizeOfPackageInBytes, m => m.MapFrom(s => s.ActualSizeInBytes))
                         .ForMember(d => d.IconBitmapAsBytes, m => m.MapFrom(s => s.Icon))
                         .ForMember(d => d.DateCreated, m => m.MapFrom(s => s.DateCreated))
                         .ForMember(d => d.DateModified, m => m.MapFrom(s => s.DateModified))
                         .ForMember(d => d.TempVhdMountPath, m => m.MapFrom(s => s.MountPath))
                         .ForMember(d => d.TempIsChildMount, m => m.MapFrom(s => s.IsChildMount));
            // PackageV2 uses the same member names as Package and carries the extra members that
            // V1 lacks, including Links and the Temp disk and mount model ids. Where the element
            // types of Links differ between the two classes, AutoMapper converts each element with
            // the Link maps registered below.
            AutoMapper.Mapper.CreateMap<PackageV2, Package>()
                         .ForMember(d => d.Id, m => m.MapFrom(s => s.Id))
                         .ForMember(d => d.Uuid, m => m.MapFrom(s => s.Uuid))
                         .ForMember(d => d.DisplayName, m => m.MapFrom(s => s.DisplayName))
                         .ForMember(d => d.PackageType, m => m.MapFrom(s => s.PackageType))
                         .ForMember(d => d.History, m => m.MapFrom(s => s.History))
                         .ForMember(d => d.Installers, m => m.MapFrom(s => s.Installers))
                         .ForMember(d => d.FilePath, m => m.MapFrom(s => s.FilePath))
                         .ForMember(d => d.FileName, m => m.MapFrom(s => s.FileName))
                         .ForMember(d => d.Compression, m => m.MapFrom(s => s.Compression))
                         .ForMember(d => d.VirtualDiskType, m => m.MapFrom(s => s.VirtualDiskType))
                         .ForMember(d => d.SizeInGb, m => m.MapFrom(s => s.SizeInGb))
                         .ForMember(d => d.ActualSizeInBytes, m => m.MapFrom(s => s.ActualSizeInBytes))
                         .ForMember(d => d.Icon, m => m.MapFrom(s => s.Icon))
                         .ForMember(d => d.DateCreated, m => m.MapFrom(s => s.DateCreated))
                         .ForMember(d => d.DateModified, m => m.MapFrom(s => s.DateModified))
                         .ForMember(d => d.MountPath, m => m.MapFrom(s => s.MountPath))
                         .ForMember(d => d.IsChildMount, m => m.MapFrom(s => s.IsChildMount))
                         .ForMember(d => d.FlexDiskId, m => m.MapFrom(s => s.FlexDiskId))
                         .ForMember(d => d.CapMetadataId, m => m.MapFrom(s => s.CapMetadataId))
                         .ForMember(d => d.DependencyIdList, m => m.MapFrom(s => s.DependencyIdList))
                         .ForMember(d => d.DependencyNameList, m => m.MapFrom(s => s.DependencyNameList))
                         .ForMember(d => d.Links, m => m.MapFrom(s => s.Links))
                         .ForMember(d => d.TempDiskModelId, m => m.MapFrom(s => s.TempDiskModelId))
                         .ForMember(d => d.TempMountModelId, m => m.MapFrom(s => s.TempMountModelId));
            // This is the exact mirror of the V2-to-Package map, over the same member set, so a
            // Package-to-V2-to-Package round trip carries every listed member unchanged.
            AutoMapper.Mapper.CreateMap<Package, PackageV2>()
                         .ForMember(d => d.Id, m => m.MapFrom(s => s.Id))
                         .ForMember(d => d.Uuid, m => m.MapFrom(s => s.Uuid))
                         .ForMember(d => d.DisplayName, m => m.MapFrom(s => s.DisplayName))
                         .ForMember(d => d.PackageType, m => m.MapFrom(s => s.PackageType))
                         .ForMember(d => d.History, m => m.MapFrom(s => s.History))
                         .ForMember(d => d.Installers, m => m.MapFrom(s => s.Installers))
                         .ForMember(d => d.FilePath, m => m.MapFrom(s => s.FilePath))
                         .ForMember(d => d.FileName, m => m.MapFrom(s => s.FileName))
                         .ForMember(d => d.Compression, m => m.MapFrom(s => s.Compression))
                         .ForMember(d => d.VirtualDiskType, m => m.MapFrom(s => s.VirtualDiskType))
                         .ForMember(d => d.SizeInGb, m => m.MapFrom(s => s.SizeInGb))
                         .ForMember(d => d.ActualSizeInBytes, m => m.MapFrom(s => s.ActualSizeInBytes))
                         .ForMember(d => d.Icon, m => m.MapFrom(s => s.Icon))
                         .ForMember(d => d.DateCreated, m => m.MapFrom(s => s.DateCreated))
                         .ForMember(d => d.DateModified, m => m.MapFrom(s => s.DateModified))
                         .ForMember(d => d.MountPath, m => m.MapFrom(s => s.MountPath))
                         .ForMember(d => d.IsChildMount, m => m.MapFrom(s => s.IsChildMount))
                         .ForMember(d => d.FlexDiskId, m => m.MapFrom(s => s.FlexDiskId))
                         .ForMember(d => d.CapMetadataId, m => m.MapFrom(s => s.CapMetadataId))
                         .ForMember(d => d.DependencyIdList, m => m.MapFrom(s => s.DependencyIdList))
                         .ForMember(d => d.DependencyNameList, m => m.MapFrom(s => s.DependencyNameList))
                         .ForMember(d => d.Links, m => m.MapFrom(s => s.Links))
                         .ForMember(d => d.TempDiskModelId, m => m.MapFrom(s => s.TempDiskModelId))
                         .ForMember(d => d.TempMountModelId, m => m.MapFrom(s => s.TempMountModelId));
            // Copies the nine shortcut members one by one between the package's nested Link type
            // and the model Link type. Member names are identical on both sides.
            AutoMapper.Mapper.CreateMap<Package.Link, Model.Link>()
                         .ForMember(d => d.Location, m => m.MapFrom(s => s.Location))
                         .ForMember(d => d.IconIndex, m => m.MapFrom(s => s.IconIndex))
                         .ForMember(d => d.IconLocation, m => m.MapFrom(s => s.IconLocation))
                         .ForMember(d => d.Arguments, m => m.MapFrom(s => s.Arguments))
                         .ForMember(d => d.Description, m => m.MapFrom(s => s.Description))
                         .ForMember(d => d.Hotkey, m => m.MapFrom(s => s.Hotkey))
                         .ForMember(d => d.Target, m => m.MapFrom(s => s.Target))
                         .ForMember(d => d.ShowCommand, m => m.MapFrom(s => s.ShowCommand))
                         .ForMember(d => d.WorkingDirectory, m => m.MapFrom(s => s.WorkingDirectory));
            // Reverse of the previous map, over the same nine members, so links survive being
            // stored and read back.
            AutoMapper.Mapper.CreateMap<Model.Link, Package.Link>()
                         .ForMember(d => d.Location, m => m.MapFrom(s => s.Location))
                         .ForMember(d => d.IconIndex, m => m.MapFrom(s => s.IconIndex))
                         .ForMember(d => d.IconLocation, m => m.MapFrom(s => s.IconLocation))
                         .ForMember(d => d.Arguments, m => m.MapFrom(s => s.Arguments))
                         .ForMember(d => d.Description, m => m.MapFrom(s => s.Description))
                         .ForMember(d => d.Hotkey, m => m.MapFrom(s => s.Hotkey))
                         .ForMember(d => d.Target, m => m.MapFrom(s => s.Target))
                         .ForMember(d => d.ShowCommand, m => m.MapFrom(s => s.ShowCommand))
                         .ForMember(d => d.WorkingDirectory, m => m.MapFrom(s => s.WorkingDirectory));
            // Only Location is renamed, to ShortcutLocation; the other members are left to
            // AutoMapper's match-by-name rule. ReverseMap also registers the
            // ShortCutInfo-to-Package.Link direction with the same rename.
            AutoMapper.Mapper.CreateMap<Package.Link, ShortCutInfo>()
                         .ForMember(d => d.ShortcutLocation, m => m.MapFrom(l => l.Location))
                         .ReverseMap();
            // This single HashManager is captured by the VhdMountDir resolver below, so every
            // later JitCutModel map hashes through the instance obtained here.
            var hm = HashManager.Get();
            // Id gets a fresh Guid on every map, so mapping the same package twice yields models
            // with different Ids. VhdPath comes from FileNameAndPath. Shortcuts are built from
            // Links through the Package.Link-to-ShortCutInfo map.
            AutoMapper.Mapper.CreateMap<Package, Api.JitCutModel>()
                         .ForMember(d => d.Id, m => m.MapFrom(p => Guid.NewGuid().ToString()))
                         .ForMember(d => d.VhdPath, m => m.MapFrom(p => p.FileNameAndPath))
                         .ForMember(d => d.Shortcuts, m => m.MapFrom(p => p.Links))
                         .ForMember(d => d.VhdMountDir,
                                    m =>
                                    m.ResolveUsing(
                                                   src =>
                                                   {
                                                       // The mount folder is keyed on the VHD's folder and
                                                       // file name, not on the package id. For example,
                                                       // FilePath "D:\pkgs" with FileName "app.vhd" hashes
                                                       // the string "D:\pkgs\app.vhd", giving
                                                       // c:\FADIA-T\VHDM\ followed by that hash.
                                                       var fileNameAndPath = Path.Combine(src.FilePath, src.FileName);
                                                       var hash = hm.HashString(fileNameAndPath);
                                                       return Path.Combine(vhdMountDir, hash);
                                                   }))
                         .AfterMap((package, model) => model.Shortcuts.Each(info =>
                                                                            {
                                                                                // AfterMap runs once the member maps have filled
                                                                                // Shortcuts. It overwrites every shortcut's
                                                                                // IconLocation with an .ico file named after the VHD
                                                                                // and kept in the VHD's folder, replacing whatever
                                                                                // value was copied from the link. For example,
                                                                                // FilePath "D:\pkgs" and FileNameMinusExtention
                                                                                // "app" give "D:\pkgs\app.ico".
                                                                                info.IconLocation = Path.Combine(package.FilePath,
                                                                                                                 package.FileNameMinusExtention +
                                                                                                                 ".ico");
                                                                            }));
        }

        /// <summary>
        ///   Map XmlPackage to Package
        /// </summary>
        /// <typeparam name="TSource">The XmlPackage</typeparam>
        /// <typeparam name="TDestination">The internal package</typeparam>
        /// <param name="source">XmlPackage to be mapped</param>
        /// <returns>Package mapped from XmlPackage</returns>
        public TDestination Map<TSource, TDestination>(TSource source)
        {
            // Forwards to the static AutoMapper configuration. The pair must already be registered
            // there, and the pairs set up in the static constructor are always in place by the
            // time an instance exists. A pair with no registered map fails at this call.
            return AutoMapper.Mapper.Map<TSource, TDestination>(source);
        }
    }
}
