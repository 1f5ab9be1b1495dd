/*
 * Converts between raw, unmanaged registry information buffers and managed objects. WIN32_ERROR
 * holds numeric error codes. CbRegInformation wraps a pointer, the buffer capacity, a count of
 * valid bytes, a change flag and a read-only flag. Derived types decode the buffer through
 * ToObject and write back through Synchronize, which throws on read-only buffers and otherwise
 * flags the change. The static DataTo... helpers decode by registry value type, the ...ToData
 * helpers encode and clip to a byte limit, and GetObjectLength reports how many bytes an encoding
 * needs.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

namespace CbReg
{
	/// <summary>
	/// Win32 error codes as static fields filled by the static constructor below; ECBRegError uses
	/// ERROR_INTERNAL_ERROR as its default code, and ERROR_SUCCESS and NO_ERROR are both 0.
	/// </summary>
	public class WIN32_ERROR
	{
		public static uint ERROR_SUCCESS;
		public static uint NO_ERROR;
		public static uint ERROR_ACCESS_DENIED;
		public static uint ERROR_GEN_FAILURE;
		public static uint ERROR_NOT_SUPPORTED;
		public static uint ERROR_BUFFER_OVERFLOW;
		public static uint ERROR_INSUFFICIENT_BUFFER;
		public static uint ERROR_MORE_DATA;
		public static uint ERROR_NO_MORE_ITEMS;
		public static uint ERROR_INTERNAL_ERROR;

		static WIN32_ERROR()
		{
			ERROR_INTERNAL_ERROR = 0x54F;
			ERROR_NO_MORE_ITEMS = 0x103;
			ERROR_MORE_DATA = 0xEA;
			ERROR_INSUFFICIENT_BUFFER = 0x7A;
			ERROR_BUFFER_OVERFLOW = 0x6F;
			ERROR_NOT_SUPPORTED = 0x32;
			ERROR_GEN_FAILURE = 0x1F;
			ERROR_ACCESS_DENIED = 0x5;
			ERROR_SUCCESS = 0x0;
			NO_ERROR = 0x0;
		}
	}

	#region  CbRegInformation
	public abstract partial class CbRegInformation
	{
		//  Fields 
		private IntPtr mRawData;
		/// <summary>
		/// Capacity in bytes of the buffer at mRawData, which write helpers such as WriteCounted
		/// use to limit how much they copy.
		/// </summary>
		private UInt32 mRawDataBufferLength;
		/// <summary>
		/// Count of meaningful bytes, which may be less than the capacity; decoders are given this
		/// value as their length.
		/// </summary>
		private UInt32 mRawDataLength;
		/// <summary>
		/// Set by Synchronize to show that the buffer now holds data written back from a managed
		/// object.
		/// </summary>
		[MarshalAs(UnmanagedType.U1)]
		private bool mRawDataChanged;
		/// <summary>
		/// When true, the RawDataLength and RawDataChanged setters and Synchronize all throw, so
		/// the buffer can only be decoded.
		/// </summary>
		[MarshalAs(UnmanagedType.U1)]
		private bool mReadOnly;

		//  Methods 
		public abstract object ToObject();

		public IntPtr RawData
		{
			get
			{
				return mRawData;
			}
		}
		public UInt32 RawDataBufferLength
		{
			get
			{
				return mRawDataBufferLength;
			}
		}
		public UInt32 RawDataLength
		{
			get
			{
				return mRawDataLength;
			}
			set
			{
				if (mReadOnly)
				{
					throw(new Exception());
				}
				mRawDataLength = value;
			}
		}
		public bool RawDataChanged
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return mRawDataChanged;
			}
			[param: MarshalAs(UnmanagedType.U1)]
			set
			{
				if (mReadOnly)
				{
					throw(new Exception());
				}
				mRawDataChanged = value;
			}
		}
		public bool ReadOnly
		{
			[return: MarshalAs(UnmanagedType.U1)]
			get
			{
				return mReadOnly;
			}
		}
		/// <summary>
		/// Derived overrides call this first, so a read-only object throws before anything is
		/// written into the buffer; on success it only raises the change flag.
		/// </summary>
		public virtual void Synchronize(object Object)
		{
			if (ReadOnly)
			{
				throw(new Exception());
			}
			mRawDataChanged = true;
		}

		//  Auxiliary methods 
		internal static string DataToString(IntPtr Data, UInt32 DataLength)
		{
			String functionReturnValue = default(String);
			UInt32 chars = 0;
			unsafe
			{
				// Byte count to UTF-16 units: an odd trailing byte is dropped, so 11 bytes give 5
				// chars, and any terminator in range stays in the result.
				chars = DataLength >> 1;
				functionReturnValue = new String((char*)Data.ToPointer(), 0, (int)chars);
			}
			return functionReturnValue;
		}

		/// <summary>
		/// Splits a list of zero-terminated UTF-16 strings ending in an empty string; reading stops
		/// at the first empty run or after DataLength/2 chars. Example: "ab\0c\0\0" (12 bytes)
		/// yields {"ab","c"}.
		/// </summary>
		internal static string[] DataToMultiString(IntPtr Data, UInt32 DataLength)
		{
			String[] functionReturnValue = default(String[]);
			UInt32 i = 0;
			List<String> Strings = new List<String>();
			String  MultiString  = default(String );
			UInt32 StringLength = 0;

			unsafe
			{
				char* pString = (char*)Data.ToPointer();
				StringLength = 0;
				i = DataLength >> 1;
				if (i > 0)
				{
					while (i > 0)
					{
						i = i - 1;
						// p_Char is the char just past the current run.
						char* p_Char = pString + StringLength;
						if (*((UInt16*)p_Char) == 0)
						{
							// An empty run is read as the closing terminator, so data that starts
							// with a zero char yields an empty array.
							if (StringLength == 0)
							{
								break;
							}
							MultiString = new String(pString, 0, (int)StringLength);
							Strings.Add(MultiString);
							// The next string starts just after its terminator, and that
							// terminator has already used up one count of i like any other char.
							pString = p_Char + 1;
							StringLength = 0;
						}
						else
						{
							StringLength = StringLength + 1;
						}
					}
					// Keeps a last string that DataLength cuts off before its terminator.
					if (StringLength > 0)
					{
						MultiString = new String(pString, 0, (int)StringLength);
						Strings.Add(MultiString);
					}
				}
			}

			functionReturnValue = Strings.ToArray();
			return functionReturnValue;
		}

		internal static byte[] DataToByteArray(IntPtr Data, UInt32 DataLength)
		{
			byte[] functionReturnValue = default(byte[]);
			// Zero length gives an empty array.
			functionReturnValue = new byte[DataLength];
			Marshal.Copy(Data, functionReturnValue, 0, (int)DataLength);
			return functionReturnValue;
		}

		internal static Int32 DataToDWord(IntPtr Data, UInt32 DataLength)
		{
			Int32 functionReturnValue = 0;
			// Fewer than 4 bytes gives 0 rather than a read past the data.
			if (DataLength >= 4)
			{
				functionReturnValue = Marshal.ReadInt32(Data);
			}
			return functionReturnValue;
		}

		internal static Int64 DataToQWord(IntPtr Data, UInt32 DataLength)
		{
			Int64 functionReturnValue = 0;
			if (DataLength >= 8)
			{
				functionReturnValue = Marshal.ReadInt64(Data);
			}
			return functionReturnValue;
		}

		/// <summary>
		/// Decodes by value type: binary-like types become a byte[] copy, REG_SZ and REG_EXPAND_SZ
		/// a string, REG_DWORD an Int32, REG_QWORD an Int64, REG_MULTI_SZ a string[], and any other
		/// type null. ObjectToData expects these same shapes back.
		/// </summary>
		internal static object DataToObject(VALUE_DATA_TYPE Type, IntPtr Data, UInt32 DataLength)
		{
			object functionReturnValue = default(object);
			UInt32 actualLength = 0;
			byte[] bytes = null;

			unsafe
			{
				switch (Type)
				{
					case  VALUE_DATA_TYPE.  REG_NONE  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD_BIG_ENDIAN  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_LINK  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_LIST  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_FULL_RESOURCE_DESCRIPTOR  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_REQUIREMENTS_LIST  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_SZ  : 
					case  VALUE_DATA_TYPE.  REG_EXPAND_SZ  : 
						actualLength = DataLength;
						if (DataLength >= 2)
						{
							// Checks the last whole UTF-16 unit and rounds an odd length down: for
							// 12 bytes it reads offset 10, and if that unit is 0 the length drops
							// to 10, which gives 5 chars.
							if (*((UInt16*)((byte*)Data.ToPointer() + (DataLength >> 1 << 1) - 2)) == 0)
							{
								actualLength = DataLength - 2;
							}
						}
						// The cast happens before the shift, so an odd length loses its last byte,
						// and lengths 0 and 1 give an empty string.
						functionReturnValue = new String((char*)Data.ToPointer(), 0, (int)actualLength >> 1);
						break;
					case  VALUE_DATA_TYPE.  REG_BINARY  : 
						bytes = new byte[DataLength];
						Marshal.Copy(Data, bytes, 0, (int)DataLength);
						functionReturnValue = bytes;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD  : 
						Int32 result = default(Int32);
						// Short data gives 0, the same as DataToDWord.
						if (DataLength < 4)
						{
							result = 0;
						}
						else
						{
							result = Marshal.ReadInt32(Data);
						}
						functionReturnValue = result;
						break;
					case  VALUE_DATA_TYPE.  REG_MULTI_SZ  : 
						functionReturnValue = DataToMultiString(Data, DataLength);
						break;
					case  VALUE_DATA_TYPE.  REG_QWORD  : 
						Int64 result2 = default(Int64);
						if (DataLength < 8)
						{
							result2 = 0;
						}
						else
						{
							result2 = Marshal.ReadInt64(Data);
						}
						functionReturnValue = result2;
						break;
					default:
						functionReturnValue = null;
						break;
				}
			}

			return functionReturnValue;
		}

		/// <summary>
		/// Writes each string with its own terminator, one after another, then adds a closing
		/// 2-byte zero if room is left. Example: {"ab","c"} writes 6 + 4 bytes plus 2 and returns
		/// 12, which matches GetObjectLength.
		/// </summary>
		internal static UInt32 MultiStringToData(string[] Object, IntPtr Data, UInt32 Length)
		{
			UInt32 functionReturnValue = 0;
			UInt32 i = 0;
			UInt32 writtenBytes = 0;

			unsafe
			{
				sbyte* pAddress = (sbyte*)Data.ToPointer();
				writtenBytes = 0;
				for (i = 0; i <= Object.Length - 1; i++)
				{
					// Each string is limited to the bytes still left, and the pointer and Length
					// then move forward by the same amount.
					UInt32 currentWrittenBytes = StringToData(Object[(int)i], (IntPtr)pAddress, Length);
					pAddress = pAddress + currentWrittenBytes;
					Length -= currentWrittenBytes;
					writtenBytes = currentWrittenBytes + writtenBytes;
				}
				// If fewer than 2 bytes are left, the closing zero is not written and only the
				// string bytes are counted.
				if (Length < 2)
				{
					functionReturnValue = writtenBytes;
					return functionReturnValue;
				}
				//  Add zero termination
				*((Int16*)pAddress) = 0;
				functionReturnValue = writtenBytes + 2;
			}

			return functionReturnValue;
		}

		/// <summary>
		/// Writes the string as UTF-16 with its terminator, within Length bytes. Returns bytes
		/// written, never more than Length.
		/// </summary>
		internal static UInt32 StringToData(string Object, IntPtr Data, UInt32 Length)
		{
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(Object + "\0");
			// Length is rounded down to an even number, so 7 becomes 6 and a clipped write never
			// ends partway through a UTF-16 unit.
			return ByteArrayToData(bytes, Data, Length & ~1u);
		}

		// Reads and writes a Windows FILETIME (LARGE_INTEGER) in the raw buffer.
		internal DateTime ReadTime(int Offset)
		{
			// Offset is a byte offset into RawData; the FILETIME value is read and written as UTC.
			return DateTime.FromFileTimeUtc(Marshal.ReadInt64(RawData, Offset));
		}

		internal void WriteTime(int Offset, DateTime Value)
		{
			Marshal.WriteInt64(RawData, Offset, Value.ToFileTimeUtc());
		}

		// A counted UTF-16 string at Offset, its byte length read at LengthOffset.
		internal string ReadCounted(int LengthOffset, int Offset)
		{
			// The stored length is in bytes; DataToString halves it to get the char count.
			return DataToString(RawData + Offset, (uint)Marshal.ReadInt32(RawData, LengthOffset));
		}

		// Writes a counted UTF-16 string with no terminator and stores its byte length.
		internal UInt32 WriteCounted(int LengthOffset, int Offset, string Value)
		{
			// A null value is written as an empty string, with a stored length of 0.
			byte[] bytes = System.Text.Encoding.Unicode.GetBytes(Value ?? "");
			// The copy is limited to the capacity left after Offset, and the length stored is the
			// number of bytes actually copied.
			UInt32 size = ByteArrayToData(bytes, RawData + Offset, RawDataBufferLength - (uint)Offset);
			Marshal.WriteInt32(RawData, LengthOffset, (int)size);
			return size;
		}

		/// <summary>
		/// Copies the smaller of the array length and Length and returns that count; an empty array
		/// writes nothing and returns 0.
		/// </summary>
		internal static UInt32 ByteArrayToData(byte[] Object, IntPtr Data, UInt32 Length)
		{
			UInt32 functionReturnValue = default(UInt32);
			UInt32 size = 0;
			size = (Object.Length >= Length) ? Length : (UInt32)Object.Length;
			Marshal.Copy(Object, 0, Data, (int)size);
			functionReturnValue = size;
			return functionReturnValue;
		}

		/// <summary>
		/// Reports 4, the number of bytes written at Data.
		/// </summary>
		internal static UInt32 DWordToData(Int32 Value, IntPtr Data, UInt32 Length)
		{
			Marshal.WriteInt32(Data, Value);
			return 4;
		}

		internal static UInt32 QWordToData(Int64 Value, IntPtr Data, UInt32 Length)
		{
			Marshal.WriteInt64(Data, Value);
			return 8;
		}

		/// <summary>
		/// Reverse of DataToObject. Byte-array types are copied and clipped to Length, strings go
		/// through StringToData, REG_MULTI_SZ goes through MultiStringToData, REG_DWORD and
		/// REG_QWORD write 4 or 8 bytes, and other types write nothing and return 0. The casts need
		/// the shapes DataToObject produces, such as a boxed Int32 for REG_DWORD, and throw on
		/// anything else.
		/// </summary>
		internal static UInt32 ObjectToData(VALUE_DATA_TYPE Type, object Object, IntPtr Data, uint Length)
		{
			UInt32 functionReturnValue = 0;
			UInt32 size = 0;
			byte[] theBytes = default(byte[]);

			unsafe
			{
				switch (Type)
				{
					case  VALUE_DATA_TYPE.  REG_NONE  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD_BIG_ENDIAN  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_LINK  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_LIST  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_FULL_RESOURCE_DESCRIPTOR  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_REQUIREMENTS_LIST  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_SZ  : 
					case  VALUE_DATA_TYPE.  REG_EXPAND_SZ  : 
						functionReturnValue = StringToData((string) Object, Data, Length);
						break;
					case  VALUE_DATA_TYPE.  REG_BINARY  : 
						theBytes = (byte[])Object;
						size = (theBytes.Length >= Length) ? Length : (uint)theBytes.Length;
						Marshal.Copy(theBytes, 0, Data, (int)size);
						functionReturnValue = size;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD  : 
						Marshal.WriteInt32(Data, (Int32)Object);
						functionReturnValue = 4;
						break;
					case  VALUE_DATA_TYPE.  REG_MULTI_SZ  : 
						functionReturnValue = MultiStringToData((string[]) Object, Data, Length);
						break;
					case  VALUE_DATA_TYPE.  REG_QWORD  : 
						Marshal.WriteInt64(Data, (Int64)Object);
						functionReturnValue = 8;
						break;
					default:
						functionReturnValue = 0;
						break;
				}
			}

			return functionReturnValue;
		}

		/// <summary>
		/// Bytes that ObjectToData needs for Object, terminators included: "abc" as REG_SZ needs
		/// 3*2+2 = 8, {"ab","c"} as REG_MULTI_SZ needs (3+2)*2+2 = 12, and an empty string array
		/// needs 2.
		/// </summary>
		internal static UInt32 GetObjectLength(VALUE_DATA_TYPE Type, object Object)
		{
			UInt32 functionReturnValue = 0;
			UInt32 i = 0;
			UInt32 LengthOfArray = 0;
			string[] Array = null;

			unsafe
			{
				switch (Type)
				{
					case  VALUE_DATA_TYPE.  REG_NONE  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD_BIG_ENDIAN  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_LINK  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_LIST  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_FULL_RESOURCE_DESCRIPTOR  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_RESOURCE_REQUIREMENTS_LIST  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_SZ  : 
					case  VALUE_DATA_TYPE.  REG_EXPAND_SZ  : 
						functionReturnValue = (uint)(((string)Object).Length * 2 + 2);
						break;
					case  VALUE_DATA_TYPE.  REG_BINARY  : 
						functionReturnValue = (uint)((byte[])Object).Length;
						break;
					case  VALUE_DATA_TYPE.  REG_DWORD  : 
						functionReturnValue = 4;
						break;
					case  VALUE_DATA_TYPE.  REG_MULTI_SZ  : 
						LengthOfArray = 0;
						Array = (string[])Object;
						for (i = 0; i < (uint)Array.Length; i++)
						{
							LengthOfArray = (uint)(Array[(int)i].Length + LengthOfArray + 1);
						}
						//  Additional 2 bytes if a few zero-terminated strings (pairs).
						functionReturnValue = (uint)(LengthOfArray * 2 + 2);
						break;
					case  VALUE_DATA_TYPE.  REG_QWORD  : 
						functionReturnValue = 8;
						break;
					default:
						functionReturnValue = 0;
						break;
				}
			}

			return functionReturnValue;
		}
		//  Constructors 
		internal CbRegInformation([MarshalAs(UnmanagedType.U1)]bool ReadOnly, IntPtr RawData, UInt32 RawDataBufferLength, UInt32 RawDataLength)
		{
			// Only the pointer is kept, so the buffer must stay valid for as long as this object
			// reads or writes it; the change flag starts cleared.
			mRawData = RawData;
			mRawDataBufferLength = RawDataBufferLength;
			mRawDataLength = RawDataLength;
			mRawDataChanged = false;
			mReadOnly = ReadOnly;
		}
	}
	#endregion
}
