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
}
