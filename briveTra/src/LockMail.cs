/*
 * Gives a process-wide, non-blocking claim. TryLock on any instance checks and sets a shared
 * static flag under a shared Mutex and reports whether this call won it. Disposing the winning
 * instance clears the flag for the next claimant.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace briveTra
{
    public class LockMail : IDisposable
    {
        /// <summary>
        /// True only on the instance whose TryLock found the flag clear.
        /// </summary>
        private bool m_blIamProtecting;
        static private bool c_blLocked = false;
        static private Mutex c_mutex = new Mutex();

        public LockMail()
        {
            m_blIamProtecting = false;
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public bool TryLock()
        {
            bool r;
            c_mutex.WaitOne();
            {
                // Captures the state before claiming: the first caller sees false and returns
                // true, and later callers see true and return false until the holder is disposed.
                r = c_blLocked;
                if (!c_blLocked)
                {
                    m_blIamProtecting = true;
                }
                c_blLocked = true;
            }
            c_mutex.ReleaseMutex();

            return !r;
        }

        private void Unlock()
        {
            c_mutex.WaitOne();
            {
                // Only the instance that claimed the flag clears it, and only once, so disposing
                // one whose TryLock failed, or disposing again, leaves the holder's claim in place.
                if (m_blIamProtecting)
                {
                    c_blLocked=false;
                    m_blIamProtecting = false;
                }
            }
            c_mutex.ReleaseMutex();

        }

        /// <summary>
        /// Unlocks only when called with true.
        /// </summary>
        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                Unlock();
            }
        }

        public void Dispose()
        {
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }
    }
}
