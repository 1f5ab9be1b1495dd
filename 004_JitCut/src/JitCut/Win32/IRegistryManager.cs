/*
 * Contract for registry access by key path: checking for, reading and listing values and subkeys,
 * writing, creating and deleting them, plus two string conversion helpers. Each registry member
 * takes a RegistryView defaulting to RegistryView.Default, which follows the calling process's
 * bitness, so callers pass Registry32 or Registry64 only to reach the other view.
 */
using Microsoft.Win32;

namespace JitCut.Win32
{
    public interface IRegistryManager
    {
        #region Reading
        bool HasValue(string keyName, string valueName, RegistryView registryView = RegistryView.Default);
        string GetValue(string keyName, string valueName, RegistryView registryView = RegistryView.Default);
        string[] GetValueNames(string keyName, RegistryView registryView = RegistryView.Default);
        string[] GetSubKeys(string keyName, RegistryView registryView = RegistryView.Default);
        #endregion

        #region Writing
        /// <summary>
        /// RegistryValueKind sets how value is stored, such as String, DWord or Binary; SetRegValue
        /// declares the same parameters.
        /// </summary>
        void SetValue(string keyName, string valueName, object value, RegistryValueKind valueKind,
            RegistryView registryView = RegistryView.Default);

        void DeleteValue(string keyName, string valueName, RegistryView registryView = RegistryView.Default);
        void CreateSubKey(string keyName, RegistryView registryView = RegistryView.Default);
        void DeleteSubKeyTree(string keyName, RegistryView registryView = RegistryView.Default);
        bool HasKey(string keyName, RegistryView registryView = RegistryView.Default);
        void SetRegValue(string keyName, string valueName, object value, RegistryValueKind valueKind, RegistryView registryView = RegistryView.Default);

        byte[] StringToByteArray(string hex);
        string ConvertStringToHex(string asciiString);
        #endregion
    }
}
