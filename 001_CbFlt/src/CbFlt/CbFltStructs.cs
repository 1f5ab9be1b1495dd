/*
 * Declares the interop types for a callback filter: an 8-byte integer union, bit-flag enumerations
 * that pick which operations raise events, a mount-event setting, a driver-state enumeration and
 * the delegate signatures for events whose sender is a CallbackFilter. Delegates in the
 * notification region mostly receive request details by value with a Status. Those in the callback
 * region mostly take ref parameters that the handler can overwrite. Those in the post region get
 * the final Status and usually a UserContext by ref.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace CbFlt
{
    #region LargeIntegers
    /// <summary>
    /// Overlays one 64-bit value with its two 32-bit halves: QuadPart and LowPart share offset 0
    /// and HighPart sits at offset 4, so the struct is 8 bytes and writing one view changes the
    /// others.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,
    Pack = 8)]
    public struct CBFLT_LARGE_INTEGER
    {
        [FieldOffset(0)]
        public uint LowPart;    // maps to u.LowPart
        [FieldOffset(4)]
        public int HighPart;    // maps to u.HighPart

        /// <summary>
        /// On a little-endian host, QuadPart 0x0000000100000002 reads back as LowPart 2 and
        /// HighPart 1; because HighPart is signed, a negative QuadPart gives a negative HighPart.
        /// </summary>
        [FieldOffset(0)]
        public Int64 QuadPart;
    };
    #endregion
    #region Flags
    /// <summary>
    /// With no explicit values, LegacyMode is 0 and MiniFilterMode is 1, so an unset field of this
    /// type reads as LegacyMode.
    /// </summary>
    public enum CbFltFilterMode
    {
        LegacyMode,
        MiniFilterMode,
    };

    /// <summary>
    /// Each access flag is a separate bit, so flags combine with | and are tested with &amp;; for
    /// example, ReadOnly | DeleteProtect is 5.
    /// </summary>
    public enum CbFltAccessFlags
    {
        ReadOnly = 0x00000001,
        WriteOnly = 0x00000002,
        DeleteProtect = 0x00000004,
        /// <summary>
        /// 0xFFFFFFFF is above int.MaxValue, so it needs an unchecked cast; the stored value is -1,
        /// with every bit set.
        /// </summary>
        ClearAccessFlags = unchecked((int)0xFFFFFFFF),
    };
    /// <summary>
    /// The notify flags sit in the low 16 bits and most callback flags in the high 16, and all
    /// values are distinct bits, so any set of them can be OR-ed into one int.
    /// </summary>
    public enum CbFltCallbackFlags
    {
        ReadNotify = 0x00000001,
        WriteNotify = 0x00000002,
        CreateNotify = 0x00000004,
        RenameNotify = 0x00000008,
        SetSizesNotify = 0x00000010,
        DeleteNotify = 0x00000020,
        SetBasicInfoNotify = 0x00000040,
        EnumerateDirectoryNotify = 0x00000080,
        OpenNotify = 0x00000100,
        CloseNotify = 0x00000200,
        SetSecurityNotify = 0x00000400,
        GetSizesNotify = 0x00000800,
        UserFsRequestNotify = 0x00002000,
        DeviceAddedNotify = 0x00004000,

        ReadCallback = 0x00010000,
        WriteCallback = 0x00020000,
        CreateCallback = 0x00040000,
        RenameCallback = 0x00080000,
        SetSizesCallback = 0x00100000,
        DeleteCallback = 0x00200000,
        SetBasicInfoCallback = 0x00400000,
        EnumerateDirectoryCallback = 0x00800000,
        OpenCallback = 0x01000000,
        CloseCallback = 0x02000000,
        SetSecurityCallback = 0x04000000,
        PostReadCallback = 0x08000000,
        UserFsRequestCallback = 0x10000000,
        PostWriteCallback = 0x20000000,
        ReparseFileNameCallback = 0x40000000,
        /// <summary>
        /// 0x80000000 does not fit a signed int, so it is cast unchecked and stored as
        /// int.MinValue, which is only the sign bit.
        /// </summary>
        GetSizesCallback = unchecked((int)0x80000000),
        /// <summary>
        /// These two callback flags use bits 0x1000 and 0x8000 in the low half; no notify flag
        /// above uses those bits, so they do not collide.
        /// </summary>
        ReparseTagCallback = 0x00001000,
        DeviceAddedCallback = 0x00008000,

        /// <summary>
        /// The same unchecked -1 as ClearAccessFlags, covering all 32 bits, including every notify
        /// and callback flag.
        /// </summary>
        ClearCallbackFlags = unchecked((int)0xffffffff),
    }
    public enum CbFltMountEvent
    {
        mntIgnore = 0,
        mntMountNotify = 1,
        mntMountCallback = 2,
        /// <summary>
        /// Combining the two bit values gives 1 | 2 = 3.
        /// </summary>
        mntMountBoth = mntMountNotify | mntMountCallback
    }
    #endregion
    #region Events
    #region NotificationEvents
    /// <summary>
    /// In this region only UserContext in the delete-virtual-file delegate and the three times in
    /// the set-attributes delegate are ref; nothing else a handler assigns reaches the caller.
    /// </summary>
    public delegate void CbFltCreateFileEventN(CallbackFilter Sender, string FileName, uint DesiredAccess, uint FileAttributes, ushort ShareMode, uint CreateOptions, ushort CreateDisposition, Int32 Status);
    public delegate void CbFltDeleteVirtualFileEvent(CallbackFilter Sender, string FileName, ref IntPtr UserContext);
    public delegate void CbFltEnumerateDirectoryEventN(CallbackFilter Sender, string DirectoryName, string FileName, DateTime CreationTime, DateTime LastAccessTime, DateTime LastWriteTime, Int64 EndOfFile, Int64 AllocationSize, Int64 FileId, uint FileAttributes, Int32 Status);
    public delegate void CbFltGetFileSizesEventN(CallbackFilter Sender, string FileName, Int64 EndOfFile, Int64 AllocationSize, Int32 Status);
    public delegate void CbFltReadFileEventN(CallbackFilter Sender, string FileName, Int64 Position, Int32 BytesToRead, Int32 Status);
    public delegate void CbFltOpenFileEventN(CallbackFilter Sender, string FileName, uint DesiredAccess, uint FileAttributes, UInt16 ShareMode, uint CreateOptions, ushort CreateDisposition, Int32 Status);
    public delegate void CbFltCloseFileEventN(CallbackFilter Sender, string FileName);
    public delegate void CbFltCanFileBeDeletedEventN(CallbackFilter Sender, string FileName, Int32 Status);
    public delegate void CbFltRenameOrMoveFileEventN(CallbackFilter Sender, string FileName, string NewFileName, Int32 Status);
    public delegate void CbFltSetAllocationSizeEventN(CallbackFilter Sender, string FileName, Int64 AllocationSize, Int32 Status);
    public delegate void CbFltSetEndOfFileEventN(CallbackFilter Sender, string FileName, Int64 EndOfFile, Int32 Status);
    public delegate void CbFltCloseEnumerationEvent(CallbackFilter Sender, string DirectoryName, IntPtr EnumerationContext);
    public delegate void CbFltSetFileAttributesEventN(CallbackFilter Sender, string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, int FileAttributes, int Status);
    public delegate void CbFltSetFileSecurityEventN(CallbackFilter Sender, string FileName, uint SecurityInformation, IntPtr SecurityDescriptor, uint Length, Int32 Status);
    public delegate void CbFltUserFsRequestEventN(CallbackFilter Sender, string FileName, uint UserFsControlCode, IntPtr Buffer, uint BufferLength);
    public delegate void CbFltWriteFileEventN(CallbackFilter Sender, string FileName, Int64 Position, Int32 BytesToWrite, Int32 Status);
    #endregion
    #region CallbackEvents
    /// <summary>
    /// A handler can read and overwrite each ref parameter, and the caller sees the new values
    /// after it returns; most of these delegates also carry ProcessRequest by ref.
    /// </summary>
    public delegate void CbFltCreateFileEventC(CallbackFilter Sender, string FileName, ref uint DesiredAccess, ref uint FileAttributes, ref UInt16 ShareMode, ref uint CreateOptions, ref ushort CreateDisposition, ref bool VirtualFile, ref bool ProcessRequest);
    public delegate void CbFltEnumerateDirectoryEventC(CallbackFilter Sender, string DirectoryName, string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref Int64 EndOfFile, ref Int64 AllocationSize, ref Int64 FileId, ref uint FileAttributes, Int32 Status, ref IntPtr UserContext, ref IntPtr EnumerationContext, ref bool FileFound);
    /// <summary>
    /// MarshalAs U1 makes Cached a one-byte boolean when the delegate crosses to or from native
    /// code, instead of the default four-byte BOOL.
    /// </summary>
    public delegate void CbFltReadFileEventC(CallbackFilter Sender, string FileName, ref Int64 Position, Byte[] Buffer, ref Int32 BytesToRead, [MarshalAs(UnmanagedType.U1)]bool Cached, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltOpenFileEventC(CallbackFilter Sender, string FileName, ref uint DesiredAccess, ref uint FileAttributes, ref UInt16 ShareMode, ref uint CreateOptions, ref ushort CreateDisposition, ref bool VirtualFile, ref bool ProcessRequest);
    public delegate void CbFltCloseFileEventC(CallbackFilter Sender, string FileName, ref IntPtr UserContext);
    public delegate void CbFltCanFileBeDeletedEventC(CallbackFilter Sender, string FileName, ref bool DeleteFile, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltRenameOrMoveFileEventC(CallbackFilter Sender, string FileName, string NewFileName, ref bool ReplaceIfExists, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltSetAllocationSizeEventC(CallbackFilter Sender, string FileName, ref Int64 AllocationSize, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltSetEndOfFileEventC(CallbackFilter Sender, string FileName, ref Int64 EndOfFile, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltSetFileAttributesEventC(CallbackFilter Sender, string FileName, ref DateTime CreationTime, ref DateTime LastAccessTime, ref DateTime LastWriteTime, ref int FileAttributes, ref IntPtr UserContext, ref bool ProcessRequest);
    public delegate void CbFltSetFileSecurityEventC(CallbackFilter Sender, string FileName, uint SecurityInformation, IntPtr SecurityDescriptor, uint Length, ref bool ProcessRequest);
    public delegate void CbFltUserFsRequestEventC(CallbackFilter Sender, string FileName, uint UserFsControlCode, IntPtr Buffer, uint BufferLength, ref bool ProcessRequest);
    public delegate void CbFltWriteFileEventC(CallbackFilter Sender, string FileName, ref Int64 Position, Byte[] Buffer, ref Int32 BytesToWrite, [MarshalAs(UnmanagedType.U1)]bool Cached, ref IntPtr UserContext, ref bool ProcessRequest);
    #endregion
    #region PostEvents
    /// <summary>
    /// Post delegates take the request values and Status by value; the get-sizes delegate also
    /// takes both sizes by ref, and the user-fs-request delegate has no UserContext.
    /// </summary>
    public delegate void CbFltPostCreateFileEventC(CallbackFilter Sender, string FileName, uint DesiredAccess, uint FileAttributes, ushort ShareMode, uint CreateOptions, ushort CreateDisposition, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostReadFileEventC(CallbackFilter Sender, string FileName, Int64 Position, Byte[] Buffer, Int32 BytesToRead, [MarshalAs(UnmanagedType.U1)]bool Cached, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostOpenFileEventC(CallbackFilter Sender, string FileName, uint DesiredAccess, uint FileAttributes, ushort ShareMode, uint CreateOptions, ushort CreateDisposition, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostCanFileBeDeletedEventC(CallbackFilter Sender, string FileName, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostRenameOrMoveFileEventC(CallbackFilter Sender, string FileName, string NewFileName, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostWriteFileEventC(CallbackFilter Sender, string FileName, Int64 Position, Byte[] Buffer, Int32 BytesToWrite, [MarshalAs(UnmanagedType.U1)]bool Cached, Int32 Status, ref IntPtr UserContext);
    public delegate void CbFltPostUserFsRequestEventC(CallbackFilter Sender, string FileName, uint UserFsControlCode, IntPtr Buffer, uint BufferLength, Int32 Status);
    public delegate void CbFltPostGetFileSizesEventC(CallbackFilter Sender, string FileName, ref Int64 EndOfFile, ref Int64 AllocationSize, Int32 Status, ref IntPtr UserContext);
    #endregion
    #region ReparseEvents
    /// <summary>
    /// NewFileName, NewFileNameLength and UseNewFileName are by ref, so the handler can hand back a
    /// replacement name and its length.
    /// </summary>
    public delegate void CbFltReparseFileNameEvent(CallbackFilter Sender, string FileName, uint DesiredAccess, string ReparsedFileName, ref String NewFileName, ref uint NewFileNameLength, ref bool UseNewFileName);
    /// <summary>
    /// The reparse data arrives as a raw pointer with a ushort length, so reads from it must stay
    /// within ReparseDataBufferLength bytes.
    /// </summary>
    public delegate void CbFltReparseWithTagEvent(CallbackFilter Sender, string FileName, uint ReparseTag, IntPtr ReparseDataBuffer, ushort ReparseDataBufferLength);
    #endregion
    #region Attach/Detach Events
    /// <summary>
    /// The attach and detach delegates carry the sender and, for volumes, a volume name; the N and
    /// C variants have identical signatures.
    /// </summary>
    public delegate void CbFltFilterAttachEvent(CallbackFilter Sender);
    public delegate void CbFltFilterDetachEvent(CallbackFilter Sender);
    public delegate void CbFltFilterAttachToFsVolumeEventN(CallbackFilter Sender, string VolumeName);
    public delegate void CbFltFilterDetachFromFsVolumeEventN(CallbackFilter Sender, string VolumeName);
    public delegate void CbFltFilterAttachToFsVolumeEventC(CallbackFilter Sender, string VolumeName);
    public delegate void CbFltFilterDetachFromFsVolumeEventC(CallbackFilter Sender, string VolumeName);
    #endregion
    #region Filter State Changed event
    /// <summary>
    /// Values start at 1, so the default 0 of an unset field matches no named state.
    /// </summary>
    public enum CbFltDriverState
    {
        CBFLT_SERVICE_STOPPED = 1,
        CBFLT_SERVICE_START_PENDING = 2,
        CBFLT_SERVICE_STOP_PENDING = 3,
        CBFLT_SERVICE_RUNNING = 4,
        CBFLT_SERVICE_CONTINUE_PENDING = 5,
        CBFLT_SERVICE_PAUSE_PENDING = 6,
        CBFLT_SERVICE_PAUSED = 7
    };
    #endregion
    #endregion
}
