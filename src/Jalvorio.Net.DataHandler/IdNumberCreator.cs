/*
 * Holds one process-wide integer counter for record ids. Init creates the single instance under a
 * double-checked lock; later calls are ignored, so the first starting value wins. GetCurrentId and
 * GetNextId throw ArgumentNullException until Init has run.
 */
using System;
using System.Threading;

namespace Jalvorio.Net.DataHandler
{
    public sealed class IdNumberCreator
    {
        private int m_Current;
        private static IdNumberCreator? s_IdNumber;
        private static readonly Lock s_Guard = new Lock();

        private IdNumberCreator(int init)
        {
            m_Current = init;
        }

        public static int GetCurrentId()
        {
            if (s_IdNumber == null)
                throw new ArgumentNullException();
            return s_IdNumber.CurrentId();
        }
        public static int GetNextId()
        {
            if (s_IdNumber == null)
                throw new ArgumentNullException();
            return s_IdNumber.IncrementId();
        }
        public static void Init(int init)
        {
            if (s_IdNumber == null)
                lock (s_Guard)
                    if (s_IdNumber == null)
                        s_IdNumber = new IdNumberCreator(init);
        }

        private int CurrentId()
        {
            return m_Current;
        }
        private int IncrementId()
        {
            // Atomic increment that returns the new value: after Init(100), the first GetNextId
            // returns 101.
            return Interlocked.Increment(ref m_Current);
        }

        /// <summary>Resets the singleton. Test-only helper.</summary>
        public static void ResetForTests()
        {
            s_IdNumber = null;
        }
    }
}
