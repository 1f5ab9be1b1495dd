/*
 * Pairs a key SafeHandle with a caller context and exposes the pair as an IntPtr through a
 * GCHandle.
 */
using CbReg;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security;
class CbRegFltKeyHandleContext
{
    public SafeHandle Handle { get; }
    public object HandleContext { get; }
    public CbRegFltKeyHandleContext(SafeHandle Handle, object HandleContext)
    {
        this.Handle = Handle;
        this.HandleContext = HandleContext;
    }
    public IntPtr ToIntPtr()
    {
        // Each call allocates a new handle, which keeps this object alive until the handle is
        // freed.
        return GCHandle.ToIntPtr(GCHandle.Alloc(this));
    }
}
