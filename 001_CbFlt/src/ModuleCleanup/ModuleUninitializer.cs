/*
 * Runs registered cleanup handlers when the current AppDomain unloads or the process exits. The
 * static constructor builds the single instance, and its private constructor subscribes
 * SingletonDomainUnload to both DomainUnload and ProcessExit. AddHandler pushes each handler onto
 * the inherited Stack under a shared static lock. The unload routine walks that stack under the
 * same lock, so registering and running cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;

namespace ModuleCleanup
{
    #region ModuleUninitializer
    internal class ModuleUninitializer : System.Collections.Stack
    {
        #region Declarations
        static object @lock = new object();
        internal static ModuleUninitializer _ModuleUninitializer;
        #endregion
        #region AddHandler

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockHeld = false;
            try
            {
                // Monitor.Enter sets lockHeld only once the lock is taken, so the finally block
                // releases it only if it was acquired.
                Monitor.Enter(@lock, ref lockHeld);
                // PrepareDelegate prepares the handler's code ahead of time, as for a constrained
                // execution region, so that it can run during shutdown.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (lockHeld)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        #endregion
        #region Constructors
        [SecurityCritical]
        static ModuleUninitializer()
        {
            _ModuleUninitializer = new ModuleUninitializer();
        }
        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler actionToRun = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += actionToRun;
            AppDomain.CurrentDomain.ProcessExit += actionToRun;
        }
        #endregion
        #region Routines
        [SecurityCritical, PrePrepareMethod]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockHeld = false;
            try
            {
                Monitor.Enter(@lock, ref lockHeld);
                // Stack enumeration starts at the top, so handlers run in reverse order of
                // registration; an exception in one handler stops the remaining ones.
                foreach (EventHandler handler in this)
                {
                    handler(source, arguments);
                }
            }
            finally
            {
                if (lockHeld)
                {
                    Monitor.Exit(@lock);
                }
            }
        }
        #endregion
    }
    #endregion 
}
