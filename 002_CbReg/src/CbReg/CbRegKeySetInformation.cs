/*
 * Wraps a key set information buffer that is always read-only, with its capacity set equal to its
 * data length. Only the write-time class decodes, and any other class gives null. Synchronize is
 * not overridden, so calling it reaches the base check and throws.
 */
using System;

namespace CbReg
{
  #region  CbRegKeySetInformation
internal partial class CbRegKeySetInformation : CbRegInformation
{

  //  Fields 
  KEY_SET_INFORMATION_CLASS  mKeySetInformationClass;
  
  //  Constructors 
	public	CbRegKeySetInformation(KEY_SET_INFORMATION_CLASS  KeySetInformationClass, IntPtr RawData, UInt32 RawDataLength) : base( true, RawData, RawDataLength, RawDataLength )
	{
    
    mKeySetInformationClass = KeySetInformationClass;
	}
  //  Properties 
  public KEY_SET_INFORMATION_CLASS KeySetInformationClass
  {
  get
  {
   return mKeySetInformationClass; 
   }
  }
  
  //  Methods 
  public override object ToObject()
  {
    object functionReturnValue = default(object);
    
    switch (mKeySetInformationClass)
    {
      case KEY_SET_INFORMATION_CLASS.KeyWriteTimeInformation:
        functionReturnValue = ToKeyWriteTimeInformationObject();
        break;
      default:
        functionReturnValue = null;
        break;      
    }
    
    return functionReturnValue;
  }
  
}
//Class
#endregion
}
