// Stand-in for the C++/CLI support library msclr (msclr/lock.h and msclr/marshal.h): the scoped
// lock over System.Threading.Monitor, and the marshal context's native helper type, which the
// code only holds by pointer.
using System;
using System.Threading;

namespace msclr
{
    /// <summary>
    /// Scoped lock on a managed object: taken on construction, given back by release() or, if
    /// still held, by Dispose().
    /// </summary>
    public sealed class @lock : IDisposable
    {
        private readonly object m_object;
        private bool m_locked;

        public @lock(object obj)
        {
            m_object = obj ?? throw new ArgumentNullException(nameof(obj));
            acquire();
        }

        public void acquire()
        {
            if (!m_locked)
            {
                Monitor.Enter(m_object);
                m_locked = true;
            }
        }

        public void release()
        {
            if (m_locked)
            {
                m_locked = false;
                Monitor.Exit(m_object);
            }
        }

        public void Dispose()
        {
            release();
        }
    }

    namespace interop
    {
        namespace details
        {
            /// <summary>A marshal context's native buffer holder; held by pointer only.</summary>
            public unsafe struct ajn { }
        }
    }
}
