/*
 * Keeps one process-wide stack of EventHandler callbacks and runs them when the application domain
 * unloads or the process exits. The static constructor creates the lock first and then the single
 * instance, whose constructor hooks SingletonDomainUnload to both events. AddHandler and
 * SingletonDomainUnload take the same lock.
 */
using System;
using System.Collections;
using System.Security;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Threading;

namespace CrtImplementationDetails
{
    internal class ModuleUninitializer : Stack
    {
        private static object @lock;
        internal static ModuleUninitializer _ModuleUninitializer;

        [SecuritySafeCritical]
        internal void AddHandler(EventHandler handler)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                // The ref flag becomes true only once the lock is held, so the finally releases it
                // only if it was taken.
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
                // Prepares the handler's code in advance so it can run inside the constrained
                // region at unload.
                RuntimeHelpers.PrepareDelegate(handler);
                this.Push(handler);
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }

        [SecurityCritical]
        static ModuleUninitializer()
        {
            ModuleUninitializer.@lock = new object();
            ModuleUninitializer._ModuleUninitializer = new ModuleUninitializer();
        }

        [SecuritySafeCritical]
        private ModuleUninitializer()
        {
            EventHandler handler = new EventHandler(this.SingletonDomainUnload);
            AppDomain.CurrentDomain.DomainUnload += handler;
            AppDomain.CurrentDomain.ProcessExit += handler;
        }

        [PrePrepareMethod]
        [SecurityCritical]
        private void SingletonDomainUnload(object source, EventArgs arguments)
        {
            bool flag = false;
            RuntimeHelpers.PrepareConstrainedRegions();
            try
            {
                RuntimeHelpers.PrepareConstrainedRegions();
                Monitor.Enter(ModuleUninitializer.@lock, ref flag);
                // A Stack enumerates from the top, so handlers run in reverse order: pushing A and
                // then B runs B and then A. The stack is not emptied afterwards.
                IEnumerator enumerator = base.GetEnumerator();
                try
                {
                    while (enumerator.MoveNext())
                    {
                        EventHandler current = (EventHandler) enumerator.Current;
                        // An exception here skips the remaining handlers, but the finally blocks
                        // still dispose the enumerator and free the lock.
                        current(source, arguments);
                    }
                }
                finally
                {
                    IDisposable disposable = enumerator as IDisposable;
                    if (disposable != null)
                    {
                        disposable.Dispose();
                    }
                }
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(ModuleUninitializer.@lock);
                }
            }
        }
    }
}
