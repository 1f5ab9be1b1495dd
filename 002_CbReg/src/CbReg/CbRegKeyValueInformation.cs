/*
 * Wraps a key value information buffer whose read-only flag the caller chooses, and routes by
 * value information class. ToObject handles the basic, full and partial classes and returns null
 * for any other. Synchronize runs the base step first, so a read-only instance throws before any
 * class-specific write, while a writable one with an unknown class is only flagged as changed.
 */
using System;
using System.Runtime.InteropServices;

namespace CbReg
{

  #region  CbRegKeyValueInformation
internal partial class CbRegKeyValueInformation : CbRegInformation
{

  //  Fields 
  private	KEY_VALUE_INFORMATION_CLASS  mKeyValueInformationClass;
  //  Constructors 
	public	CbRegKeyValueInformation([MarshalAs(UnmanagedType.U1)]bool ReadOnly, KEY_VALUE_INFORMATION_CLASS  KeyValueInformationClass, IntPtr RawData, UInt32 RawDataBufferLength, UInt32 RawDataLength) : base( ReadOnly, RawData, RawDataBufferLength, RawDataLength )
	{
    
    mKeyValueInformationClass = KeyValueInformationClass;
	}
  //  Properties 
  public KEY_VALUE_INFORMATION_CLASS KeyValueInformationClass
  {
  get
  {
   return mKeyValueInformationClass; 
   }
  }

  //  Methods 
  public override object ToObject()
  {
    object functionReturnValue = default(object);

    switch (mKeyValueInformationClass)
    {
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValueBasicInformation  : 
        functionReturnValue = ToKeyValueBasicInformationObject();
		break;
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValueFullInformation  : 
        functionReturnValue = ToKeyValueFullInformationObject();
		break;
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValuePartialInformation  : 
        functionReturnValue = ToKeyValuePartialInformation();
		break;
      default:
        functionReturnValue = null;
        break;
      
      //Something wrong with type
    }
    
    return functionReturnValue;
  }
  
  public override void Synchronize(object Object)
  {
    // Must come before the switch so that a read-only buffer is rejected before anything is
    // written.
    base.Synchronize(Object);

    switch (mKeyValueInformationClass)
    {
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValueBasicInformation  : 
        SynchronizeKeyValueBasicInformation(Object);
		break;
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValueFullInformation  : 
        SynchronizeKeyValueFullInformation(Object);
		break;
      case  KEY_VALUE_INFORMATION_CLASS.  KeyValuePartialInformation  : 
        SynchronizeKeyValuePartialInformation(Object);
		break;
      default:
        //Something wrong with type
        break;
    }
  }
}
//Class
#endregion
}
