/*
 * Declares the handler signatures that CallbackRegistry stores and the plain structs that carry
 * key and value information to them. Pre handlers all take a ref StopFiltering, and most also take
 * ref flags such as CallPostCallback and Processed. Post handlers, except the close one, receive
 * the operation's Result along with a ref StopFiltering. Only the pre-create and pre-open handlers
 * take UserContext by ref; every other handler receives it by value.
 */
using System;
using System.Runtime.InteropServices;

namespace CbReg
{
    /// <summary>
    /// Stands apart from the Pre/Post pairs: it gets the SafeHandle and its context by value along
    /// with an Error code and has nothing to hand back.
    /// </summary>
    public delegate void CbRegCloseKeyHandleEvent(CallbackRegistry Sender, object UserContext, System.Runtime.InteropServices.SafeHandle KeyHandle, object KeyHandleContext, uint Error);

    /// <summary>
    /// The time is carried as a DateTime and the name as a managed string, so no separate length
    /// field is needed.
    /// </summary>
    public struct CbRegKeyBasicInformation
    {
        public DateTime LastWriteTime;
        public string  Name;
    }

    /// <summary>
    /// Holds only counts and maximum lengths; NameLength reports the name's length because the name
    /// itself is not carried.
    /// </summary>
    public struct CbRegKeyCachedInformation
    {
        public DateTime LastWriteTime;
        public uint SubKeys;
        public uint MaxNameLen;
        public uint Values;
        public uint MaxValueNameLen;
        public uint MaxValueDataLen;
        public uint NameLength;
    }

    /// <summary>
    /// Like the cached form, but carries MaxClassLen and the class string instead of NameLength.
    /// </summary>
    public struct CbRegKeyFullInformation
    {
        public DateTime LastWriteTime;
        public uint SubKeys;
        public uint MaxNameLen;
        public uint MaxClassLen;
        public uint Values;
        public uint MaxValueNameLen;
        public uint MaxValueDataLen;
        public string Class;
    }

    public struct CbRegKeyNameInformation
    {
        public string Name;
    }

    public struct CbRegKeyNodeInformation
    {
        public DateTime LastWriteTime;
        public string Class;
        public string Name;
    }

    public struct CbRegKeyValueBasicInformation
    {
        public VALUE_DATA_TYPE Type;
        public string Name;
    }

    /// <summary>
    /// Type tells how to read Data, which is typed as object so a single field can hold any kind of
    /// value.
    /// </summary>
    public struct CbRegKeyValueFullInformation
    {
        public VALUE_DATA_TYPE Type;
        public string Name;
        public object Data;
    }

    public struct CbRegKeyValuePartialInformation
    {
        public VALUE_DATA_TYPE Type;
        public object Data;
    }

    /// <summary>
    /// Each flag is a separate bool rather than a bit in a packed field.
    /// </summary>
    public struct CbRegKeyVirtualizationInformation
    {
        public bool VirtualizationCandidate;
        public bool VirtualizationEnabled;
        public bool VirtualTarget;
        public bool VirtualStore;
        public bool VirtualSource;
    }

    public struct CbRegKeyWriteTimeInformation
    {
        public DateTime LastWriteTime;
    }

    /// <summary>
    /// The same Type and Data pair as CbRegKeyValuePartialInformation, with no name.
    /// </summary>
    public struct CbRegMultipleValueEntry
    {
        public VALUE_DATA_TYPE Type;
        public object Data;
    }

    public delegate void CbRegPostCloseKeyEvent(CallbackRegistry Sender, object UserContext);

