namespace CbReg
{
    #region Enums
    // From the WDK 10 - Km/Nt/WdmDef.h

    public enum KEY_SET_INFORMATION_CLASS : uint
    {
        /// <summary>
        /// Members take implicit values from zero, so their order must match the system header;
        /// inserting or reordering shifts every later value.
        /// </summary>
        KeyWriteTimeInformation,
        KeyWow64FlagsInformation,
        KeyControlFlagsInformation,
        KeySetVirtualizationInformation,
        KeySetDebugInformation,
        KeySetHandleTagsInformation,
        MaxKeySetInfoClass  // MaxKeySetInfoClass should always be the last enum
    }

    /// <summary>
    /// The underlying type is uint to keep the same size as the system's enumeration when values
    /// are passed across.
    /// </summary>
    public enum KEY_VALUE_INFORMATION_CLASS : uint
    {
        KeyValueBasicInformation,
        KeyValueFullInformation,
        KeyValuePartialInformation,
        KeyValueFullInformationAlign64,
        KeyValuePartialInformationAlign64,
        /// <summary>
        /// Marks the count of valid classes, so any value at or above it is out of range.
        /// </summary>
        MaxKeyValueInfoClass  // MaxKeyValueInfoClass should always be the last enum
    }

    public enum KEY_INFORMATION_CLASS : uint
    {
        KeyBasicInformation,
        KeyNodeInformation,
        KeyFullInformation,
        KeyNameInformation,
        KeyCachedInformation,
        KeyFlagsInformation,
        KeyVirtualizationInformation,
        KeyHandleTagsInformation,
        MaxKeyInfoClass  // MaxKeyInfoClass should always be the last enum
    }
    #endregion Enums
}
