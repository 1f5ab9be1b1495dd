using System;
using System.Runtime.InteropServices;

namespace CbReg
{
    /// <summary>
    /// Registry value types, with the values Windows gives them.
    /// </summary>
    public enum VALUE_DATA_TYPE : uint
    {
        REG_NONE = 0,
        REG_SZ = 1,
        REG_EXPAND_SZ = 2,
        REG_BINARY = 3,
        REG_DWORD = 4,
        REG_DWORD_BIG_ENDIAN = 5,
        REG_LINK = 6,
        REG_MULTI_SZ = 7,
        REG_RESOURCE_LIST = 8,
        REG_FULL_RESOURCE_DESCRIPTOR = 9,
        REG_RESOURCE_REQUIREMENTS_LIST = 10,
        REG_QWORD = 11
    }

    /// <summary>
    /// Access rights on a registry key, with the Windows values.
    /// </summary>
    [Flags]
    public enum ACCESS_MASK : uint
    {
        KEY_QUERY_VALUE = 0x0001,
        KEY_SET_VALUE = 0x0002,
        KEY_CREATE_SUB_KEY = 0x0004,
        KEY_ENUMERATE_SUB_KEYS = 0x0008,
        KEY_NOTIFY = 0x0010,
        KEY_CREATE_LINK = 0x0020,
        KEY_WOW64_64KEY = 0x0100,
        KEY_WOW64_32KEY = 0x0200,
        DELETE = 0x00010000,
        READ_CONTROL = 0x00020000,
        WRITE_DAC = 0x00040000,
        WRITE_OWNER = 0x00080000,
        KEY_READ = 0x00020019,
        KEY_WRITE = 0x00020006,
        KEY_ALL_ACCESS = 0x000F003F,
        MAXIMUM_ALLOWED = 0x02000000
    }

    /// <summary>
    /// One 12-byte entry of a multiple-value query: type, data length and a 32-bit data pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    internal struct _CBREG_MULTIPLE_VALUE_ENTRY
    {
        public uint Type;
        public uint DataLength;
        public int Data;
    }
}
