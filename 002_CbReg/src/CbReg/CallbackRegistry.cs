/*
 * Wraps a native registry filter as a designer component whose state hangs on one native handle,
 * with (IntPtr)(-1) meaning no filter is running. Settings and the event handler slots can be
 * changed only while no filter runs, which CheckInactive enforces. Process include and exclude
 * lists can be edited only while a filter runs, which CheckActive enforces. Each list call
 * forwards to a REGFLT_FUNCTIONS entry and turns a zero return into an ECBRegError carrying the
 * native last status. Disposal stops and removes any running filter, then frees the GCHandle that
 * Init allocated for this instance.
 */
using System.ComponentModel;
using CbReg;
using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;

namespace CbReg
{
    [ToolboxBitmap(typeof(CallbackRegistry))]
    [ToolboxItem(true)]
    public partial class CallbackRegistry : Component, IDisposable
    {
        /// <summary>
        /// Set by the first dispose so later disposals return early.
        /// </summary>
        bool mDisposed;
        /// <summary>
        /// (IntPtr)(-1) is assigned in Init and StopFilter and means inactive; Active, CheckActive
        /// and CheckInactive all compare against that sentinel.
        /// </summary>
        IntPtr mFilter;
        /// <summary>
        /// Only the Tag property reads or writes this.
        /// </summary>
        object mTag;
        /// <summary>
        /// Normal GCHandle to this instance, allocated in Init; it keeps the component reachable
        /// until IDisposable_Dispose frees it, and freeing it a second time would throw.
        /// </summary>
        GCHandle mFilterCallbackContext;
        /// <summary>
        /// These settings start at zero or false, and their setters store any value without a range
        /// check, but only while inactive.
        /// </summary>
        bool mSerializeCallbacks;
        uint mAltitude;
        uint mMaxWorkerThreadCount;
        uint mMinWorkerThreadCount;
        /// <summary>
        /// Native context pointer written through FilterContext and read only by
        /// GetOriginatorToken; IntPtr.Zero until assigned.
        /// </summary>
        IntPtr mFilterContext;
        /// <summary>
        /// Static, so the product name and registration key are shared by every instance and the
        /// last call to Initialize or SetRegistrationKey wins.
        /// </summary>
        static string mProductName;
        static string mRegistrationKey;
        // Events
        private CbRegPreCreateKeyEvent mPreCreateKeyEvent;
        /// <summary>
        /// This field and its neighbours each hold one handler, null until assigned through the
        /// matching On... property.
        /// </summary>
        private CbRegPostCreateKeyEvent mPostCreateKeyEvent;
        private CbRegPreOpenKeyEvent mPreOpenKeyEvent;
        private CbRegPostOpenKeyEvent mPostOpenKeyEvent;
        private CbRegPreCloseKeyEvent mPreCloseKeyEvent;
        private CbRegPostCloseKeyEvent mPostCloseKeyEvent;
        private CbRegPreDeleteKeyEvent mPreDeleteKeyEvent;
        private CbRegPostDeleteKeyEvent mPostDeleteKeyEvent;
        private CbRegPreRenameKeyEvent mPreRenameKeyEvent;
        private CbRegPostRenameKeyEvent mPostRenameKeyEvent;
        private CbRegPreEnumerateKeyEvent mPreEnumerateKeyEvent;
        private CbRegPostEnumerateKeyEvent mPostEnumerateKeyEvent;
        private CbRegPreSetValueKeyEvent mPreSetValueKeyEvent;
        private CbRegPostSetValueKeyEvent mPostSetValueKeyEvent;
        private CbRegPreDeleteValueKeyEvent mPreDeleteValueKeyEvent;
        private CbRegPostDeleteValueKeyEvent mPostDeleteValueKeyEvent;
        private CbRegPreSetInformationKeyEvent mPreSetInformationKeyEvent;
        private CbRegPostSetInformationKeyEvent mPostSetInformationKeyEvent;
        private CbRegPreEnumerateValueKeyEvent mPreEnumerateValueKeyEvent;
        private CbRegPostEnumerateValueKeyEvent mPostEnumerateValueKeyEvent;
        private CbRegPreQueryKeyEvent mPreQueryKeyEvent;
        private CbRegPostQueryKeyEvent mPostQueryKeyEvent;
        private CbRegPreQueryValueKeyEvent mPreQueryValueKeyEvent;
        private CbRegPostQueryValueKeyEvent mPostQueryValueKeyEvent;
        private CbRegPreQueryMultipleValueKeyEvent mPreQueryMultipleValueKeyEvent;
        private CbRegPostQueryMultipleValueKeyEvent mPostQueryMultipleValueKeyEvent;
        private CbRegCloseKeyHandleEvent mCloseKeyHandleEvent;

