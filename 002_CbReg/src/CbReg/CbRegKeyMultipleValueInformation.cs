/*
 * Decodes a buffer of fixed 12-byte entries, each holding a value type, a data length and a
 * pointer to the data, into an array of mEntryCount managed entries, using DataToObject for each
 * value.
 */
using System;
using System.Runtime.InteropServices;

namespace CbReg
{

  #region  CbRegKeyMultipleValueInformation
internal class CbRegKeyMultipleValueInformation : CbRegInformation
{

  //  Fields 
    UInt32 mEntryCount;
    [MarshalAs(UnmanagedType.U1)]
    bool mRequestRequiredLength;
  
  //  Constructors 
	public	CbRegKeyMultipleValueInformation(IntPtr RawData, UInt32 RawDataBufferLength, UInt32 RawDataLength, UInt32 EntryCount, [MarshalAs(UnmanagedType.U1)]bool RequestRequiredLength) : base( false, RawData, RawDataBufferLength, RawDataLength )
	{
        mEntryCount = EntryCount;
        mRequestRequiredLength = RequestRequiredLength;
	}
  
  //  Methods 
  public override object ToObject()
  {
    UInt32 i = 0;
    CbRegMultipleValueEntry[] functionReturnValue = new CbRegMultipleValueEntry[mEntryCount];
    // Each entry takes 12 bytes, so 3 entries need 36 bytes.
    UInt32 RequiredLength = 12 * mEntryCount;
    
    unsafe
    {
    
        // If either the data length or the capacity is too small, nothing is read and the array is
        // returned unfilled; a count of 0 gives an empty array.
        if (RawDataLength >= RequiredLength)
    {
        
            if (RawDataBufferLength >= RequiredLength)
        {
            Int32 j = 0;
            for (i = 0; i < mEntryCount; i++)
            {
                _CBREG_MULTIPLE_VALUE_ENTRY* p_EntryInfo = (_CBREG_MULTIPLE_VALUE_ENTRY*)((byte*)RawData.ToPointer() + j);
                functionReturnValue[(int)i].Type = (VALUE_DATA_TYPE)p_EntryInfo->Type;
                // A zero data length gives null data without reading through the entry's pointer.
                if (p_EntryInfo->DataLength > 0)
                {
                    IntPtr p_Data = new IntPtr(p_EntryInfo->Data);
                    functionReturnValue[(int)i].Data = DataToObject((VALUE_DATA_TYPE)p_EntryInfo->Type, p_Data, p_EntryInfo->DataLength);
                }
                else
                {
                    functionReturnValue[(int)i].Data = null;
                }
                // Moves to the next entry by the same fixed size used for RequiredLength.
                j = j + 12;
            }
        }
    }
    }
    
    return functionReturnValue;
  }
}
//Class
#endregion
}