    /// <summary>
    /// Receives the Result and can still replace KeyHandle, KeyHandleContext and GrantedAccess
    /// through ref parameters.
    /// </summary>
    public delegate void CbRegPostCreateKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref System.Runtime.InteropServices.SafeHandle KeyHandle, ref object KeyHandleContext, ref ACCESS_MASK GrantedAccess, ref bool StopFiltering);

    public delegate void CbRegPostDeleteKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref bool Processed, ref bool StopFiltering);

    public delegate void CbRegPostDeleteValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref bool Processed, ref bool StopFiltering);

    /// <summary>
    /// Index picks the subkey, and KeyInformationClass selects the layout held in KeyInformation.
    /// </summary>
    public delegate void CbRegPostEnumerateKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, uint Index, KEY_INFORMATION_CLASS KeyInformationClass, CbRegInformation KeyInformation, ref bool StopFiltering);

    public delegate void CbRegPostEnumerateValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, uint Index, KEY_VALUE_INFORMATION_CLASS KeyValueInformationClass, CbRegInformation KeyValueInformation, ref bool StopFiltering);

    public delegate void CbRegPostOpenKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref System.Runtime.InteropServices.SafeHandle KeyHandle, ref object KeyHandleContext, ref ACCESS_MASK GrantedAccess, ref bool StopFiltering);

    public delegate void CbRegPostQueryKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, KEY_INFORMATION_CLASS KeyInformationClass, CbRegInformation KeyInformation, ref bool StopFiltering);

    /// <summary>
    /// RequestRequiredLength is marshalled as a one-byte bool; EntryCount and ValueNames describe
    /// the values that were queried.
    /// </summary>
    public delegate void CbRegPostQueryMultipleValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, uint EntryCount, [MarshalAs(UnmanagedType.U1)] bool RequestRequiredLength, string[] ValueNames, CbRegInformation ValueData, ref bool StopFiltering);

    public delegate void CbRegPostQueryValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, string ValueName, KEY_VALUE_INFORMATION_CLASS KeyValueInformationClass, CbRegInformation KeyInformation, ref bool StopFiltering);

    public delegate void CbRegPostRenameKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref bool Processed, ref bool StopFiltering);

    public delegate void CbRegPostSetInformationKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref bool Processed, ref bool StopFiltering);

    public delegate void CbRegPostSetValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Result, ref bool Processed, ref bool StopFiltering);

    public delegate void CbRegPreCloseKeyEvent(CallbackRegistry Sender, object UserContext, ref bool StopFiltering);

    /// <summary>
    /// Gets the full key path and the requested access, and can supply the key handle, its context
    /// and the granted access through ref parameters.
    /// </summary>
    public delegate void CbRegPreCreateKeyEvent(CallbackRegistry Sender, string FullName, ACCESS_MASK DesiredAccess, ref System.Runtime.InteropServices.SafeHandle KeyHandle, ref object KeyHandleContext, ref ACCESS_MASK GrantedAccess, ref object UserContext, ref bool StopFiltering);

    public delegate void CbRegPreDeleteKeyEvent(CallbackRegistry Sender, object UserContext, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreDeleteValueKeyEvent(CallbackRegistry Sender, object UserContext, string ValueName, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreEnumerateKeyEvent(CallbackRegistry Sender, object UserContext, uint Index, KEY_INFORMATION_CLASS KeyInformationClass, CbRegInformation KeyInformation, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreEnumerateValueKeyEvent(CallbackRegistry Sender, object UserContext, uint Index, KEY_VALUE_INFORMATION_CLASS KeyValueInformationClass, CbRegInformation KeyValueInformation, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreOpenKeyEvent(CallbackRegistry Sender, string FullName, ACCESS_MASK DesiredAccess, ref System.Runtime.InteropServices.SafeHandle KeyHandle, ref object KeyHandleContext, ref ACCESS_MASK GrantedAccess, ref object UserContext, ref bool StopFiltering);

    public delegate void CbRegPreQueryKeyEvent(CallbackRegistry Sender, object UserContext, KEY_INFORMATION_CLASS KeyInformationClass, CbRegInformation KeyInformation, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreQueryMultipleValueKeyEvent(CallbackRegistry Sender, object UserContext, uint EntryCount, [MarshalAs(UnmanagedType.U1)] bool RequestRequiredLength, string[] ValueNames, CbRegInformation ValueData, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreQueryValueKeyEvent(CallbackRegistry Sender, object UserContext, string ValueName, KEY_VALUE_INFORMATION_CLASS KeyValueInformationClass, CbRegInformation KeyValueInformation, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreRenameKeyEvent(CallbackRegistry Sender, object UserContext, string NewName, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);

    public delegate void CbRegPreSetInformationKeyEvent(CallbackRegistry Sender, object UserContext, KEY_SET_INFORMATION_CLASS KeySetInformationClass, CbRegInformation KeyInformation, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);

    /// <summary>
    /// The data being written arrives in ValueData as a CbRegInformation, next to the value name.
    /// </summary>
    public delegate void CbRegPreSetValueKeyEvent(CallbackRegistry Sender, object UserContext, string ValueName, CbRegInformation ValueData, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);
}