        /// <summary>
        /// ok becomes true only after Init returns, so if Init throws, the finally disposes the
        /// base Component before the exception propagates.
        /// </summary>
        public CallbackRegistry() : base()
        {
            bool ok = false;
            try
            {
                Init();
                ok = true;
            }
            finally
            {
                if (!ok)
                    base.Dispose(true);
            }
        }

        /// <summary>
        /// Parameterless form used by Dispose(true); it forwards with disposing set to true.
        /// </summary>
        void IDisposable_Dispose()
        {
            IDisposable_Dispose(true);
        }

        /// <summary>
        /// The disposing flag does not change the work: the managed and finalizer paths both stop
        /// the filter and free the handle.
        /// </summary>
        void IDisposable_Dispose(bool disposing)
        {
            // A second Dispose returns here, before the handle would be freed again.
            if (mDisposed)
                return;
            mDisposed = true;
            // StopFilter does nothing when mFilter is already -1, so disposing an inactive
            // component only releases the GCHandle.
            StopFilter();
            mFilterCallbackContext.Free();
        }

        /// <summary>
        /// Only stores the name in a static field; nothing is started here.
        /// </summary>
        public static void Initialize(String ProductName)
        {
            mProductName = ProductName;
        }

        /// <summary>
        /// Only stores the key; a later call overwrites it for every instance.
        /// </summary>
        public static void SetRegistrationKey(String RegistrationKey)
        {
            mRegistrationKey = RegistrationKey;
        }

