/*
 * Converts the raw buffers of key and value queries into typed objects and back, as partial
 * members of three buffer classes. Every field sits at a fixed byte offset from RawData, and
 * variable parts (names, the class, value data) come after the fixed header. ReadCounted and
 * WriteCounted take the offset of a length field first and the offset of its characters second. In
 * the basic, node, full and cached key layouts the four bytes at offset 8 are neither read nor
 * written, and neither are the four bytes at offset 0 in every value layout, so what the buffer
 * held there stays.
 */
using System;
using System.Runtime.InteropServices;

namespace CbReg
{
    // Each method reads one Windows KEY_*_INFORMATION layout from the raw buffer into its public
    // struct, or writes the struct back and sets RawDataLength to the bytes in use.
    internal partial class CbRegKeyInformation
    {
        object ToKeyBasicInformationObject()
        {
            // The 8-byte time is at 0, the name's length at 12 and its characters from 16.
            return new CbRegKeyBasicInformation { LastWriteTime = ReadTime(0), Name = ReadCounted(12, 16) };
        }

        object ToKeyNodeInformationObject()
        {
            // The class offset is at 12, the class length at 16, the name length at 20 and the
            // name characters from 24; the class lies wherever its offset points.
            return new CbRegKeyNodeInformation { LastWriteTime = ReadTime(0), Name = ReadCounted(20, 24), Class = ReadClass() };
        }

        object ToKeyFullInformationObject()
        {
            // Six 4-byte counts run from 20 to 40. This layout has no name, only the class that
            // ReadClass locates.
            return new CbRegKeyFullInformation
            {
                LastWriteTime = ReadTime(0),
                SubKeys = (uint)Marshal.ReadInt32(RawData, 20),
                MaxNameLen = (uint)Marshal.ReadInt32(RawData, 24),
                MaxClassLen = (uint)Marshal.ReadInt32(RawData, 28),
                Values = (uint)Marshal.ReadInt32(RawData, 32),
                MaxValueNameLen = (uint)Marshal.ReadInt32(RawData, 36),
                MaxValueDataLen = (uint)Marshal.ReadInt32(RawData, 40),
                Class = ReadClass()
            };
        }

        // Node and full information both keep ClassOffset at 12 and ClassLength at 16; offset 0 means no class.
        string ReadClass()
        {
            int classOffset = Marshal.ReadInt32(RawData, 12);
            // The class offset counts from the start of RawData, not from the end of the header.
            return classOffset == 0 ? null : DataToString(RawData + classOffset, (uint)Marshal.ReadInt32(RawData, 16));
        }

        object ToKeyNameInformationObject()
        {
            // Only the name's length at 0 and its characters from 4; this layout has no time.
            return new CbRegKeyNameInformation { Name = ReadCounted(0, 4) };
        }

        object ToKeyCachedInformationObject()
        {
            // NameLength at 32 is read as a plain count; no name characters follow it in this
            // layout.
            return new CbRegKeyCachedInformation
            {
                LastWriteTime = ReadTime(0),
                SubKeys = (uint)Marshal.ReadInt32(RawData, 12),
                MaxNameLen = (uint)Marshal.ReadInt32(RawData, 16),
                Values = (uint)Marshal.ReadInt32(RawData, 20),
                MaxValueNameLen = (uint)Marshal.ReadInt32(RawData, 24),
                MaxValueDataLen = (uint)Marshal.ReadInt32(RawData, 28),
                NameLength = (uint)Marshal.ReadInt32(RawData, 32)
            };
        }

        object ToKeyVirtualizationInformationObject()
        {
            // One 32-bit flag word with a bit per property; for example, 6 gives
            // VirtualizationEnabled and VirtualTarget only, and bits above 16 are ignored.
            int flags = Marshal.ReadInt32(RawData);
            return new CbRegKeyVirtualizationInformation
            {
                VirtualizationCandidate = (flags & 1) != 0,
                VirtualizationEnabled = (flags & 2) != 0,
                VirtualTarget = (flags & 4) != 0,
                VirtualStore = (flags & 8) != 0,
                VirtualSource = (flags & 16) != 0
            };
        }

        void SynchronizeKeyBasicInformation(object Object)
        {
            var info = (CbRegKeyBasicInformation)Object;
            WriteTime(0, info.LastWriteTime);
            // The name ends the layout, so the used length is the 16 header bytes plus the name
            // bytes that WriteCounted reports.
            RawDataLength = 16 + WriteCounted(12, 16, info.Name);
        }

        void SynchronizeKeyNodeInformation(object Object)
        {
            var info = (CbRegKeyNodeInformation)Object;
            WriteTime(0, info.LastWriteTime);
            // The name is written first because its length decides where the class starts: a
            // 6-byte name puts the class at 24 + 6 = 30.
            uint nameLength = WriteCounted(20, 24, info.Name);
            int classOffset = 24 + (int)nameLength;
            // A null class writes offset 0, which ReadClass reads back as no class.
            Marshal.WriteInt32(RawData, 12, info.Class == null ? 0 : classOffset);
            RawDataLength = (uint)classOffset + WriteCounted(16, classOffset, info.Class);
        }

