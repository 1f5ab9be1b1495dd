/*
 * Wraps a key information buffer that is always writable and routes decoding and write-back by the
 * key information class fixed at construction. ToObject calls the matching To...Object method and
 * returns null for a class it does not handle. Synchronize first runs the base step, which flags
 * the buffer as changed, and then calls the matching Synchronize... method. For an unknown class
 * the buffer is only flagged as changed.
 */
using System;

namespace CbReg
{
  #region	CbRegKeyInformation
internal partial class CbRegKeyInformation : CbRegInformation
{

  //  Fields 
  private	KEY_INFORMATION_CLASS  mKeyInformationClass;
  //  Constructors 
	public	CbRegKeyInformation(KEY_INFORMATION_CLASS  KeyInformationClass, IntPtr RawData, UInt32 RawDataBufferLength, UInt32 RawDataLength) : base( false, RawData, RawDataBufferLength, RawDataLength )
	{
    
    mKeyInformationClass = KeyInformationClass;
	}
  //  Properties 
  public KEY_INFORMATION_CLASS KeyInformationClass
  {
  get
  {
   return mKeyInformationClass; 
   }
  }

  //  Methods 
  public override object ToObject()
  {
    object functionReturnValue = default(object);
    // The class never changes after construction, so every call on an instance takes the same
    // branch.
    switch (mKeyInformationClass)
    {
      case  KEY_INFORMATION_CLASS.  KeyBasicInformation  : 
        functionReturnValue = ToKeyBasicInformationObject();
		break;
      case  KEY_INFORMATION_CLASS.  KeyNodeInformation  : 
        functionReturnValue = ToKeyNodeInformationObject();
		break;
      case  KEY_INFORMATION_CLASS.  KeyFullInformation  : 
        functionReturnValue = ToKeyFullInformationObject();
		break;
      case  KEY_INFORMATION_CLASS.  KeyNameInformation  : 
        functionReturnValue = ToKeyNameInformationObject();
		break;
      case  KEY_INFORMATION_CLASS.  KeyCachedInformation  : 
        functionReturnValue = ToKeyCachedInformationObject();
		break;
        case  KEY_INFORMATION_CLASS.  KeyVirtualizationInformation  : 
        functionReturnValue = ToKeyVirtualizationInformationObject();
		break;
      default:
        functionReturnValue = null;
        break;
      
      //Something wrong with the type
    }
    
    return functionReturnValue;
  }
  
  public override void Synchronize(object Object)
  {
    // Runs before the class-specific write so that the read-only check and the change flag come
    // first.
    base.Synchronize(Object);


    switch (mKeyInformationClass)
    {
      case  KEY_INFORMATION_CLASS.  KeyBasicInformation  : 
        SynchronizeKeyBasicInformation(Object);
		break;
      case  KEY_INFORMATION_CLASS.  KeyNodeInformation  : 
        SynchronizeKeyNodeInformation(Object);
		break;
      case  KEY_INFORMATION_CLASS.  KeyFullInformation  : 
        SynchronizeKeyFullInformation(Object);
		break;
      case  KEY_INFORMATION_CLASS.  KeyNameInformation  : 
        SynchronizeKeyNameInformation(Object);
		break;
      case  KEY_INFORMATION_CLASS.  KeyCachedInformation  : 
        SynchronizeKeyCachedInformation(Object);
		break;
      case  KEY_INFORMATION_CLASS.  KeyVirtualizationInformation  : 
        SynchronizeKeyVirtualizationInformation(Object);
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