        /// <summary>
        /// True whenever mFilter differs from the -1 sentinel; the U1 attribute marshals the result
        /// as a one-byte bool.
        /// </summary>
        public bool Active
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return mFilter != (IntPtr)(-1);
            }
        }

        /// <summary>
        /// Forwards to the overload that takes one argument, passing 0.
        /// </summary>
        public void StartFilter()
        {
            StartFilter(0);
        }

        /// <summary>
        /// Does nothing when inactive; otherwise stops the native filter, removes it, and only then
        /// resets mFilter to -1, so Active stays true until both native calls return.
        /// </summary>
        public unsafe void StopFilter()
        {
            if (mFilter != (IntPtr)(-1))
            {
                REGFLT_FUNCTIONS.RegFltStopFilter(mFilter.ToPointer());
                REGFLT_FUNCTIONS.RegFltRemoveFilter(mFilter.ToPointer());
                mFilter = (IntPtr)(-1);
            }
        }

        /// <summary>
        /// Reads work at any time; assigning while a filter runs throws errStorageIsActive from
        /// CheckInactive.
        /// </summary>
        public bool SerializeCallbacks
        {
            [return: MarshalAs(UnmanagedType.U1)]
            get
            {
                return mSerializeCallbacks;
            }

            [param: MarshalAs(UnmanagedType.U1)]
            set
            {
                CheckInactive();
                mSerializeCallbacks = value;
            }
        }

        /// <summary>
        /// Writable only while inactive; the setter does not compare the value with
        /// MaxWorkerThreadCount.
        /// </summary>
        public uint MinWorkerThreadCount
        {
            get
            {
                return mMinWorkerThreadCount;
            }

            set
            {
                CheckInactive();
                mMinWorkerThreadCount = value;
            }
        }

        /// <summary>
        /// Writable only while inactive; any uint is stored, including zero.
        /// </summary>
        public uint MaxWorkerThreadCount
        {
            get
            {
                return mMaxWorkerThreadCount;
            }

            set
            {
                CheckInactive();
                mMaxWorkerThreadCount = value;
            }
        }

        /// <summary>
        /// Zero after Init until set; writable only while inactive.
        /// </summary>
        public uint Altitude
        {
            get
            {
                return mAltitude;
            }

            set
            {
                CheckInactive();
                mAltitude = value;
            }
        }

        /// <summary>
        /// Unlike the other properties, Tag has no activity check and can change while a filter
        /// runs; Browsable(false) hides it from the designer property grid.
        /// </summary>
        [Browsable(false)]
        public object Tag
        {
            get
            {
                return mTag;
            }

            set
            {
                mTag = value;
            }
        }

        /// <summary>
        /// The third native argument selects the list, 0 for filtered; IncludeChildren travels as 1
        /// or 0. A zero return means failure, and the native last status becomes the ECBRegError
        /// code.
        /// </summary>
        public unsafe void AddFilteredProcessById(uint ProcessId, [param: MarshalAs(UnmanagedType.U1)] bool IncludeChildren)
        {
            CheckActive();
            int status = REGFLT_FUNCTIONS.RegFltAddFilteredProcessById(mFilter.ToPointer(), ProcessId, 0, IncludeChildren ? 1 : 0);
            if (status == 0)
                throw new ECBRegError(REGFLT_FUNCTIONS.RegFltGetLastStatus());
        }

        /// <summary>
        /// Uses list selector 0, matching AddFilteredProcessById; requires a running filter.
        /// </summary>
        public unsafe void RemoveFilteredProcessById(uint ProcessId)
        {
            CheckActive();
            int status = REGFLT_FUNCTIONS.RegFltRemoveFilteredProcessById(mFilter.ToPointer(), ProcessId, 0);
            if (status == 0)
                throw new ECBRegError(REGFLT_FUNCTIONS.RegFltGetLastStatus());
        }

        /// <summary>
        /// Same native call as AddFilteredProcessById but with list selector 1, so the process goes
        /// on the non-filtered list.
        /// </summary>
        public unsafe void AddNonFilteredProcessById(uint ProcessId, [param: MarshalAs(UnmanagedType.U1)] bool IncludeChildren)
        {
            CheckActive();
            int status = REGFLT_FUNCTIONS.RegFltAddFilteredProcessById(mFilter.ToPointer(), ProcessId, 1, IncludeChildren ? 1 : 0);
            if (status == 0)
                throw new ECBRegError(REGFLT_FUNCTIONS.RegFltGetLastStatus());
        }

        /// <summary>
        /// Uses list selector 1, matching AddNonFilteredProcessById.
        /// </summary>
        public unsafe void RemoveNonFilteredProcessById(uint ProcessId)
        {
            CheckActive();
            int status = REGFLT_FUNCTIONS.RegFltRemoveFilteredProcessById(mFilter.ToPointer(), ProcessId, 1);
            if (status == 0)
                throw new ECBRegError(REGFLT_FUNCTIONS.RegFltGetLastStatus());
        }

        /// <summary>
        /// The name is copied to unmanaged UTF-16 memory for the call. The last status is read
        /// right after the call and before FreeHGlobal, so it belongs to the filter call, and the
        /// buffer is freed on both outcomes before any throw.
        /// </summary>
        public unsafe void AddFilteredProcessByName(String ProcessName, [param: MarshalAs(UnmanagedType.U1)] bool IncludeChildren)
        {
            CheckActive();
            char* nativeProcessName = (char*)Marshal.StringToHGlobalUni(ProcessName).ToPointer();
            int ok = REGFLT_FUNCTIONS.RegFltAddFilteredProcessByName(mFilter.ToPointer(), nativeProcessName, 0, IncludeChildren ? 1 : 0);
            uint status = REGFLT_FUNCTIONS.RegFltGetLastStatus();
            Marshal.FreeHGlobal((IntPtr)nativeProcessName);
            if (ok == 0)
                throw new ECBRegError(status);
        }

        /// <summary>
        /// Same copy, status capture and free order as AddFilteredProcessByName, with list selector
        /// 0.
        /// </summary>
        public unsafe void RemoveFilteredProcessByName(String ProcessName)
        {
            CheckActive();
            char* nativeProcessName = (char*)Marshal.StringToHGlobalUni(ProcessName).ToPointer();
            int ok = REGFLT_FUNCTIONS.RegFltRemoveFilteredProcessByName(mFilter.ToPointer(), nativeProcessName, 0);
            uint status = REGFLT_FUNCTIONS.RegFltGetLastStatus();
            Marshal.FreeHGlobal((IntPtr)nativeProcessName);
            if (ok == 0)
                throw new ECBRegError(status);
        }

        /// <summary>
        /// Same as AddFilteredProcessByName but with list selector 1.
        /// </summary>
        public unsafe void AddNonFilteredProcessByName(String ProcessName, [param: MarshalAs(UnmanagedType.U1)] bool IncludeChildren)
        {
            CheckActive();
            char* nativeProcessName = (char*)Marshal.StringToHGlobalUni(ProcessName).ToPointer();
            int ok = REGFLT_FUNCTIONS.RegFltAddFilteredProcessByName(mFilter.ToPointer(), nativeProcessName, 1, IncludeChildren ? 1 : 0);
            uint status = REGFLT_FUNCTIONS.RegFltGetLastStatus();
            Marshal.FreeHGlobal((IntPtr)nativeProcessName);
            if (ok == 0)
                throw new ECBRegError(status);
        }

        /// <summary>
        /// Selector 1 removes the name from the non-filtered list; status is captured before the
        /// buffer is freed.
        /// </summary>
        public unsafe void RemoveNonFilteredProcessByName(String ProcessName)
        {
            CheckActive();
            char* nativeProcessName = (char*)Marshal.StringToHGlobalUni(ProcessName).ToPointer();
            int ok = REGFLT_FUNCTIONS.RegFltRemoveFilteredProcessByName(mFilter.ToPointer(), nativeProcessName, 1);
            uint status = REGFLT_FUNCTIONS.RegFltGetLastStatus();
            Marshal.FreeHGlobal((IntPtr)nativeProcessName);
            if (ok == 0)
                throw new ECBRegError(status);
        }

        /// <summary>
        /// Reads the token through the pointer last assigned to FilterContext; there is no
        /// CheckActive here, and with no context set a null pointer is passed.
        /// </summary>
        public unsafe IntPtr GetOriginatorToken()
        {
            return (IntPtr)REGFLT_FUNCTIONS.RegFltGetOriginatorToken((REGFLT_FILTER_CONTEXT*)mFilterContext.ToPointer());
        }

        // Events
        public CbRegPreCreateKeyEvent OnPreCreateKey
        {
            get
            {
                return mPreCreateKeyEvent;
            }

            // Every event property follows this pattern: reads are always allowed, but assignment
            // throws errStorageIsActive while a filter runs, so handlers stay fixed for as long as
            // a filter is running. Null is accepted.
            set
            {
                CheckInactive();
                mPreCreateKeyEvent = value;
            }
        }

        public CbRegPostCreateKeyEvent OnPostCreateKey
        {
            get
            {
                return mPostCreateKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostCreateKeyEvent = value;
            }
        }

        public CbRegPreOpenKeyEvent OnPreOpenKey
        {
            get
            {
                return mPreOpenKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreOpenKeyEvent = value;
            }
        }

        public CbRegPostOpenKeyEvent OnPostOpenKey
        {
            get
            {
                return mPostOpenKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostOpenKeyEvent = value;
            }
        }

        public CbRegPreCloseKeyEvent OnPreCloseKey
        {
            get
            {
                return mPreCloseKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreCloseKeyEvent = value;
            }
        }

        public CbRegPostCloseKeyEvent OnPostCloseKey
        {
            get
            {
                return mPostCloseKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostCloseKeyEvent = value;
            }
        }

        public CbRegPreDeleteKeyEvent OnPreDeleteKey
        {
            get
            {
                return mPreDeleteKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreDeleteKeyEvent = value;
            }
        }

        public CbRegPostDeleteKeyEvent OnPostDeleteKey
        {
            get
            {
                return mPostDeleteKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostDeleteKeyEvent = value;
            }
        }

        public CbRegPreRenameKeyEvent OnPreRenameKey
        {
            get
            {
                return mPreRenameKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreRenameKeyEvent = value;
            }
        }

        public CbRegPostRenameKeyEvent OnPostRenameKey
        {
            get
            {
                return mPostRenameKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostRenameKeyEvent = value;
            }
        }

        public CbRegPreEnumerateKeyEvent OnPreEnumerateKey
        {
            get
            {
                return mPreEnumerateKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreEnumerateKeyEvent = value;
            }
        }

        public CbRegPostEnumerateKeyEvent OnPostEnumerateKey
        {
            get
            {
                return mPostEnumerateKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostEnumerateKeyEvent = value;
            }
        }

        public CbRegPreSetValueKeyEvent OnPreSetValueKey
        {
            get
            {
                return mPreSetValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreSetValueKeyEvent = value;
            }
        }

        public CbRegPostSetValueKeyEvent OnPostSetValueKey
        {
            get
            {
                return mPostSetValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostSetValueKeyEvent = value;
            }
        }

        public CbRegPreDeleteValueKeyEvent OnPreDeleteValueKey
        {
            get
            {
                return mPreDeleteValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreDeleteValueKeyEvent = value;
            }
        }

        public CbRegPostDeleteValueKeyEvent OnPostDeleteValueKey
        {
            get
            {
                return mPostDeleteValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostDeleteValueKeyEvent = value;
            }
        }

        public CbRegPreSetInformationKeyEvent OnPreSetInformationKey
        {
            get
            {
                return mPreSetInformationKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreSetInformationKeyEvent = value;
            }
        }

        public CbRegPostSetInformationKeyEvent OnPostSetInformationKey
        {
            get
            {
                return mPostSetInformationKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostSetInformationKeyEvent = value;
            }
        }

        public CbRegPreEnumerateValueKeyEvent OnPreEnumerateValueKey
        {
            get
            {
                return mPreEnumerateValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreEnumerateValueKeyEvent = value;
            }
        }

        public CbRegPostEnumerateValueKeyEvent OnPostEnumerateValueKey
        {
            get
            {
                return mPostEnumerateValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostEnumerateValueKeyEvent = value;
            }
        }

        public CbRegPreQueryKeyEvent OnPreQueryKey
        {
            get
            {
                return mPreQueryKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreQueryKeyEvent = value;
            }
        }

        public CbRegPostQueryKeyEvent OnPostQueryKey
        {
            get
            {
                return mPostQueryKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostQueryKeyEvent = value;
            }
        }

        public CbRegPreQueryValueKeyEvent OnPreQueryValueKey
        {
            get
            {
                return mPreQueryValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreQueryValueKeyEvent = value;
            }
        }

        public CbRegPostQueryValueKeyEvent OnPostQueryValueKey
        {
            get
            {
                return mPostQueryValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostQueryValueKeyEvent = value;
            }
        }

        public CbRegPreQueryMultipleValueKeyEvent OnPreQueryMultipleValueKey
        {
            get
            {
                return mPreQueryMultipleValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPreQueryMultipleValueKeyEvent = value;
            }
        }

        public CbRegPostQueryMultipleValueKeyEvent OnPostQueryMultipleValueKey
        {
            get
            {
                return mPostQueryMultipleValueKeyEvent;
            }

            set
            {
                CheckInactive();
                mPostQueryMultipleValueKeyEvent = value;
            }
        }

        /// <summary>
        /// Has no Pre/Post pair; like the other handlers, it can be assigned only while inactive.
        /// </summary>
        public CbRegCloseKeyHandleEvent OnCloseKeyHandle
        {
            get
            {
                return mCloseKeyHandleEvent;
            }

            set
            {
                CheckInactive();
                mCloseKeyHandleEvent = value;
            }
        }

        /// <summary>
        /// Write-only and without an activity check, so the context used by GetOriginatorToken can
        /// be replaced at any time.
        /// </summary>
        public IntPtr FilterContext
        {
            set
            {
                mFilterContext = value;
            }
        }

        /// <summary>
        /// Sets up the inactive state. The worker thread counts are not touched and keep their
        /// default of zero; the GCHandle is the only resource taken.
        /// </summary>
        private void Init()
        {
            mDisposed = false;
            mSerializeCallbacks = false;
            mAltitude = 0;
            mTag = null;
            mFilterContext = IntPtr.Zero;
            mFilter = (IntPtr)(-1);
            mFilterCallbackContext = GCHandle.Alloc(this);
        }

        /// <summary>
        /// Guards calls that need the native handle; throws ECBRegError with errStorageNotActive
        /// when mFilter is -1.
        /// </summary>
        protected void CheckActive()
        {
            if (mFilter == (IntPtr)(-1))
                throw new ECBRegError(ECBRegError.errStorageNotActive);
        }

        /// <summary>
        /// The counterpart of CheckActive for settings: throws errStorageIsActive when a filter is
        /// running.
        /// </summary>
        protected void CheckInactive()
        {
            if (mFilter != (IntPtr)(-1))
                throw new ECBRegError(ECBRegError.errStorageIsActive);
        }

        /// <summary>
        /// Both branches run the instance cleanup first and the base Component cleanup in a
        /// finally, so the base is disposed even if stopping the filter throws.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        protected override void Dispose([param: MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                try
                {
                    IDisposable_Dispose();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                try
                {
                    IDisposable_Dispose(false);
                }
                finally
                {
                    base.Dispose(false);
                }
            }
        }
    }
}
