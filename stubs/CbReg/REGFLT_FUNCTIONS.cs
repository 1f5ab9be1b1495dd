// Stand-in: the native API of the registry filter driver (a device), which can't be had here.
// The driver checks the licence key given to SetRegistrationKey; this stand-in always refuses it
// (7055), or answers 21 when CallbackRegistry.Initialize was not called. No filter is ever made.
using System;

namespace CbReg
{
    internal struct REGFLT_FILTER_CONTEXT
    {
    }

    internal static unsafe class REGFLT_FUNCTIONS
    {
        [ThreadStatic] static uint mLastStatus;

        internal static uint RegFltGetLastStatus() { return mLastStatus; }

        internal static int RegFltCreateFilter(string ProductName, string RegistrationKey, uint Altitude, IntPtr CallbackContext, out void* Filter)
        {
            Filter = null;
            mLastStatus = ProductName == null ? 21u : 7055u;
            return 0;
        }

        internal static int RegFltStartFilter(void* Filter, uint Timeout) { return Refuse(); }
        internal static void RegFltStopFilter(void* Filter) { }
        internal static void RegFltRemoveFilter(void* Filter) { }
        internal static int RegFltAddFilteredProcessById(void* Filter, uint ProcessId, int NonFiltered, int IncludeChildren) { return Refuse(); }
        internal static int RegFltRemoveFilteredProcessById(void* Filter, uint ProcessId, int NonFiltered) { return Refuse(); }
        internal static int RegFltAddFilteredProcessByName(void* Filter, char* ProcessName, int NonFiltered, int IncludeChildren) { return Refuse(); }
        internal static int RegFltRemoveFilteredProcessByName(void* Filter, char* ProcessName, int NonFiltered) { return Refuse(); }
        internal static void* RegFltGetOriginatorToken(REGFLT_FILTER_CONTEXT* Context) { return null; }

        static int Refuse()
        {
            mLastStatus = 7055;
            return 0;
        }
    }
}