        void SynchronizeKeyFullInformation(object Object)
        {
            var info = (CbRegKeyFullInformation)Object;
            WriteTime(0, info.LastWriteTime);
            Marshal.WriteInt32(RawData, 20, (int)info.SubKeys);
            Marshal.WriteInt32(RawData, 24, (int)info.MaxNameLen);
            Marshal.WriteInt32(RawData, 28, (int)info.MaxClassLen);
            Marshal.WriteInt32(RawData, 32, (int)info.Values);
            Marshal.WriteInt32(RawData, 36, (int)info.MaxValueNameLen);
            Marshal.WriteInt32(RawData, 40, (int)info.MaxValueDataLen);
            // The class goes straight after the last count at 44, because the full layout carries
            // no name.
            Marshal.WriteInt32(RawData, 12, info.Class == null ? 0 : 44);
            RawDataLength = 44 + WriteCounted(16, 44, info.Class);
        }

        void SynchronizeKeyNameInformation(object Object)
        {
            RawDataLength = 4 + WriteCounted(0, 4, ((CbRegKeyNameInformation)Object).Name);
        }

        void SynchronizeKeyCachedInformation(object Object)
        {
            var info = (CbRegKeyCachedInformation)Object;
            WriteTime(0, info.LastWriteTime);
            Marshal.WriteInt32(RawData, 12, (int)info.SubKeys);
            Marshal.WriteInt32(RawData, 16, (int)info.MaxNameLen);
            Marshal.WriteInt32(RawData, 20, (int)info.Values);
            Marshal.WriteInt32(RawData, 24, (int)info.MaxValueNameLen);
            Marshal.WriteInt32(RawData, 28, (int)info.MaxValueDataLen);
            Marshal.WriteInt32(RawData, 32, (int)info.NameLength);
            // The length is a fixed 36 bytes, since nothing follows NameLength.
            RawDataLength = 36;
        }

        void SynchronizeKeyVirtualizationInformation(object Object)
        {
            var info = (CbRegKeyVirtualizationInformation)Object;
            int flags = (info.VirtualizationCandidate ? 1 : 0) | (info.VirtualizationEnabled ? 2 : 0) |
                        (info.VirtualTarget ? 4 : 0) | (info.VirtualStore ? 8 : 0) | (info.VirtualSource ? 16 : 0);
            // Writing the whole word clears every bit other than the five flags.
            Marshal.WriteInt32(RawData, flags);
            RawDataLength = 4;
        }
    }

    internal partial class CbRegKeySetInformation
    {
        object ToKeyWriteTimeInformationObject()
        {
            // Only the time at 0 is read from the set-information buffer.
            return new CbRegKeyWriteTimeInformation { LastWriteTime = ReadTime(0) };
        }
    }

    internal partial class CbRegKeyValueInformation
    {
        object ToKeyValueBasicInformationObject()
        {
            // The type is at 4, the name's length at 8 and its characters from 12.
            return new CbRegKeyValueBasicInformation
            {
                Type = (VALUE_DATA_TYPE)Marshal.ReadInt32(RawData, 4),
                Name = ReadCounted(8, 12)
            };
        }

        object ToKeyValueFullInformationObject()
        {
            // The type is read first because DataToObject needs it to decode the data. The data
            // offset at 8 counts from the start of RawData, its length is at 12, and the name sits
            // at 16/20.
            var type = (VALUE_DATA_TYPE)Marshal.ReadInt32(RawData, 4);
            return new CbRegKeyValueFullInformation
            {
                Type = type,
                Name = ReadCounted(16, 20),
                Data = DataToObject(type, RawData + Marshal.ReadInt32(RawData, 8), (uint)Marshal.ReadInt32(RawData, 12))
            };
        }

        object ToKeyValuePartialInformation()
        {
            // In this layout the data always starts at 12, and its length is at 8.
            var type = (VALUE_DATA_TYPE)Marshal.ReadInt32(RawData, 4);
            return new CbRegKeyValuePartialInformation
            {
                Type = type,
                Data = DataToObject(type, RawData + 12, (uint)Marshal.ReadInt32(RawData, 8))
            };
        }

        void SynchronizeKeyValueBasicInformation(object Object)
        {
            var info = (CbRegKeyValueBasicInformation)Object;
            Marshal.WriteInt32(RawData, 4, (int)info.Type);
            RawDataLength = 12 + WriteCounted(8, 12, info.Name);
        }

        void SynchronizeKeyValueFullInformation(object Object)
        {
            var info = (CbRegKeyValueFullInformation)Object;
            Marshal.WriteInt32(RawData, 4, (int)info.Type);
            // The data follows the name, aligned to 4 bytes as Windows places it.
            int dataOffset = (int)((20 + WriteCounted(16, 20, info.Name) + 3) & ~3u);
            // For example, a 6-byte name gives 20 + 6 = 26, which rounds up to 28, and the data
            // may fill the rest of the buffer, RawDataBufferLength - 28 bytes.
            uint dataLength = ObjectToData(info.Type, info.Data, RawData + dataOffset, RawDataBufferLength - (uint)dataOffset);
            // The offset and length are written only after ObjectToData reports how many bytes it
            // used.
            Marshal.WriteInt32(RawData, 8, dataOffset);
            Marshal.WriteInt32(RawData, 12, (int)dataLength);
            RawDataLength = (uint)dataOffset + dataLength;
        }

        void SynchronizeKeyValuePartialInformation(object Object)
        {
            var info = (CbRegKeyValuePartialInformation)Object;
            Marshal.WriteInt32(RawData, 4, (int)info.Type);
            // The data gets all the buffer after the 12-byte header, and its length is stored at 8
            // once it is known.
            uint dataLength = ObjectToData(info.Type, info.Data, RawData + 12, RawDataBufferLength - 12);
            Marshal.WriteInt32(RawData, 8, (int)dataLength);
            RawDataLength = 12 + dataLength;
        }
    }
}
