/*
 * Keeps a stack of cleanup handlers and runs them when the application domain unloads or the
 * process exits. AddHandler and the unload callback take the same static lock, so no handler can
 * be pushed while the list is running. Because the type derives from Stack, handlers run in
 * reverse order of registration.
 */
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Security;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        internal static ModuleUninitializer _ModuleUninitializer = new ModuleUninitializer();


        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool lockTaken = false;
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                } 
                finally
                {
                    // Entering the lock inside the empty try's finally keeps a thread abort from
                    // landing between acquiring the lock and recording lockTaken.
                    Monitor.Enter(@lock, ref lockTaken);
                }

                // Prepares the handler in advance so it can run inside the constrained region
                // during unload.
                RuntimeHelpers.PrepareDelegate(handler);
                Push(handler);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            var h = new EventHandler(SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += h;
            AppDomain.CurrentDomain.ProcessExit += h;
        }

        /// <summary>
        /// An explicit static constructor, even an empty one, removes beforefieldinit, so the
        /// static fields are initialized at the first use of the type.
        /// </summary>
        [SecurityCritical]
        static ModuleUninitializer()
        {
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool lockTaken = false;
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                try
                {
                }
                finally
                {
                    Monitor.Enter(@lock, ref lockTaken);
                }

                IEnumerator enumerator = GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        ((EventHandler)enumerator.Current).Invoke(source, arguments);
                    }
                }
                finally
                {
                    var disp = enumerator as IDisposable;
                    if (disp != null)
                    {
                        disp.Dispose();
                    }
                }

            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
        }

        private static object @lock = new object();
    }
}
