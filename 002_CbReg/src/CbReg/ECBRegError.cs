/*
 * Exception type for this library that carries an error code and a message, built on
 * Win32Exception. GetMessageFromErrorCode maps a few library codes to fixed license and setup
 * messages and gives the system message for any other code. The ErrorCode override and
 * DecodeException both return mErrorCode rather than the base code.
 */
using System;
using System.Runtime.InteropServices;

namespace CbReg
{
	//Exception
	[Serializable]
	public class ECBRegError : System.ComponentModel.Win32Exception, IDisposable
	{
		internal static string errInvalidKey = "Not valid license key";
		internal static string errExpired = "Your license key is expired";
		internal static string errProductID = "License key is used with not proper product";
		internal static string errInvalidData = "License key missing some information";
		internal static string errNotInitialized = "Inititalization error. Invoke CallbackRegistry::Initialize() method first";
		internal static string errStorageNotActive = "Filter is Not Active";
		internal static string errStorageIsActive = "Filter is Active";
		internal static string errUnknown = "Unknown error";

		//Constructor
		internal int mErrorCode = (int)WIN32_ERROR.ERROR_INTERNAL_ERROR;
		/// <summary>
		/// A code of 0 is stored as -1, so ErrorCode never reports success for a raised error,
		/// while the base class still receives 0.
		/// </summary>
		public ECBRegError(string Message, UInt32 ErrorCode) : base((int)ErrorCode, Message)
		{
			mErrorCode = (int)ErrorCode;
			if (ErrorCode == 0) 
				mErrorCode = -1;
		}

		public ECBRegError(UInt32 ErrorCode) : this(GetMessageFromErrorCode(ErrorCode), ErrorCode)
		{
		}

		/// <summary>
		/// mErrorCode keeps its initializer here, ERROR_INTERNAL_ERROR.
		/// </summary>
		public ECBRegError(string Message) : base((int)WIN32_ERROR.ERROR_INTERNAL_ERROR, Message)
		{
		}

		public override string ToString()
		{
			return this.Message;
		}

		public int DecodeException()
		{
			return mErrorCode;
		}

		public override int ErrorCode
		{
			get
			{
				return mErrorCode;
			}
		}

		//Get message from code
		internal static string GetMessageFromErrorCode(UInt32 ErrorCode)
		{
			switch (ErrorCode)
			{
				case 7049:
					return errProductID;
				case 21: //not initialized
					return errNotInitialized;
				case 7055:
					return errInvalidKey;
				case 7056:
					return errExpired;
				case 7002:
					return errInvalidData;
				default:
        			// Any other code gets the message that Win32Exception builds for it.
        			System.ComponentModel.Win32Exception exc = new System.ComponentModel.Win32Exception((int)ErrorCode);
					return exc.Message;
			}
		}

		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)]bool disposing)
		{
			if (disposing)
			{
				disposeFixingCode();
			}
		}

        private void disposeFixingCode()
        {
        }

		/// <summary>
		/// Calls Dispose(true) and suppresses finalization, following the usual dispose pattern.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
	}
}
