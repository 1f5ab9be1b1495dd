using System;
using System.Runtime.InteropServices;

namespace CbReg
{
    public partial class CallbackRegistry
    {
        /// <summary>
        /// Creates the filter through the driver with the product name and registration key given
        /// to Initialize and SetRegistrationKey, then starts it; a refusal raises the driver's status.
        /// </summary>
        public unsafe void StartFilter(uint Timeout)
        {
            CheckInactive();
            void* filter;
            if (REGFLT_FUNCTIONS.RegFltCreateFilter(mProductName, mRegistrationKey, mAltitude, GCHandle.ToIntPtr(mFilterCallbackContext), out filter) == 0)
                throw new ECBRegError(REGFLT_FUNCTIONS.RegFltGetLastStatus());
            if (REGFLT_FUNCTIONS.RegFltStartFilter(filter, Timeout) == 0)
            {
                uint status = REGFLT_FUNCTIONS.RegFltGetLastStatus();
                REGFLT_FUNCTIONS.RegFltRemoveFilter(filter);
                throw new ECBRegError(status);
            }
            mFilter = (IntPtr)filter;
        }
    }

    /// <summary>
    /// Handlers run before a key's information changes; setting Processed marks the operation
    /// handled, CallPostCallback asks for a follow-up notice.
    /// </summary>
    public delegate void CbRegPreSetInformationKeyEvent(CallbackRegistry Sender, object UserContext, KEY_SET_INFORMATION_CLASS KeySetInformationClass, CbRegInformation KeyInformation, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);
    public delegate void CbRegPreSetValueKeyEvent(CallbackRegistry Sender, object UserContext, string ValueName, CbRegInformation ValueData, ref bool Processed, ref bool CallPostCallback, ref bool StopFiltering);
}
